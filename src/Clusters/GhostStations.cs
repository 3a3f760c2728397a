/*
 * Adds an empty Marker to each object whose ZNetView is set up while m_forceDisableInit is on.
 * IsGhost then looks for that marker on a station and its parents.
 */
using HarmonyLib;
using UnityEngine;

namespace BenchLink.Clusters
{
    // Objects created while ZNetView.m_forceDisableInit is set are marked, so the crafting
    // stations among them can be told apart from real ones.
    internal static class GhostStations
    {
        internal static void MarkIfDisabled(ZNetView view)
        {
            // Checking for an existing Marker keeps a repeated call from adding a second one.
            if (ZNetView.m_forceDisableInit && view.GetComponent<Marker>() == null)
            {
                view.gameObject.AddComponent<Marker>();
            }
        }

        internal static bool IsGhost(CraftingStation station) => station.GetComponentInParent<Marker>() != null;

        internal sealed class Marker : MonoBehaviour { }
    }
}
