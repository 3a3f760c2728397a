/*
 * Harmony patches that connect crafting stations to the cluster index and the placement notice.
 * Alt plus use on a bench highlights its cluster, and the bench's hover text tells the player so.
 * Starting or destroying a bench invalidates the clusters, and the build-range check consults
 * them. Ghost stations are flagged at ZNetView Awake so that their Start can drop them from the
 * station list before they are clustered.
 */
using BenchLink.Clusters;
using BenchLink.Core;
using BenchLink.UI;
using HarmonyLib;
using UnityEngine;

namespace BenchLink.Patches;

/// <summary>
/// Interacting with a bench while holding the alternative place key highlights its linked cluster instead of
/// using the bench.
/// </summary>
[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
[Feature(ClusterHighlight.Feature)]
internal static class CraftingStation_Interact_Patch
{
    private static bool Prefix(CraftingStation __instance, Humanoid user, bool repeat, bool alt, ref bool __result)
    {
        // Without the alt key the vanilla interaction runs.
        if (!alt) return true;

        // Handled here either way. A repeat is the key being held, which would light one up every frame.
        __result = false;
        // Returning false skips vanilla Interact; other users and held-key repeats get false and
        // no highlight.
        if (repeat || user != Player.m_localPlayer) return false;

        if (user is Player player) ClusterHighlight.Show(__instance, player);
        return false;
    }
}

/// <summary>
/// Tells the local player, within use distance of a bench, how to highlight its linked cluster.
/// </summary>
[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
[Feature(ClusterHighlight.Feature)]
internal static class CraftingStation_GetHoverText_Patch
{
    private static void Postfix(CraftingStation __instance, ref string __result)
    {
        Player player = Player.m_localPlayer;
        if (player != null && __instance.InUseDistance(player))
        {
            // Localize replaces the $ tokens with the bound keys and the localized text.
            __result += Localization.instance.Localize(
                "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $benchlink_show_linked");
        }
    }
}

/// <summary>
/// Keeps the index in step with the benches that exist: one being removed changes the cluster of every bench it
/// was touching.
/// </summary>
[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.OnDestroy))]
internal static class CraftingStation_OnDestroy_Patch
{
    /// <summary>
    /// Runs after every bench is destroyed, ghost or not.
    /// </summary>
    private static void Postfix() => StationClusters.Invalidate();
}

/// <summary>
/// Prefers a bench linked to the point's cluster when looking for a build station in range, and looks for a linked
/// one where vanilla finds none.
/// </summary>
[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.HaveBuildStationInRange))]
internal static class CraftingStation_HaveBuildStationInRange_Patch
{
    private static void Postfix(string name, Vector3 point, ref CraftingStation __result)
    {
        // A bench vanilla found goes to PreferLinked, which may swap it for a linked one; when
        // vanilla found none, a linked bench is looked up by the station name.
        __result = __result != null
            ? StationClusters.PreferLinked(__result, point)
            : StationClusters.FindLinked(name, point);
    }
}

/// <summary>
/// Flags a view that wakes up disabled, before the game's own Awake runs, so that its station can be told apart
/// as a ghost.
/// </summary>
[HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Awake))]
internal static class ZNetView_Awake_Patch
{
    /// <summary>
    /// Runs as a prefix so that the flag reflects the view's state before Awake runs.
    /// </summary>
    private static void Prefix(ZNetView __instance) => GhostStations.MarkIfDisabled(__instance);
}

/// <summary>
/// Reports a placed piece to the placement notice.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
[Feature(Feature)]
internal static class Player_PlacePiece_Patch
{
    public const string Feature = "Placement notice";

    /// <summary>
    /// Passes on whatever piece PlacePiece placed.
    /// </summary>
    private static void Postfix(Piece piece) => PlacementNotice.Placed(piece);
}

/// <summary>
/// A bench that starts is added to the clusters and reported to the placement notice; a ghost bench is taken out
/// of the list of stations instead.
/// </summary>
[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Start))]
internal static class CraftingStation_Start_Patch
{
    private static void Postfix(CraftingStation __instance)
    {
        if (GhostStations.IsGhost(__instance))
        {
            // Returning here skips Invalidate and the notice, so a ghost bench is never clustered
            // or announced.
            CraftingStation.m_allStations.Remove(__instance);
            return;
        }

        StationClusters.Invalidate();  // A new bench can bridge two clusters, or be in the way of one of its links.
        PlacementNotice.Started(__instance);
    }
}
