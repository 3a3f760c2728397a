/*
 * Stand-in for the Unity engine's rendering, camera and physics types. Renderers, materials and
 * textures are kept as data and nothing is drawn; Physics.Raycast tests axis-aligned boxes.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Bounds m_localBounds;
        private Dictionary<int, Color> m_block;
        public bool enabled = true;
        public Material sharedMaterial;

        // World bounds; kept relative to the object, so they move with it.
        public Bounds bounds
        {
            get => new Bounds(transform.position + m_localBounds.center, m_localBounds.size);
            set => m_localBounds = new Bounds(value.center - transform.position, value.size);
        }

        // The block is copied; null removes it.
        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            m_block = properties == null || properties.isEmpty ? null : new Dictionary<int, Color>(properties.m_colors);

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (m_block == null) return;
            foreach (var entry in m_block) properties.m_colors[entry.Key] = entry.Value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> m_colors = new Dictionary<int, Color>();

        /// <summary>
        /// Only colors set through SetColor count, so this is false for any property the shader has
        /// but no color was set for, unlike Unity, where it depends on the shader.
        /// </summary>
        public bool HasProperty(int nameID) => m_colors.ContainsKey(nameID);
        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out var color) ? color : default;
        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> m_colors = new Dictionary<int, Color>();

        public bool isEmpty => m_colors.Count == 0;
        public void Clear() => m_colors.Clear();
        public void SetColor(int nameID, Color value) => m_colors[nameID] = value;
        public Color GetColor(int nameID) => m_colors.TryGetValue(nameID, out var color) ? color : default;
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    // The pixels stay readable after Apply.
    public sealed class Texture2D : Texture
    {
        private readonly Color32[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        public void SetPixels(Color[] colors)
        {
            for (var i = 0; i < m_pixels.Length; i++) m_pixels[i] = colors[i];
        }

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, m_pixels, m_pixels.Length);
        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect, pivot and pixelsPerUnit are ignored, and the sprite only keeps the texture,
        /// unlike Unity, which uses them to cut and place the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public sealed class Canvas : Behaviour
    {
        public float scaleFactor = 1f;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main;
        public float fieldOfView = 60f;

        // Pixels from the lower left corner; z is the depth in front of the camera, negative behind it.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var focal = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector3(Screen.width * 0.5f + local.x / local.z * focal, Screen.height * 0.5f + local.y / local.z * focal, local.z);
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    // An axis-aligned box: center is added to the object's position, size is in world units.
    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        // The nearest hit on an active box whose layer is in the mask; a box the ray starts in is not hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
                                   QueryTriggerInteraction queryTriggerInteraction)
        {
            // queryTriggerInteraction is ignored, and only BoxCollider is tested, where Unity
            // tests every enabled collider kind and can skip triggers; hitInfo carries only point
            // and distance.
            hitInfo = default;
            var found = false;
            var way = direction.normalized;
            foreach (var gameObject in Engine.Objects)
            {
                var box = gameObject.GetComponent<BoxCollider>();
                if (box == null || !box.enabled || (layerMask & (1 << gameObject.layer)) == 0 || !gameObject.activeInHierarchy) continue;
                var min = gameObject.transform.position + box.center - box.size * 0.5f;
                var max = min + box.size;
                float near = float.MinValue, far = float.MaxValue;
                if (!Slab(origin.x, way.x, min.x, max.x, ref near, ref far) || !Slab(origin.y, way.y, min.y, max.y, ref near, ref far) ||
                    !Slab(origin.z, way.z, min.z, max.z, ref near, ref far) || near < 0f || near > maxDistance) continue;
                maxDistance = near;
                found = true;
                hitInfo = new RaycastHit { point = origin + way * near, distance = near };
            }
            return found;
        }

        private static bool Slab(float origin, float way, float min, float max, ref float near, ref float far)
        {
            if (Math.Abs(way) < 1e-8f) return origin >= min && origin <= max;
            var a = (min - origin) / way;
            var b = (max - origin) / way;
            near = Math.Max(near, Math.Min(a, b));
            far = Math.Min(far, Math.Max(a, b));
            return near <= far;
        }
    }
}
