/*
 * Stand-in for the Unity engine's object model: objects, game objects, components, transforms and
 * the frame loop (Engine). A plain stand-in so that the plug-in's code can run; nothing is drawn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        /// <summary>
        /// Kept but never read, so flags such as DontSave or HideInHierarchy change nothing here,
        /// unlike Unity.
        /// </summary>
        public HideFlags hideFlags;

        public virtual string name { get; set; }

        // A destroyed object compares equal to null.
        public static implicit operator bool(Object value) => Alive(value);
        public static bool operator ==(Object x, Object y) => x is null ? !Alive(y) : y is null ? !Alive(x) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !Alive(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        // Takes effect at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (Alive(obj)) Engine.PendingDestroy.Add(obj);
        }

        /// <summary>
        /// The copy takes every instance field, private and unserialized ones included, where
        /// Unity's copy takes only serialized fields and leaves the rest at their defaults.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Engine.Clone(original, position, rotation);

        /// <summary>
        /// Gives the runtime hash code, which two live objects can share; Unity's instance IDs are
        /// unique.
        /// </summary>
        public int GetInstanceID() => GetHashCode();

        internal Object Copy() => (Object)MemberwiseClone();

        private static bool Alive(Object value) => value is not null && !value.m_destroyed;
    }

    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        internal bool m_inScene = true;
        public int layer;

        // A RectTransform among the types replaces the Transform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            Engine.Objects.Add(this);
            foreach (var type in components)
            {
                if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
            }
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activation sends only Awake, to behaviours that have not had it; neither this nor
        /// setting enabled sends OnEnable or OnDisable, which Unity calls.
        /// </summary>
        public void SetActive(bool value)
        {
            m_active = value;
            if (value) Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            Engine.Wake(this);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in m_components)
                if (component is T found) return found;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (var at = transform; at is not null; at = at.parent)
            {
                var found = at.gameObject.GetComponent<T>();
                if (found is not null) return found;
            }
            return default;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            m_components.Add(component);
        }

        private static void Collect<T>(GameObject at, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !at.activeInHierarchy) return;
            foreach (var component in at.m_components)
                if (component is T match) found.Add(match);
            foreach (var child in at.transform.m_children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;

        public void Invoke(string methodName, float time) => Engine.Invokes.Add((this, methodName, Time.time + time));
        public void CancelInvoke(string methodName) => Engine.Invokes.RemoveAll(call => call.Target == this && call.Method == methodName);
    }

    // Rotation is kept, not applied to positions; there is no scale.
    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 position
        {
            get => m_parent is null ? localPosition : m_parent.position + localPosition;
            set => localPosition = m_parent is null ? value : value - m_parent.position;
        }

        public Vector3 localEulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Transform parent { get => m_parent; set => SetParent(value); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            var world = position;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays) position = world;
            Engine.Wake(gameObject);
        }

        public void SetAsFirstSibling()
        {
            if (m_parent is null) return;
            m_parent.m_children.Remove(this);
            m_parent.m_children.Insert(0, this);
        }
    }

    // Anchored position and size are kept apart from the position; rect follows the anchors.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(sizeDelta, pivot);
            set
            {
                var change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Scale(change, pivot);
            }
        }

        public Rect rect
        {
            get
            {
                var parentSize = m_parent is RectTransform outer ? outer.rect.size : Vector2.zero;
                var size = Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    }

    /// <summary>
    /// The engine's side of the stand-in: the scene, and one call that runs a frame.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<(MonoBehaviour Target, string Method, float At)> Invokes = new List<(MonoBehaviour, string, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // A prefab lies outside the scene: Get* work on it, it gets no messages.
        public static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name) { m_inScene = false };
            Objects.Remove(prefab);
            return prefab;
        }

        // Moves the clocks on, then Start and Update, due Invokes and the pending Destroys.
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            // Only Start and Update are sent each frame; FixedUpdate and LateUpdate, which Unity
            // also calls, are never sent.
            var behaviours = Behaviours.ToArray();
            foreach (var behaviour in behaviours)
            {
                if (behaviour.m_started || behaviour.m_destroyed || !behaviour.isActiveAndEnabled) continue;
                behaviour.m_started = true;
                Send(behaviour, "Start");
            }
            foreach (var behaviour in behaviours)
                if (behaviour.m_started && !behaviour.m_destroyed && behaviour.isActiveAndEnabled) Send(behaviour, "Update");
            foreach (var call in Invokes.ToArray())
                if (call.At <= Time.time && Invokes.Remove(call) && !call.Target.m_destroyed) Send(call.Target, call.Method);
            Flush();
        }

        // Destroys every object in the scene at once.
        public static void Clear()
        {
            foreach (var root in Objects.ToArray())
                if (root.transform.parent is null) Object.Destroy(root);
            Flush();
            Invokes.Clear();
        }

        internal static void Wake(GameObject at)
        {
            if (!at.m_inScene || !at.activeInHierarchy) return;
            foreach (var component in at.m_components.ToArray())
            {
                if (component is not MonoBehaviour behaviour || behaviour.m_awoken) continue;
                behaviour.m_awoken = true;
                Behaviours.Add(behaviour);
                Send(behaviour, "Awake");
            }
            foreach (var child in at.transform.m_children.ToArray()) Wake(child.gameObject);
        }

        // Copies the tree of the original into the scene; references inside the tree point at the copies.
        internal static T Clone<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copies = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(source, copies);
            foreach (var component in copies.Values)
                if (component is Component and not Transform) Remap(component, copies);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Wake(copy);
            return (T)copies[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> copies)
        {
            var copy = (GameObject)source.Copy();
            copy.m_inScene = true;
            copy.m_components = new List<Component>();
            copies[source] = copy;
            Objects.Add(copy);
            foreach (var component in source.m_components)
            {
                var part = (Component)component.Copy();
                part.gameObject = copy;
                if (part is MonoBehaviour behaviour) behaviour.m_awoken = behaviour.m_started = false;
                copy.m_components.Add(part);
                copies[component] = part;
            }
            copy.transform.m_parent = null;
            copy.transform.m_children = new List<Transform>();
            foreach (var child in source.transform.m_children)
            {
                var part = CopyTree(child.gameObject, copies).transform;
                part.m_parent = copy.transform;
                copy.transform.m_children.Add(part);
            }
            return copy;
        }

        private static void Remap(Object component, Dictionary<Object, Object> copies)
        {
            object Map(object value) => value is Object o && copies.TryGetValue(o, out var copy) ? copy : value;
            for (var type = component.GetType(); type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(component);
                    // Lists are rebuilt with remapped items, but an array is left as it is and
                    // stays shared with the original, so its references still point into the
                    // original tree, where Unity's copy points them at the clones.
                    if (value is IList list && value is not Array)
                    {
                        var fresh = (IList)Activator.CreateInstance(value.GetType());
                        foreach (var item in list) fresh.Add(Map(item));
                        value = fresh;
                    }
                    field.SetValue(component, Map(value));
                }
            }
        }

        private static void Flush()
        {
            while (PendingDestroy.Count > 0)
            {
                var target = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                if (target.m_destroyed) continue;
                if (target is GameObject gameObject)
                {
                    gameObject.transform.m_parent?.m_children.Remove(gameObject.transform);
                    Kill(gameObject);
                }
                else if (target is Component component)
                {
                    component.gameObject.m_components.Remove(component);
                    Kill(component);
                }
                target.m_destroyed = true;
            }
        }

        private static void Kill(GameObject gameObject)
        {
            foreach (var child in gameObject.transform.m_children.ToArray()) Kill(child.gameObject);
            foreach (var component in gameObject.m_components) Kill(component);
            Objects.Remove(gameObject);
            gameObject.m_destroyed = true;
        }

        // Behaviours that woke get OnDestroy.
        private static void Kill(Component component)
        {
            if (component is MonoBehaviour behaviour && Behaviours.Remove(behaviour)) Send(behaviour, "OnDestroy");
            component.m_destroyed = true;
        }

        // Message methods may be private, so they are found and called by reflection.
        private static void Send(MonoBehaviour target, string message)
        {
            var key = (target.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                // Only a method with no parameters is found, and its return value is dropped, so a
                // Start written as an IEnumerator coroutine runs none of its body, unlike Unity,
                // which runs it as a coroutine.
                for (var type = key.Item1; method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            try
            {
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException exception)
            {
                // As the engine does, an exception in a message is logged and the frame goes on.
                Console.Error.WriteLine(exception.InnerException);
            }
        }
    }
}
