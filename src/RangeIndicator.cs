/*
 * Tick runs at most every TickInterval and hands off to Update. Update works out which stations to
 * light, shows and tints them, and hides those lit last time but not now. Tints go through one
 * shared MaterialPropertyBlock per renderer rather than editing the marker materials. _tinted
 * records which stations need the block removed. Renderer arrays are cached per station and
 * dropped whenever StationClusters.Version changes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BenchLink.Legacy
{
    // Vanilla only shows the range circle of the station being hovered. This keeps the circles
    // of every cluster you're in range of lit.

    internal sealed class RangeIndicator
    {
        private static readonly Color LinkedTint = new Color(0.941f, 0.69f, 0.29f);
        private static readonly Color HoverTint = new Color(0.6f, 0.8f, 1f);

        /// <summary>
        /// Checked in this order. The first property a marker's material has receives the tint.
        /// </summary>
        private static readonly string[] ColorProperties = { "_Color", "_TintColor", "_BaseColor" };

        private const float TickInterval = 0.25f;

        private readonly List<CraftingStation> _shown = new List<CraftingStation>();
        private readonly List<CraftingStation> _next = new List<CraftingStation>();
        /// <summary>
        /// Holds the stations whose renderers currently carry a property block. Untint does nothing
        /// for a station missing from this set.
        /// </summary>
        private readonly HashSet<CraftingStation> _tinted = new HashSet<CraftingStation>();
        private readonly Dictionary<CraftingStation, MarkerRenderers> _cache =
            new Dictionary<CraftingStation, MarkerRenderers>();
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        /// <summary>
        /// When StationClusters.Version moves on, the cached renderer arrays are cleared, because
        /// stations may have been added or removed.
        /// </summary>
        private int _cacheVersion;
        private float _timer;
        private int[] _colorIds;
        /// <summary>
        /// Grown when needed but never shrunk. Only the first ClusterCount entries are meaningful
        /// in an update.
        /// </summary>
        private bool[] _clusterActive = new bool[0];

        public void Tick(float deltaTime)
        {
            _timer += deltaTime;
            // Frame times accumulate, so at 60 fps the circles are recomputed about every 15
            // frames.
            if (_timer < TickInterval) return;
            _timer = 0f;

            var player = Player.m_localPlayer;
            if (BenchLinkConfig.Indicator.Value == IndicatorMode.Off || player == null
                || !player.InPlaceMode())
            {
                Hide();
                return;
            }

            if (_cacheVersion != StationClusters.Version)
            {
                _cache.Clear();
                _cacheVersion = StationClusters.Version;
            }

            Update(player);
        }

        public void Hide()
        {
            foreach (var s in _shown) Hide(s);
            _shown.Clear();
            _tinted.Clear();
        }

        private void Update(Player player)
        {
            var point = player.transform.position;
            var hovered = HoveredStation(player);
            var graph = StationClusters.Graph;
            var stations = StationClusters.Stations;

            // A cluster is active when any member covers the player's X/Z. A far member is then
            // lit too if another member reaches the player.
            if (_clusterActive.Length < graph.ClusterCount) _clusterActive = new bool[graph.ClusterCount];
            for (var c = 0; c < graph.ClusterCount; c++) _clusterActive[c] = false;
            for (var i = 0; i < graph.Count; i++)
                if (graph.Covers(i, point.x, point.z)) _clusterActive[graph.ClusterOf(i)] = true;

            _next.Clear();
            for (var i = 0; i < graph.Count; i++)
            {
                var cluster = graph.ClusterOf(i);
                if (!_clusterActive[cluster] || stations[i].m_areaMarker == null) continue;
                _next.Add(stations[i]);
                // A lone station keeps its own colour. Only clusters of two or more get the linked
                // tint, and the hover tint wins over both in Show.
                Show(stations[i], linked: graph.ClusterSize(cluster) > 1,
                    stations[i] == hovered);
            }

            // A hovered station outside every active cluster is still shown, with the hover tint.
            if (hovered != null && hovered.m_areaMarker != null && !_next.Contains(hovered))
            {
                hovered.GetStationBuildRange();
                _next.Add(hovered);
                Show(hovered, linked: false, hovered: true);
            }

            // Stations left over from the last update are hidden, which also removes any tint on
            // them.
            foreach (var station in _shown)
                if (!_next.Contains(station)) Hide(station);

            _shown.Clear();
            _shown.AddRange(_next);
        }

        private static CraftingStation HoveredStation(Player player)
        {
            var piece = player.GetHoveringPiece();
            return piece == null ? null : piece.GetComponentInChildren<CraftingStation>();
        }

        private void Show(CraftingStation station, bool linked, bool hovered)
        {
            station.m_areaMarker.SetActive(true);

            // The circle hides itself on a timer as soon as hovering stops. Ours doesn't.

            station.CancelInvoke("HideMarker");

            if (hovered) Tint(station, HoverTint);
            else if (linked) Tint(station, LinkedTint);
            else Untint(station);
        }

        private void Hide(CraftingStation station)
        {
            if (station == null) return;
            Untint(station);

            if (station.m_areaMarker != null) station.m_areaMarker.SetActive(false);
        }

        private void Tint(CraftingStation station, Color tint)
        {
            foreach (var renderer in RenderersOf(station))
            {
                var id = ColorId(renderer);
                if (id < 0) continue;
                // Only RGB comes from the tint. Alpha is kept from the shared material so the
                // circle's transparency stays the same.
                var alpha = renderer.sharedMaterial.GetColor(id).a;
                _block.Clear();
                _block.SetColor(id, new Color(tint.r, tint.g, tint.b, alpha));
                renderer.SetPropertyBlock(_block);
            }
            _tinted.Add(station);
        }

        private void Untint(CraftingStation station)
        {
            if (!_tinted.Remove(station)) return;
            // Setting a null block returns each renderer to its material's own colours.
            foreach (var renderer in RenderersOf(station)) renderer.SetPropertyBlock(null);
        }

        private int ColorId(Renderer renderer)
        {
            var material = renderer.sharedMaterial;
            if (material == null) return -1;

            if (_colorIds == null)
            {
                _colorIds = new int[ColorProperties.Length];
                for (var i = 0; i < ColorProperties.Length; i++)
                    _colorIds[i] = Shader.PropertyToID(ColorProperties[i]);
            }

            foreach (var id in _colorIds)
                if (material.HasProperty(id)) return id;

            return -1;
        }

        private Renderer[] RenderersOf(CraftingStation station)
        {
            var marker = station.m_areaMarker.transform;

            // The cache is rebuilt when the marker's child count differs, which catches children
            // added or removed under it.
            if (!_cache.TryGetValue(station, out var cached) || cached.ChildCount != marker.childCount)
            {
                var renderers = marker.GetComponentsInChildren<Renderer>(true);
                _cache[station] = new MarkerRenderers(renderers, marker.childCount);
                return renderers;
            }

            return cached.Items;
        }

        private readonly struct MarkerRenderers
        {
            public MarkerRenderers(Renderer[] items, int childCount)
            {
                Items = items;
                ChildCount = childCount;
            }

            public Renderer[] Items { get; }
            public int ChildCount { get; }
        }
    }
}
