/*
 * Keeps a list of every live crafting station and a StationGraph built from them. Both are rebuilt
 * at most once per RefreshInterval, unless Invalidate bumps Version or the LinkSlack setting
 * changes. Every public accessor calls Refresh first. Each rebuild also compares the stations'
 * duplicate states, keyed by ZDO id, with the previous rebuild. Once the states have held still
 * for SettleTime, the names of changed stations that cover the local player are queued for
 * TryTakeChanged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BenchLink.Clusters
{
    // A snapshot of every crafting station and the link graph built from it. Stations of the
    // same type share a type number, given by their name.
    internal static class StationClusters
    {
        private const float RefreshInterval = 1f;
        private const float SettleTime = 3f;

        /// <summary>
        /// Type numbers are assigned in order of first sight and never removed, so a number keeps
        /// its meaning across rebuilds.
        /// </summary>
        private static readonly Dictionary<string, int> TypeIds = new Dictionary<string, int>();
        private static readonly List<CraftingStation> StationList = new List<CraftingStation>();
        /// <summary>
        /// Holds the last duplicate state recorded for each station ZDO id. It tells a real change
        /// apart from a station seen for the first time.
        /// </summary>
        private static readonly Dictionary<ZDOID, bool> Announced = new Dictionary<ZDOID, bool>();
        private static readonly List<string> ChangedNames = new List<string>();
        /// <summary>
        /// Holds the states from the previous rebuild. Any difference from them restarts the settle
        /// timer.
        /// </summary>
        private static Dictionary<ZDOID, bool> _snapshot = new Dictionary<ZDOID, bool>();
        private static float _stableSince;
        private static StationGraph _graph;
        private static float _builtAt;
        private static float _builtSlack;
        private static int _builtVersion = -1;

        /// <summary>
        /// Bumped by Invalidate. Each rebuild records the value it was built for.
        /// </summary>
        public static int Version { get; private set; }

        // Every station there is.
        public static IReadOnlyList<CraftingStation> Stations { get { Refresh(); return StationList; } }
        public static StationGraph Graph { get { Refresh(); return _graph; } }

        public static void Poll() => Refresh();
        // Makes the next access rebuild the snapshot.
        public static void Invalidate() => Version++;

        // The station of this name the graph links to the point, or null.
        public static CraftingStation FindLinked(string name, Vector3 point)
        {
            Refresh();
            // A name not yet seen has no type number, so nothing can be linked to it.
            if (!TypeIds.TryGetValue(name, out var type))
            {
                return null;
            }
            // Graph indexes can be used as StationList indexes because the nodes are built in list
            // order.
            var index = _graph.FindLinked(point.x, point.z, type);
            return index >= 0 ? StationList[index] : null;
        }

        // A duplicate is swapped for the primary of its type that covers the point, if there is one.
        public static CraftingStation PreferLinked(CraftingStation found, Vector3 point)
        {
            Refresh();
            // When there are no duplicates anywhere, the station is returned without a search.
            if (!_graph.HasDuplicates)
            {
                return found;
            }
            // A station missing from the current snapshot is returned unchanged.
            var foundIndex = StationList.IndexOf(found);
            if (foundIndex < 0 || !_graph.IsDuplicate(foundIndex))
            {
                return found;
            }
            var primaryIndex = _graph.FindPrimaryCovering(point.x, point.z, _graph[foundIndex].Type);
            return primaryIndex >= 0 ? StationList[primaryIndex] : found;
        }

        public static int IndexOf(CraftingStation station)
        {
            Refresh();
            return StationList.IndexOf(station);
        }

        // The names of the stations within the player's reach whose duplicate state changed since
        // the last call.
        public static bool TryTakeChanged(out string names)
        {
            // Two queued names come out as one string joined by a comma and a space. The queue is
            // emptied, so each change is reported only once.
            names = string.Join(", ", ChangedNames);
            ChangedNames.Clear();
            return names.Length > 0;
        }

        // The station name a type number was given for.
        public static string NameOf(int type)
        {
            // A linear search over TypeIds. A number that was never assigned gives an empty
            // string.
            foreach (var entry in TypeIds)
            {
                if (entry.Value == type)
                {
                    return entry.Key;
                }
            }
            return string.Empty;
        }

        private static void Refresh()
        {
            // the snapshot is kept for RefreshInterval unless it was invalidated or the link
            // slack setting changed
            var age = Time.time - _builtAt;
            // A negative age also forces a rebuild.
            if (_graph != null && _builtVersion == Version && _builtSlack == BenchLinkConfig.LinkSlack.Value &&
                age >= 0f && age < RefreshInterval)
            {
                return;
            }
            Rebuild();
        }

        // Stations Valheim lists but that have been destroyed are left out.
        private static void Rebuild()
        {
            StationList.Clear();
            foreach (var station in CraftingStation.m_allStations)
            {
                if (station != null)
                {
                    StationList.Add(station);
                }
            }
            // Node i describes StationList[i]. Callers rely on this to use graph indexes as list
            // indexes.
            var nodes = new StationNode[StationList.Count];
            for (var i = 0; i < nodes.Length; i++)
            {
                var station = StationList[i];
                var position = station.transform.position;
                nodes[i] = new StationNode(position.x, position.z, station.GetStationBuildRange(),
                    TypeOf(station.m_name), BuiltOrder(station));
            }
            // The slack is stored so that Refresh can notice when the setting changes.
            _builtSlack = BenchLinkConfig.LinkSlack.Value;
            _graph = new StationGraph(nodes, _builtSlack);
            // Changes are recorded on the fresh graph before the build time and version are
            // stored.
            RecordChanges();
            _builtAt = Time.time;
            _builtVersion = Version;
        }

        private static void RecordChanges()
        {
            var player = Player.m_localPlayer;
            // Kept by ZDO rather than by component.
            var snapshot = new Dictionary<ZDOID, bool>();
            for (var i = 0; i < StationList.Count; i++)
            {
                var view = StationList[i].GetComponent<ZNetView>();
                if (view != null && view.IsValid())
                {
                    // Stations without a valid ZNetView are left out of the compared state.
                    snapshot[view.GetZDO().m_uid] = _graph.IsDuplicate(i);
                }
            }

            // Nothing is recorded while there is no player, the player is teleporting or the
            // stations are still changing: the state has to stay the same for SettleTime first.
            if (player == null || player.IsTeleporting() || !SameState(snapshot, _snapshot))
            {
                // With RefreshInterval 1 and SettleTime 3, a change seen at time t is reported at
                // the first rebuild from t+3 on. Announced stays untouched until then.
                _snapshot = snapshot;
                _stableSince = Time.time;
                return;
            }
            if (Time.time - _stableSince < SettleTime)
            {
                return;
            }

            // A station counts as changed when its duplicate state differs from the last one
            // recorded and it covers the player's position.
            var position = player.transform.position;
            for (var i = 0; i < StationList.Count; i++)
            {
                var view = StationList[i].GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                var uid = view.GetZDO().m_uid;
                var duplicate = _graph.IsDuplicate(i);
                var name = StationList[i].m_name;
                // A station seen for the first time only has its state recorded, never reported. A
                // name is listed once, even when several stations with that name changed.
                if (Announced.TryGetValue(uid, out var wasDuplicate) && wasDuplicate != duplicate &&
                    _graph.Covers(i, position.x, position.z) && !ChangedNames.Contains(name))
                {
                    ChangedNames.Add(name);
                }
                // Updated for every valid station, whether or not it covers the player, so a
                // change far away is absorbed and never reported later.
                Announced[uid] = duplicate;
            }
        }

        private static bool SameState(Dictionary<ZDOID, bool> first, Dictionary<ZDOID, bool> second)
        {
            // States are equal only when they hold the same ZDO ids with the same values, so a
            // station added or removed counts as a change.
            if (first.Count != second.Count)
            {
                return false;
            }
            foreach (var entry in first)
            {
                if (!second.TryGetValue(entry.Key, out var duplicate) || duplicate != entry.Value)
                {
                    return false;
                }
            }
            return true;
        }

        // The ZDO id orders the stations; one without a valid ZDO comes last.
        private static long BuiltOrder(CraftingStation station)
        {
            var view = station.GetComponent<ZNetView>();
            return view != null && view.IsValid() ? view.GetZDO().m_uid.ID : long.MaxValue;
        }

        private static int TypeOf(string name)
        {
            if (!TypeIds.TryGetValue(name, out var type))
            {
                // Numbers go 0, 1, 2 and so on in order of first sight, so the first two distinct
                // names get 0 and 1.
                type = TypeIds.Count;
                TypeIds[name] = type;
            }
            return type;
        }
    }
}
