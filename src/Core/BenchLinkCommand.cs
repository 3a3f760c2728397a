/*
 * A console command that prints every cluster with a member within 100 m of the local player: its
 * benches, the direct links between them, and an estimate of the area it covers. It reads the
 * shared StationClusters graph and station list. It then asks StationGraph for cluster membership,
 * distances, link tests and area estimates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BenchLink.Clusters;
using Jotunn.Entities;
using UnityEngine;

namespace BenchLink.Core;

/// <summary>
/// The linked clusters around the player, in the console: which benches are joined and not, the effective ranges,
/// how far apart two joined benches are, and how much ground is covered with and without linking.
/// </summary>
internal sealed class BenchLinkCommand : ConsoleCommand
{
    /// <summary>
    /// Clusters with no member within this many metres are left out.
    /// </summary>
    private const float NearbyDistance = 100f;
    /// <summary>
    /// Upper bound passed to EstimateAreas.
    /// </summary>
    private const int MaxAreaCells = 100000;

    public override string Name => "benchlink";

    public override string Help =>
        "Lists the linked crafting station clusters near you: members, ranges, link distances, and the area " +
        "covered with and without linking.";

    /// <summary>
    /// Without a terminal the output goes to the game console.
    /// </summary>
    public override void Run(string[] args) => Run(args, global::Console.instance);

    public override void Run(string[] args, Terminal context)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            context.AddString("benchlink: no player in the world.");
            return;
        }

        StationGraph graph = StationClusters.Graph;
        var stations = StationClusters.Stations;
        Vector3 origin = player.transform.position;

        // LinkSlack is printed with at most one decimal in invariant culture, so 1.5 shows as 1.5
        // and 2 as 2.
        context.AddString($"BenchLink: LinkSlack {BenchLinkConfig.LinkSlack.Value.ToString("0.#", CultureInfo.InvariantCulture)}, {graph.Count} stations loaded");
        int listed = 0;
        // Cluster ids run from 0 to ClusterCount - 1; each is checked for a nearby member before
        // it is described.
        for (int c = 0; c < graph.ClusterCount; c++)
        {
            if (!IsNear(graph, c, origin)) continue;
            listed++;
            Describe(context, graph, stations, c, origin);
        }

        if (listed == 0) context.AddString($"No stations within {NearbyDistance} m of you.");
    }

    private static bool IsNear(StationGraph graph, int cluster, Vector3 origin)
    {
        for (int i = 0; i < graph.Count; i++)
        {
            if (graph.ClusterOf(i) != cluster) continue;
            // The player becomes a StationNode at its x and z so that StationGraph.Distance can
            // measure to it.
            StationNode node = graph[i], player = new(origin.x, origin.z, 0f, -1, 0L);
            if (StationGraph.Distance(in node, in player) < NearbyDistance) return true;
        }
        return false;
    }

    private static void Describe(Terminal context, StationGraph graph,
                                 IReadOnlyList<CraftingStation> stations,
                                 int cluster, Vector3 origin)
    {
        context.AddString($"Cluster {cluster} ({graph.ClusterSize(cluster)} stations)");

        StationNode player = new(origin.x, origin.z, 0f, -1, 0L);

        for (int i = 0; i < graph.Count; i++)
        {
            if (graph.ClusterOf(i) != cluster) continue;
            StationNode node = graph[i];

            // Covers tests the player's x and z against this bench.
            string covers = graph.Covers(i, origin.x, origin.z) ? ", you are in range" : string.Empty;
            string duplicate = graph.IsDuplicate(i) ? ", duplicate type: not linked" : string.Empty;
            // stations[i] is read with the graph's index, so the station list and the graph must
            // stay in the same order.
            context.AddString(
                $"  [{i}] {Localization.instance.Localize(stations[i].m_name)} level {stations[i].GetLevel(true)}, " +
                $"range {node.Range.ToString("0.#", CultureInfo.InvariantCulture)} m, " +
                $"{StationGraph.Distance(in node, in player).ToString("0.#", CultureInfo.InvariantCulture)} m " +
                $"from you{covers}{duplicate}");
        }

        var links = new StringBuilder();
        // Each pair is visited once, with j starting after i; pairs with a member outside this
        // cluster are skipped.
        for (int i = 0; i < graph.Count; i++)
        {
            for (int j = i + 1; j < graph.Count; j++)
            {
                if (graph.ClusterOf(i) != cluster || graph.ClusterOf(j) != cluster) continue;
                StationNode a = graph[i], b = graph[j];
                // Only pairs that pass AreLinked with the configured slack are listed, so two
                // benches joined only through a third show no direct link.
                if (!StationGraph.AreLinked(in a, in b, BenchLinkConfig.LinkSlack.Value)) continue;
                links.Append($"  [{i}]-[{j}] {StationGraph.Distance(in a, in b).ToString("0.#", CultureInfo.InvariantCulture)} m\n");
            }
        }
        // The trailing newline is trimmed so the terminal shows no blank line.
        if (links.Length > 0) context.AddString("  links:\n" + links.ToString().TrimEnd('\n'));

        (double plain, double linked) = graph.EstimateAreas(cluster, MaxAreaCells);

        // N0 rounds to whole square metres with thousands separators, so 12345.6 prints as 12,346.
        context.AddString(
            $"  area with every type in range: vanilla {plain.ToString("N0", CultureInfo.InvariantCulture)} m2, " +
            $"linked {linked.ToString("N0", CultureInfo.InvariantCulture)} m2 (any bench in range)");
    }
}
