/*
 * Shades the ground each cluster covers on the minimap and the large map. Tick hides everything
 * when the setting is off, the map is closed or there is no local player. Otherwise it makes sure
 * each map image has a root, refreshes at most once a second, turns on the root for the current
 * map mode and places each overlay over its world area. Refresh rebuilds only when a signature of
 * the graph changes or a rebuild is forced. It turns each cluster's coverage mask into one
 * texture, shared by an image under each root. Clear must run before the roots are replaced,
 * because the overlays own images parented to them.
 */
using System.Collections.Generic;
using BenchLink.Clusters;
using UnityEngine;
using UnityEngine.UI;

namespace BenchLink.UI
{
    /// <summary>
    /// Where the clusters are, drawn on the minimap and the large map.
    ///
    /// Each cluster is a filled area with a brighter outline, drawn from the graph's
    /// coverage mask into a texture placed over the map image.
    /// </summary>
    internal static class CoverageMap
    {
        private const float RefreshInterval = 1f;

        private const float CellSize = 0.5f;

        private const int MaxTextureSize = 512;

        // A cell is on the outline when some cell within this many cells of it is
        // not covered.
        private const int EdgeCells = 2;
        /// <summary>
        /// Alpha of interior cells and of outline cells. Uncovered cells stay fully transparent.
        /// </summary>
        private const byte FillAlpha = 60;
        private const byte EdgeAlpha = 220;

        /// <summary>
        /// One cluster's drawing: an image under each root sharing one texture, plus the world
        /// centre and the size in metres of the area that texture spans.
        /// </summary>
        private sealed class Overlay
        {
            public Overlay(RectTransform large, RectTransform small, Texture2D texture, float centerX, float centerZ, float width, float height)
            {
                Large = large;
                Small = small;
                Texture = texture;
                CenterX = centerX;
                CenterZ = centerZ;
                Width = width;
                Height = height;
            }

            public RectTransform Large { get; }
            public RectTransform Small { get; }
            public Texture2D Texture { get; }
            public float CenterX { get; }
            public float CenterZ { get; }
            public float Width { get; }
            public float Height { get; }
        }

        private static readonly List<Overlay> Overlays = new List<Overlay>();
        private static RectTransform _largeRoot;
        private static RectTransform _smallRoot;
        /// <summary>
        /// Starts at MinValue, so the interval check passes on the first visible tick.
        /// </summary>
        private static float _checkedAt = float.MinValue;
        /// <summary>
        /// Whether the last Tick showed the layer. A tick that follows a hidden one forces a
        /// rebuild.
        /// </summary>
        private static bool _visible;
        /// <summary>
        /// Signature of the graph that the current overlays were drawn from.
        /// </summary>
        private static int _signature;

        public static void Tick()
        {
            var map = Minimap.instance;
            if (!BenchLinkConfig.MapCoverage.Value || map == null || map.m_mode == Minimap.MapMode.None || Player.m_localPlayer == null)
            {
                Hide();
                return;
            }

            // Coming back from hidden forces a rebuild, so no shapes from before the map was
            // closed are shown.
            var built = !_visible;
            // Unity reports a destroyed root as null, so a lost map image leads here. The old
            // overlays are dropped and fresh roots are made on the current images.
            if (_largeRoot == null || _smallRoot == null)
            {
                Clear();
                DestroyRoots();
                _largeRoot = CreateRoot(map.m_mapImageLarge.rectTransform);
                _smallRoot = CreateRoot(map.m_mapImageSmall.rectTransform);
                built = true;
            }

            // The last clause catches a clock that has gone back behind the last check.
            if (built || Time.time - _checkedAt >= RefreshInterval || Time.time < _checkedAt)
            {
                _checkedAt = Time.time;
                Refresh(built);
            }

            var large = map.m_mode == Minimap.MapMode.Large;
            _largeRoot.gameObject.SetActive(large);
            _smallRoot.gameObject.SetActive(!large);
            _visible = true;

            // Runs on every visible frame, because the map can pan and zoom between refreshes.
            Position(map, large);
        }

        public static void Hide()
        {
            if (_largeRoot != null) _largeRoot.gameObject.SetActive(false);
            if (_smallRoot != null) _smallRoot.gameObject.SetActive(false);
            _visible = false;
        }

        public static void Destroy()
        {
            Clear();
            DestroyRoots();
            _visible = false;
        }

        private static void DestroyRoots()
        {
            if (_largeRoot != null) Object.Destroy(_largeRoot.gameObject);
            if (_smallRoot != null) Object.Destroy(_smallRoot.gameObject);
            _largeRoot = null;
            _smallRoot = null;
        }

        private static RectTransform CreateRoot(RectTransform mapImage)
        {
            // A root taking the map image's own rect, clipped to it so an edge cluster
            // does not spill past the rim.
            var root = new GameObject("BenchLinkCoverage", typeof(RectTransform), typeof(RectMask2D));
            root.SetActive(false);

            var rect = (RectTransform)root.transform;
            rect.SetParent(mapImage, false);
            // At the back of the image, so pins and the player marker stay readable.
            rect.SetAsFirstSibling();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return rect;
        }

        private static void Refresh(bool force)
        {
            var graph = StationClusters.Graph;

            // Redraw only when the stations or their clusters have changed.
            var signature = SignatureOf(graph);
            if (!force && signature == _signature)
            {
                return;
            }

            _signature = signature;
            Clear();
            for (var cluster = 0; cluster < graph.ClusterCount; cluster++)
            {
                Overlays.Add(Build(graph, cluster));
            }
        }

        private static Overlay Build(StationGraph graph, int cluster)
        {
            // The grid is laid over this x/z extent, given in world metres.
            var (minX, minZ, maxX, maxZ) = graph.ClusterBounds(cluster);

            // The cell size grows so that the larger extent fits in MaxTextureSize − 2 cells; the
            // two spare cells are the margin added below. Example: a cluster 400 m across gives
            // 400 / 510 ≈ 0.784 m cells, while one 20 m across stays at 0.5 m.
            var cell = Mathf.Max(CellSize, Mathf.Max(maxX - minX, maxZ - minZ) / (MaxTextureSize - 2));

            // This leaves one empty cell of margin on the low side, and the +1 in the sizes adds
            // one more past the far side. For 400 m: (400 + 0.784) / 0.784 = 511, and +1 gives 512
            // columns. For 20 m: 20.5 / 0.5 = 41, and +1 gives 42.
            minX -= cell;
            minZ -= cell;

            var width = Mathf.CeilToInt((maxX - minX) / cell) + 1;
            var height = Mathf.CeilToInt((maxZ - minZ) / cell) + 1;
            // The mask is read here as row-major, width cells per row, with the row following z
            // and the column following x from the padded corner.
            var mask = graph.CoverageMask(cluster, minX, minZ, cell, width, height);

            // Gold for clusters of more than one station, white for a station on its own.
            var lit = graph.ClusterSize(cluster) > 1 ? (Color32)ClusterHighlight.Gold : new Color32(255, 255, 255, 255);
            // Uncovered cells keep the default Color32, which is fully transparent.
            var pixels = new Color32[mask.Length];
            for (var row = 0; row < height; row++)
            {
                for (var column = 0; column < width; column++)
                {
                    var index = row * width + column;
                    if (!mask[index])
                    {
                        continue;
                    }

                    // lit is a struct copy, so setting its alpha and storing it gives each pixel
                    // its own value.
                    lit.a = IsEdge(mask, width, height, column, row) ? EdgeAlpha : FillAlpha;
                    pixels[index] = lit;
                }
            }

            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "BenchLinkCoverage",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // SetPixels32 fills from the bottom row up, so higher rows lie at larger z, which
            // Position maps to v.
            texture.SetPixels32(pixels);
            // No mipmaps are built, and the texture is made unreadable, which releases its
            // CPU-side pixel copy.
            texture.Apply(false, true);

            // The covered size is the whole grid, margin included, so the centre passed on is the
            // grid's centre rather than the centre of the bounds.
            var coveredWidth = width * cell;
            var coveredHeight = height * cell;

            return new Overlay(
                CreateImage(_largeRoot, texture, cluster),
                CreateImage(_smallRoot, texture, cluster),
                texture,
                minX + coveredWidth * 0.5f, minZ + coveredHeight * 0.5f, coveredWidth, coveredHeight);
        }

        private static RectTransform CreateImage(RectTransform root, Texture2D texture, int cluster)
        {
            var image = new GameObject("Cluster" + cluster, typeof(RectTransform), typeof(RawImage));
            var rect = (RectTransform)image.transform;
            rect.SetParent(root, false);
            // Anchored at the root's lower left corner, centred on its anchored position.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);

            var raw = image.GetComponent<RawImage>();
            raw.texture = texture;
            // Not a raycast target, so clicks on the map pass through the shading.
            raw.raycastTarget = false;
            return rect;
        }

        /// <summary>
        /// A covered cell is on the edge when any cell within a radius of EdgeCells is uncovered or
        /// off the grid; that radius gives 13 offsets with dx² + dz² ≤ 4. Example: a covered cell
        /// in column 1 sees column −1, which is off the grid, so it counts as edge; the outline
        /// comes out about two cells thick.
        /// </summary>
        private static bool IsEdge(bool[] mask, int width, int height, int column, int row)
        {
            for (var dz = -EdgeCells; dz <= EdgeCells; dz++)
            {
                for (var dx = -EdgeCells; dx <= EdgeCells; dx++)
                {
                    if (dx * dx + dz * dz > EdgeCells * EdgeCells)
                    {
                        continue;
                    }

                    var c = column + dx;
                    var r = row + dz;
                    if (c < 0 || r < 0 || c >= width || r >= height || !mask[r * width + c])
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static void Position(Minimap map, bool large)
        {
            var raw = large ? map.m_mapImageLarge : map.m_mapImageSmall;
            var uv = raw.uvRect;
            var view = raw.rectTransform.rect;

            // A world metre in image pixels: pixelSize * textureSize texture texels, of
            // which uvRect.width is in view.
            var unitsX = view.width / (map.m_pixelSize * map.m_textureSize * uv.width);
            var unitsZ = view.height / (map.m_pixelSize * map.m_textureSize * uv.height);

            // Only the overlays under the active root are moved. The other root stays inactive
            // until its mode comes back, and it is placed again then.
            foreach (var overlay in Overlays)
            {
                float u, v;
                map.WorldToMapPoint(new Vector3(overlay.CenterX, 0f, overlay.CenterZ), out u, out v);

                var target = large ? overlay.Large : overlay.Small;
                // The anchors sit at the lower-left corner, so the position is the point's
                // fraction of the visible uv window times the image size. Example: u = 0.6 in a
                // window starting at 0.5 with width 0.2 lands halfway across.
                target.anchoredPosition = new Vector2((u - uv.xMin) / uv.width * view.width, (v - uv.yMin) / uv.height * view.height);
                // Metres times image pixels per metre. x and z are scaled separately, because the
                // view need not be square.
                target.sizeDelta = new Vector2(overlay.Width * unitsX, overlay.Height * unitsZ);
            }
        }

        private static void Clear()
        {
            foreach (var overlay in Overlays)
            {
                // Each texture is shared by both images, so it is destroyed once here, along with
                // the two image objects.
                Object.Destroy(overlay.Texture);
                if (overlay.Large != null) Object.Destroy(overlay.Large.gameObject);
                if (overlay.Small != null) Object.Destroy(overlay.Small.gameObject);
            }

            Overlays.Clear();
        }

        private static int SignatureOf(StationGraph graph)
        {
            // Rounded to a tenth of a metre, so tiny position changes do not redraw the map.
            var hash = graph.Count;
            for (var i = 0; i < graph.Count; i++)
            {
                var node = graph[i];
                hash = hash * 31 + Mathf.RoundToInt(node.X * 10f);
                hash = hash * 31 + Mathf.RoundToInt(node.Z * 10f);
                hash = hash * 31 + Mathf.RoundToInt(node.Range * 10f);
                // The cluster index and the duplicate flag are mixed in as well, so a regrouping
                // with no station moved still redraws. The multiply-and-add wraps around in C#'s
                // default unchecked arithmetic.
                hash = hash * 31 + graph.ClusterOf(i);
                hash = hash * 31 + (graph.IsDuplicate(i) ? 1 : 0);
            }

            return hash;
        }
    }
}
