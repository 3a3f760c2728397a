/*
 * Holds the current crafting stations and the StationGraph built from them, with matching indices.
 * Most public members call Refresh first. Rebuild collects the stations, turns each into a node
 * with a per-name type id and a build-order key, and builds the graph. It then notes stations
 * covering the player whose duplicate status flipped, for TryTakeChanged to hand out.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BenchLink.Legacy
{
    // The live set of crafting stations and the graph built from them, rebuilt at most once a
    // second unless the version or LinkSlack changes.

    internal static class StationClusters
    {
        private const float RefreshInterval = 1f;

        /// <summary>
        /// Ids are handed out by name in first-seen order and never cleared, so an id keeps its
        /// meaning across rebuilds.
        /// </summary>
        private static readonly Dictionary<string, int> TypeIds = new Dictionary<string, int>();
        private static readonly List<CraftingStation> StationList = new List<CraftingStation>();
        /// <summary>
        /// Keyed by Unity instance ID so a station is matched to its previous flag even when its
        /// list index changes.
        /// </summary>
        private static readonly Dictionary<int, bool> WasDuplicate = new Dictionary<int, bool>();
        private static readonly List<string> ChangedNames = new List<string>();

        private static StationGraph _graph;
        private static int _builtVersion = -1;
        private static float _builtAt;
        private static float _builtSlack;

        public static int Version { get; private set; }

        public static IReadOnlyList<CraftingStation> Stations
        {
            get { Refresh(); return StationList; }
        }

        public static StationGraph Graph
        {
            get { Refresh(); return _graph; }
        }

        public static void Poll() => Refresh();

        /// <summary>
        /// Bumping Version forces a rebuild on the next access and makes RangeIndicator drop its
        /// renderer cache.
        /// </summary>
        public static void Invalidate() => Version++;

        public static CraftingStation FindLinked(string name, Vector3 point)
        {
            Refresh();
            // An unknown name gives null.
            if (!TypeIds.TryGetValue(name, out var type)) return null;
            var index = _graph.FindLinked(point.x, point.z, type);
            // The returned station need not cover the point itself. It only has to share a cluster
            // with a station that does.
            return index >= 0 ? StationList[index] : null;
        }

        // Swaps a duplicate for the nearest non-duplicate of its kind that covers the point.

        public static CraftingStation PreferLinked(CraftingStation found, Vector3 point)
        {
            Refresh();
            if (!_graph.HasDuplicates) return found;

            var index = StationList.IndexOf(found);
            // found comes back unchanged when it is not in the list, is not a duplicate, or no
            // non-duplicate of its type covers the point.
            if (index < 0 || !_graph.IsDuplicate(index)) return found;

            var primary = _graph.FindPrimaryCovering(point.x, point.z, _graph[index].Type);
            return primary >= 0 ? StationList[primary] : found;
        }

        public static int IndexOf(CraftingStation station)
        {
            Refresh();
            return StationList.IndexOf(station);
        }

        public static bool TryTakeChanged(out string names)
        {
            // Joining an empty list gives an empty string, so false means nothing changed since
            // the last take.
            names = string.Join(", ", ChangedNames);
            ChangedNames.Clear();
            return names.Length > 0;
        }

        public static string NameOf(int type)
        {
            // This is a reverse lookup by linear search. An unknown id gives an empty string.
            foreach (var pair in TypeIds)
                if (pair.Value == type) return pair.Key;
            return string.Empty;
        }

        private static void Refresh()
        {
            var elapsed = Time.time - _builtAt;

            // A negative elapsed, when Time.time is below the build time, also forces a rebuild.
            if (_graph != null && _builtVersion == Version && _builtSlack == BenchLinkConfig.LinkSlack.Value
                && elapsed >= 0f && elapsed < RefreshInterval) return;

            Rebuild();
        }

        private static void Rebuild()
        {
            StationList.Clear();
            foreach (var station in CraftingStation.m_allStations)
            {
                // Unity's null check also drops destroyed stations, so every index refers to a
                // live object.
                if (station != null) StationList.Add(station);
            }

            var nodes = new StationNode[StationList.Count];
            for (var i = 0; i < nodes.Length; i++)
            {
                var station = StationList[i];
                var position = station.transform.position;

                nodes[i] = new StationNode(position.x, position.z,
                    station.GetStationBuildRange(), TypeOf(station.m_name), BuiltOrder(station));
            }

            _builtSlack = BenchLinkConfig.LinkSlack.Value;
            _graph = new StationGraph(nodes, _builtSlack);
            RecordChanges();
            _builtAt = Time.time;
            _builtVersion = Version;
        }

        private static void RecordChanges()
        {
            var player = Player.m_localPlayer;
            for (var i = 0; i < StationList.Count; i++)
            {
                var duplicate = _graph.IsDuplicate(i);
                // A station seen for the first time has no previous flag and is not reported. With
                // no local player nothing is reported, but the flags are still stored below.
                if (player != null && WasDuplicate.TryGetValue(StationList[i].GetInstanceID(), out var before)
                    && before != duplicate)
                {
                    var point = player.transform.position;
                    var name = StationList[i].m_name;
                    // Each name is kept once, so two stations of one name flipping in the same
                    // build give a single entry.
                    if (_graph.Covers(i, point.x, point.z) && !ChangedNames.Contains(name)) ChangedNames.Add(name);
                }
            }

            WasDuplicate.Clear();
            for (var i = 0; i < StationList.Count; i++) WasDuplicate[StationList[i].GetInstanceID()] = _graph.IsDuplicate(i);
        }

        private static long BuiltOrder(CraftingStation station)
        {
            var view = station.GetComponent<ZNetView>();
            // Lower network IDs sort first among equal ranges. A station without a valid view gets
            // long.MaxValue and sorts after them.
            return view != null && view.IsValid() ? view.GetZDO().m_uid.ID : long.MaxValue;
        }

        private static int TypeOf(string name)
        {
            if (!TypeIds.TryGetValue(name, out var type))
            {
                type = TypeIds.Count;
                TypeIds[name] = type;
            }
            return type;
        }
    }
}
