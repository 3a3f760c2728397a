/*
 * Adds a console command that prints, for each station cluster with a member within NearbyDistance
 * of the local player, its members, the pairs within link distance and two sampled areas. Run
 * reads StationClusters.Graph and StationClusters.Stations, whose indices match, then calls IsNear
 * and Describe once per cluster. Nothing is kept between runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Entities;
using UnityEngine;

namespace BenchLink.Legacy
{
    internal sealed class BenchLinkCommand : ConsoleCommand
    {
        /// <summary>
        /// Measured on X/Z from the player to a member's position. A member's own build range does
        /// not count toward this test.
        /// </summary>
        private const float NearbyDistance = 100f;
        /// <summary>
        /// This is the cell budget for EstimateAreas. A larger cluster gets a coarser grid rather
        /// than more cells.
        /// </summary>
        private const int MaxAreaCells = 100000;

        public override string Name => "benchlink";

        public override string Help =>
            "Lists the linked crafting station clusters near you: members, ranges, link distances,"
            + " and the area covered with and without linking.";

        /// <summary>
        /// The one-argument overload prints to the game console's terminal.
        /// </summary>
        public override void Run(string[] args) => Run(args, Console.instance);

        public override void Run(string[] args, Terminal context)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                context.AddString("benchlink: no player in the world.");
                return;
            }

            var graph = StationClusters.Graph;
            var stations = StationClusters.Stations;
            var point = player.transform.position;

            // Numbers use the invariant culture so the decimal mark is always a dot. "0.#" prints
            // 12.34 as 12.3 and 20 as 20.
            context.AddString($"BenchLink: LinkSlack {BenchLinkConfig.LinkSlack.Value.ToString("0.#", CultureInfo.InvariantCulture)},"
                + $" {graph.Count} stations loaded");

            var listed = 0;
            for (var cluster = 0; cluster < graph.ClusterCount; cluster++)
            {
                if (!IsNear(graph, cluster, point)) continue;
                listed++;
                Describe(context, graph, stations, cluster, point);
            }

            if (listed == 0)
                context.AddString($"No stations within {NearbyDistance} m of you.");
        }

        private static bool IsNear(StationGraph graph, int cluster, Vector3 origin)
        {
            // A node at the player's X/Z with zero range and type -1 lets the node-to-node
            // Distance measure from the player to a station, ignoring height.
            var here = new StationNode(origin.x, origin.z, 0f, -1);
            for (var i = 0; i < graph.Count; i++)
                if (graph.ClusterOf(i) == cluster && StationGraph.Distance(graph[i], here) < NearbyDistance)
                    return true;
            return false;
        }

        private static void Describe(Terminal context, StationGraph graph,
            IReadOnlyList<CraftingStation> stations, int cluster, Vector3 origin)
        {
            context.AddString($"Cluster {cluster} ({graph.ClusterSize(cluster)} stations)");

            var here = new StationNode(origin.x, origin.z, 0f, -1);
            for (var i = 0; i < graph.Count; i++)
            {
                if (graph.ClusterOf(i) != cluster) continue;
                var node = graph[i];
                var reach = graph.Covers(i, origin.x, origin.z) ? ", you are in range" : string.Empty;
                // A duplicate is never merged into a cluster, so this flag appears on a one-member
                // cluster.
                var dupe = graph.IsDuplicate(i) ? ", duplicate type: not linked" : string.Empty;
                context.AddString($"  [{i}] {Localization.instance.Localize(stations[i].m_name)}"
                    + $" level {stations[i].GetLevel(true)}, range {node.Range.ToString("0.#", CultureInfo.InvariantCulture)} m,"
                    + $" {StationGraph.Distance(node, here).ToString("0.#", CultureInfo.InvariantCulture)} m from you{reach}{dupe}");
            }

            var links = new StringBuilder();
            for (var a = 0; a < graph.Count; a++)
            {
                // Starting b after a visits each unordered pair once. Each pair is tested against
                // the same threshold the clustering uses, with the current LinkSlack.
                for (var b = a + 1; b < graph.Count; b++)
                {
                    if (graph.ClusterOf(a) != cluster || graph.ClusterOf(b) != cluster) continue;
                    var na = graph[a];
                    var nb = graph[b];
                    if (!StationGraph.AreLinked(na, nb, BenchLinkConfig.LinkSlack.Value)) continue;
                    links.Append($"  [{a}]-[{b}] {StationGraph.Distance(graph[a], graph[b]).ToString("0.#", CultureInfo.InvariantCulture)} m\n");
                }
            }

            if (links.Length > 0)
                context.AddString($"  links:\n{links.ToString().TrimEnd('\n')}");

            var (vanilla, linked) = graph.EstimateAreas(cluster, MaxAreaCells);
            // "N0" with the invariant culture rounds to whole numbers and groups thousands with
            // commas, so 12345.6 prints as 12,346.
            context.AddString($"  area with every type in range: vanilla {vanilla.ToString("N0", CultureInfo.InvariantCulture)} m2,"
                + $" linked {linked.ToString("N0", CultureInfo.InvariantCulture)} m2 (any bench in range)");
        }
    }
}
