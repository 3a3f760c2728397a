/*
 * Shows station build ranges while the player is in place mode. Every quarter second, Tick either
 * hides everything or works out which clusters cover the player's position. It then turns on the
 * area markers of every station in those clusters plus the hovered one, tints them, and turns off
 * markers from the last pass that are no longer wanted. _shown carries that set from one pass to
 * the next, and _tinted records which stations carry a property block. _cache holds each marker's
 * renderers until StationClusters.Version changes.
 */
using System.Collections.Generic;
using BenchLink.Clusters;
using UnityEngine;

namespace BenchLink.UI
{
    /// <summary>
    /// Shows, while the hammer is out, the build range of every station in a cluster
    /// the player stands in, plus the station under the crosshair.
    /// </summary>
    internal sealed class RangeIndicator
    {
        private const float TickInterval = 0.25f;

        // The first of these a marker's material has is the one tinted.
        private static readonly string[] ColorProperties = { "_Color", "_TintColor", "_BaseColor" };

        // Gold for linked stations, pale blue for the one under the crosshair.
        private static readonly Color LinkedTint = new Color(0.941f, 0.69f, 0.29f);
        private static readonly Color HoverTint = new Color(0.6f, 0.8f, 1f);

        /// <summary>
        /// _shown is what the last update turned on; _next is built fresh on each update and then
        /// copied into _shown.
        /// </summary>
        private readonly List<CraftingStation> _shown = new List<CraftingStation>();
        private readonly List<CraftingStation> _next = new List<CraftingStation>();
        private readonly HashSet<CraftingStation> _tinted = new HashSet<CraftingStation>();
        private readonly Dictionary<CraftingStation, MarkerRenderers> _cache = new Dictionary<CraftingStation, MarkerRenderers>();
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        private int[] _colorIds;
        /// <summary>
        /// Indexed by cluster. It grows when there are more clusters, never shrinks, and is cleared
        /// up to ClusterCount on each update.
        /// </summary>
        private bool[] _clusterActive = new bool[0];
        private float _timer;
        /// <summary>
        /// The StationClusters.Version under which the cache was filled.
        /// </summary>
        private int _cacheVersion;

        // The marker's renderers, re-read only when the marker's child count changes.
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

        public void Tick(float deltaTime)
        {
            _timer += deltaTime;
            if (_timer < TickInterval)
            {
                return;
            }

            // Leftover time is dropped, so updates stay at least 0.25 s apart.
            _timer = 0f;

            var player = Player.m_localPlayer;
            if (BenchLinkConfig.Indicator.Value == IndicatorMode.Off || player == null || !player.InPlaceMode())
            {
                Hide();
                return;
            }

            // A new version empties the renderer cache, which also drops the entries of stations
            // that are gone.
            if (_cacheVersion != StationClusters.Version)
            {
                _cache.Clear();
                _cacheVersion = StationClusters.Version;
            }

            Update(player);
        }

        public void Hide()
        {
            foreach (var station in _shown)
            {
                Hide(station);
            }

            _shown.Clear();
            _tinted.Clear();
        }

        private void Update(Player player)
        {
            var position = player.transform.position;
            var hovered = HoveredStation(player);
            var graph = StationClusters.Graph;
            var stations = StationClusters.Stations;

            if (_clusterActive.Length < graph.ClusterCount)
            {
                _clusterActive = new bool[graph.ClusterCount];
            }

            for (var i = 0; i < graph.ClusterCount; i++)
            {
                _clusterActive[i] = false;
            }

            for (var i = 0; i < graph.Count; i++)
            {
                // A cluster is active when any one of its stations covers the player's x/z, so a
                // single covering station lights the whole cluster.
                if (graph.Covers(i, position.x, position.z))
                {
                    _clusterActive[graph.ClusterOf(i)] = true;
                }
            }

            _next.Clear();

            for (var i = 0; i < graph.Count; i++)
            {
                var cluster = graph.ClusterOf(i);
                // Station i is graph node i. Stations without an area marker are skipped.
                if (!_clusterActive[cluster] || stations[i].m_areaMarker == null)
                {
                    continue;
                }

                _next.Add(stations[i]);
                // Linked means the cluster has more than one station.
                Show(stations[i], graph.ClusterSize(cluster) > 1, stations[i] == hovered);
            }

            // The hovered station is shown even outside an active cluster, and always with the
            // hover tint.
            if (hovered != null && hovered.m_areaMarker != null && !_next.Contains(hovered))
            {
                hovered.GetStationBuildRange();
                _next.Add(hovered);
                Show(hovered, false, true);
            }

            // Markers from the last update that are not wanted now are turned off. Those still
            // wanted stay on and are never switched off in between.
            foreach (var station in _shown)
            {
                if (!_next.Contains(station))
                {
                    Hide(station);
                }
            }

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

            // Keep the game's own timer from hiding the marker again.
            station.CancelInvoke("HideMarker");

            // The hover tint wins over the linked tint.
            if (hovered)
            {
                Tint(station, HoverTint);
            }
            else if (linked)
            {
                Tint(station, LinkedTint);
            }
            else
            {
                // Drop any tint the station was given earlier.
                Untint(station);
            }
        }

        private void Hide(CraftingStation station)
        {
            // A destroyed station compares equal to null in Unity and is skipped here.
            if (station == null)
            {
                return;
            }

            Untint(station);

            if (station.m_areaMarker != null)
            {
                station.m_areaMarker.SetActive(false);
            }
        }

        private void Tint(CraftingStation station, Color tint)
        {
            foreach (var renderer in RenderersOf(station))
            {
                var id = ColorId(renderer);
                if (id < 0)
                {
                    continue;
                }

                // Keep the marker's own alpha.
                var alpha = renderer.sharedMaterial.GetColor(id).a;
                // The shared block is cleared before each use, so no colour from another renderer
                // carries over.
                _block.Clear();
                _block.SetColor(id, new Color(tint.r, tint.g, tint.b, alpha));
                // A property block changes only this renderer and leaves the shared material alone
                // for other markers.
                renderer.SetPropertyBlock(_block);
            }

            _tinted.Add(station);
        }

        private void Untint(CraftingStation station)
        {
            // Only stations this class tinted have their blocks cleared, and setting a null block
            // removes the override.
            if (!_tinted.Remove(station))
            {
                return;
            }

            foreach (var renderer in RenderersOf(station))
            {
                renderer.SetPropertyBlock(null);
            }
        }

        private int ColorId(Renderer renderer)
        {
            var material = renderer.sharedMaterial;
            if (material == null)
            {
                return -1;
            }

            // The property IDs are looked up once, on first use.
            if (_colorIds == null)
            {
                _colorIds = new int[ColorProperties.Length];
                for (var i = 0; i < ColorProperties.Length; i++)
                {
                    _colorIds[i] = Shader.PropertyToID(ColorProperties[i]);
                }
            }

            foreach (var property in _colorIds)
            {
                if (material.HasProperty(property))
                {
                    return property;
                }
            }

            // -1 makes Tint skip a renderer that has none of the tintable colours.
            return -1;
        }

        private Renderer[] RenderersOf(CraftingStation station)
        {
            var marker = station.m_areaMarker.transform;
            MarkerRenderers result;
            // Renderers are read again when none are cached for this station or the marker's child
            // count has changed. Inactive children are included, so they are tinted too when they
            // become active.
            if (!_cache.TryGetValue(station, out result) || result.ChildCount != marker.childCount)
            {
                result = new MarkerRenderers(marker.GetComponentsInChildren<Renderer>(true), marker.childCount);
                _cache[station] = result;
            }

            return result.Items;
        }
    }
}
