/*
 * Replaces the per-frame layout of range rings that belong to a crafting station. The Harmony
 * prefix skips vanilla Update for those rings and runs Place instead. Place works in three passes:
 * it lays every segment on the surface found by SurfaceHeight, then turns each segment along the
 * line between its neighbours, then moves the spare hidden segments onto the surface as well.
 * Rings on anything other than a crafting station keep the vanilla behaviour.
 */
using BenchLink.Core;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BenchLink.Patches;

/// <summary>
/// Puts the range ring of a crafting station onto whatever is underneath it.
///
/// Vanilla lays the ring out at the bench's height. On uneven ground part of that circle is buried, so part of the
/// ring is missing.
/// </summary>
[HarmonyPatch(typeof(CircleProjector), nameof(CircleProjector.Update))]
[Feature(Feature)]
internal static class CircleProjector_Update_Patch
{
    /// <summary>
    /// The feature name, also passed to the Feature attribute on this class.
    /// </summary>
    public const string Feature = "Range ring on floors";

    /// <summary>How far above the bench's feet the ring is tested from, so a bench on a foundation still finds its floor.</summary>
    private const float Headroom = 1.8f;

    /// <summary>How far down each segment is looked for ground, below the headroom point.</summary>
    private const float Depth = 30f;

    /// <summary>
    /// Looked up once, when the class is first used.
    /// </summary>
    private static readonly int PieceMask = LayerMask.GetMask("piece");

    private static bool Prefix(CircleProjector __instance)
    {
        // Returning false from a Harmony prefix skips the original Update, so Place fully replaces
        // it for stations.
        if (__instance.GetComponentInParent<CraftingStation>() == null) return true;    // Not a crafting station: vanilla.
        Place(__instance);
        return false;
    }

    private static void Place(CircleProjector ring)
    {
        ring.CreateSegments();                                                          // Vanilla does this first too.

        int count = ring.m_nrOfSegments;
        Vector3 center = ring.transform.position;
        int groundMask = ring.m_mask.value;

        // A full ring spaces its segments evenly round the circle. An open arc divides by count -
        // 1 so the last segment lands on the arc's end. So 20 segments on a full turn step by 2π /
        // 20, while 11 segments on half a turn step by π / 10 and end at π.
        bool full = ring.m_turns == 1f;

        // Vanilla: the angle between two segments, and whether the ring takes a turn around it. Copied so that a
        // dashed ring stays dashed in the same places.
        float angleStep = 2.0f * Mathf.PI * ring.m_turns / (count - (full ? 0 : 1));
        // Only a full ring without slice lines spins, by m_speed radians per second of game time.
        float turn = full && !ring.m_sliceLines ? Time.time * ring.m_speed : 0f;

        // Place every segment on the ground first, and turn them once they are all in place, because a segment's
        // direction depends on the positions of its neighbours.
        for (int i = 0; i < count; i++)
        {
            // m_start is in degrees; angleStep and turn are already in radians.
            float angle = Mathf.Deg2Rad * ring.m_start + i * angleStep + turn;

            Vector3 point = center + new Vector3(Mathf.Sin(angle) * ring.m_radius, 0f, Mathf.Cos(angle) * ring.m_radius);
            // Only the height changes; x and z stay on the flat circle, so seen from above the
            // ring keeps its radius.
            point.y = SurfaceHeight(point, center.y, groundMask);

            ring.m_segments[i].transform.position = point;
        }

        // Then each segment is turned to face the next, along the ground instead of across it, so that the dash
        // gaps between them follow the slope.
        for (int i = 0; i < count; i++)
        {
            GameObject segment = ring.m_segments[i];

            GameObject behind, ahead;

            if (full)
            {
                // A full ring wraps around: the first and last segments are neighbours.
                behind = ring.m_segments[i == 0 ? count - 1 : i - 1];
                ahead = ring.m_segments[i == count - 1 ? 0 : i + 1];
            }
            else
            {
                // A segment at either end of an open arc has no neighbour over that side, so it stands in for it.
                behind = i == 0 ? segment : ring.m_segments[i - 1];
                ahead = i == count - 1 ? segment : ring.m_segments[i + 1];
            }

            // Pointing from the previous segment to the next follows the average slope across this
            // segment; at an open end only the one existing neighbour counts.
            Vector3 direction = (ahead.transform.position - behind.transform.position).normalized;
            segment.transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
        }

        // The segments kept for a longer ring are switched off, but if they are switched back on they still have
        // the height they were last made at, and would hang at the bench's feet until the ring grows enough to reach
        // them.
        for (int i = count; i < ring.m_segments.Count; i++)
        {
            Transform segment = ring.m_segments[i].transform;
            Vector3 point = segment.position;
            // Only the height is reset; x and z stay wherever the segment was last placed.
            point.y = SurfaceHeight(point, center.y, groundMask);

            segment.position = point;
        }
    }

    /// <summary>
    /// The height of the surface under <paramref name="point"/>.
    ///
    /// It looks down from a little above the bench's own height first, for ground or pieces within reach of the
    /// bench. Where nothing is there, the ground is searched from high above; where there is none either, the point
    /// keeps its own height.
    /// </summary>
    private static float SurfaceHeight(Vector3 point, float stationHeight, int groundMask)
    {
        // For a bench at y 40, the first ray starts at 41.8 and reaches 10, and tests both ground
        // and pieces. Only if it misses is the second ray tried: it starts 500 m above the point,
        // reaches 1000 m down, tests ground alone, and reuses hit.
        if (Physics.Raycast(new Vector3(point.x, stationHeight + Headroom, point.z), Vector3.down, out RaycastHit hit,
                            Depth + Headroom, groundMask | PieceMask, QueryTriggerInteraction.Ignore) ||
            Physics.Raycast(point + Vector3.up * 500f, Vector3.down, out hit, 1000f, groundMask))
        {
            return hit.point.y;
        }

        // With nothing found, the point keeps the height it was given; in the first pass that is
        // the ring's centre height.
        return point.y;
    }
}
