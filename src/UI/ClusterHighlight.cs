/*
 * Lights up every loaded station in the same cluster as a chosen one, for a limited time. Show
 * resets any earlier highlight and collects the cluster's stations from StationClusters into Lit.
 * It stores each station's marker height and level text at the same index in Heights and Levels,
 * then posts a summary message. Tick runs every frame: it pulses the glow and moves one pooled
 * marker per station until the time runs out or the player or camera is gone. Stop resets the
 * glow, hides the markers and empties the three lists, which must always keep the same length and
 * order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BenchLink.Clusters;
using HarmonyLib;
using UnityEngine;

namespace BenchLink.UI
{
    /// <summary>
    /// Light a station's whole cluster.
    ///
    /// Every loaded station in the cluster gets a pulsing gold glow driven through
    /// the game's own MaterialMan, and a marker above it with its level and the distance
    /// to it.
    /// </summary>
    internal static class ClusterHighlight
    {
        public const string Feature = "Cluster highlight";

        internal static readonly Color Gold = new Color(0.941f, 0.69f, 0.29f);
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Lit, Heights and Levels are parallel lists, so entry i in each belongs to the same
        /// station.
        /// </summary>
        private static readonly List<CraftingStation> Lit = new List<CraftingStation>();
        private static readonly List<float> Heights = new List<float>();
        private static readonly List<string> Levels = new List<string>();
        private static readonly Dictionary<string, int> MaxLevels = new Dictionary<string, int>();
        /// <summary>
        /// Pooled markers, grown on demand and never removed; Stop only hides them, so they can be
        /// reused on the next Show.
        /// </summary>
        private static readonly List<StationMarker> Markers = new List<StationMarker>();
        /// <summary>
        /// The Time.time at which Tick ends the highlight.
        /// </summary>
        private static float _until;

        public static void Show(CraftingStation station, Player player)
        {
            // Clears the previous highlight first, so its glow is reset and the parallel lists
            // start empty.
            Stop();

            var where = StationClusters.IndexOf(station);
            if (where < 0)
            {
                return;
            }

            var graph = StationClusters.Graph;
            var stations = StationClusters.Stations;
            var cluster = graph.ClusterOf(where);

            // Stations and graph nodes share indices, so station i is node i. Null entries are
            // skipped and are never lit.
            for (var i = 0; i < stations.Count; i++)
            {
                if (graph.ClusterOf(i) != cluster || stations[i] == null)
                {
                    continue;
                }

                Lit.Add(stations[i]);
                Heights.Add(HeightOf(stations[i]));
                Levels.Add(LevelOf(stations[i]));
            }

            _until = Time.time + BenchLinkConfig.HighlightDuration.Value;
            player.Message(MessageHud.MessageType.TopLeft, Describe(station, graph.IsDuplicate(where)));
        }

        private static string Describe(CraftingStation station, bool duplicate)
        {
            // With more than one lit station the message gives the count. A lone station is
            // reported either as a duplicate or as standing on its own, depending on the graph's
            // flag.
            if (Lit.Count > 1)
            {
                return Localization.instance.Localize("$benchlink_showing", Lit.Count.ToString(CultureInfo.InvariantCulture));
            }

            var name = Localization.instance.Localize(station.m_name);
            return Localization.instance.Localize(duplicate ? "$benchlink_duplicate_unlinked" : "$benchlink_alone", name);
        }

        public static void Tick()
        {
            if (Lit.Count == 0)
            {
                return;
            }

            var player = Player.m_localPlayer;
            var camera = Utils.GetMainCamera();
            if (player == null || camera == null || Time.time >= _until)
            {
                Stop();
                return;
            }

            // sin(5t) runs from −1 to 1; it is rescaled to 0..1 and then mapped to 0.3..0.7, one
            // full pulse every 2π/5 ≈ 1.26 s. At sin = 0 the glow is Gold at half strength.
            var extra = Mathf.Lerp(0.3f, 0.7f, (Mathf.Sin(Time.time * 5f) + 1f) * 0.5f);
            var from = player.transform.position;

            for (var i = 0; i < Lit.Count; i++)
            {
                var marker = MarkerAt(i);
                var station = Lit[i];
                // A station destroyed during the highlight keeps its slot, so the parallel indices
                // stay aligned; only its marker is hidden.
                if (station == null)
                {
                    marker.Hide();
                    continue;
                }

                MaterialMan.instance.SetValue(station.gameObject, EmissionColor, Gold * extra);

                var at = station.transform.position;
                // Height and level were fixed at Show time; only the distance to the player is
                // worked out again each frame.
                marker.Show(camera, new Vector3(at.x, Heights[i], at.z), Localization.instance.Localize(station.m_name),
                    Levels[i], Vector3.Distance(from, at));
            }
        }

        public static void Stop()
        {
            if (MaterialMan.instance != null)
            {
                foreach (var station in Lit)
                {
                    if (station != null)
                    {
                        MaterialMan.instance.ResetValue(station.gameObject, EmissionColor);
                    }
                }
            }

            foreach (var marker in Markers)
            {
                marker.Hide();
            }

            Lit.Clear();
            Heights.Clear();
            Levels.Clear();
        }

        private static StationMarker MarkerAt(int index)
        {
            while (Markers.Count <= index)
            {
                Markers.Add(new StationMarker());
            }

            return Markers[index];
        }

        private static string LevelOf(CraftingStation station)
        {
            var level = station.GetLevel(true).ToString(CultureInfo.InvariantCulture);
            // A maximum of 0 means it is unknown, and then only the current level is shown.
            var max = MaxLevelOf(station.m_name);
            if (max <= 0)
            {
                return Localization.instance.Localize("$benchlink_level", level);
            }

            return Localization.instance.Localize("$benchlink_level_of", level, max.ToString(CultureInfo.InvariantCulture));
        }

        // One level for the station itself plus one per extension prefab that fits it;
        // stacking extensions leave the maximum unknown. Cached per station name.
        private static int MaxLevelOf(string name)
        {
            if (MaxLevels.TryGetValue(name, out var known))
            {
                return known;
            }

            // Without a scene this returns 0 without caching it, so a later call tries again.
            var scene = ZNetScene.instance;
            if (scene == null)
            {
                return 0;
            }

            var total = 1;
            foreach (var prefab in scene.m_prefabs)
            {
                var extension = prefab != null ? prefab.GetComponent<StationExtension>() : null;
                if (extension == null || extension.m_craftingStation == null || extension.m_craftingStation.m_name != name)
                {
                    continue;
                }

                // Any stacking extension sets the total to 0, and that value is cached, so LevelOf
                // leaves out the maximum for this name from then on.
                if (extension.m_stack)
                {
                    total = 0;
                    break;
                }

                // Example: a station with two fitting extensions that don't stack gets 1 + 2 = 3.
                total++;
            }

            MaxLevels[name] = total;
            return total;
        }

        // The top of the placed mesh, plus some air above it.
        private static float HeightOf(CraftingStation station)
        {
            // The floor is one metre above the pivot, and it is used as is when no enabled mesh
            // renderer is found.
            var height = station.transform.position.y + 1f;
            var renderers = station.GetComponentsInChildren<Renderer>();
            for (var i = 0; i < renderers.Length; i++)
            {
                var current = renderers[i];
                // Only plain and skinned mesh renderers count, so other renderer kinds never raise
                // the marker.
                if (!current.enabled || !(current is MeshRenderer || current is SkinnedMeshRenderer))
                {
                    continue;
                }

                height = Mathf.Max(height, current.bounds.max.y);
            }

            // Example: a pivot at y 10 and a mesh top at 12.3 give 12.7. With no mesh at all, the
            // result is 11.4.
            return height + 0.4f;
        }
    }
}
