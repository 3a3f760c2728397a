/*
 * Stand-in for the game's pieces, crafting stations and their range rings, its network views and
 * the player. The methods that the plug-in patches are real methods that are never inlined.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = "";
    // The station prefab needed in range to build it, or null.
    public CraftingStation m_craftingStation;
}

public class CraftingStation : MonoBehaviour
{
    public static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public float m_useDistance = 3f;
    public GameObject m_areaMarker;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => m_allStations.Add(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() => m_allStations.Remove(this);

    // 1 plus the kinds of its extensions placed within 5 m.
    public int GetLevel(bool checkExtensions = true)
    {
        if (!checkExtensions) return 1;
        var kinds = new HashSet<string>();
        foreach (var extension in StationExtension.m_allExtensions)
        {
            if (extension.m_craftingStation.m_name == m_name && Vector3.Distance(extension.transform.position, transform.position) < 5f)
                kinds.Add(extension.name);
        }
        return 1 + kinds.Count;
    }

    public float GetStationBuildRange()
    {
        if (m_areaMarker != null) m_areaMarker.GetComponent<CircleProjector>().m_radius = m_rangeBuild;
        return m_rangeBuild;
    }

    public bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, transform.position) < m_useDistance;

    // Opens crafting at this station.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || user is not Player player) return false;
        player.m_currentStation = this;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    // Shown for half a second unless shown again.
    public void ShowAreaMarker()
    {
        if (m_areaMarker == null) return;
        GetStationBuildRange();
        m_areaMarker.SetActive(true);
        CancelInvoke("HideMarker");
        Invoke("HideMarker", 0.5f);
    }

    private void HideMarker() => m_areaMarker.SetActive(false);

    // A station of that name whose build range covers the point, or null.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var station in m_allStations)
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) < station.GetStationBuildRange()) return station;
        return null;
    }
}

public class StationExtension : MonoBehaviour
{
    internal static readonly List<StationExtension> m_allExtensions = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public bool m_stack;

    private void Awake() => m_allExtensions.Add(this);
    private void OnDestroy() => m_allExtensions.Remove(this);
}

public class CircleProjector : MonoBehaviour
{
    private const float SegmentLength = 2f;
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public List<GameObject> m_segments = new List<GameObject>();
    public LayerMask m_mask;
    public float m_turns = 1f;
    public bool m_sliceLines;
    public float m_speed = 0.1f;
    public float m_start;
    public Material m_material;

    // The game's own layout: a flat circle at the projector's height.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        CreateSegments();
        var center = transform.position;
        var step = 2f * Mathf.PI * m_turns / (m_nrOfSegments - (m_turns == 1f ? 0 : 1));
        for (var i = 0; i < m_nrOfSegments; i++)
        {
            var angle = Mathf.Deg2Rad * m_start + i * step;
            m_segments[i].transform.position = center + new Vector3(Mathf.Sin(angle) * m_radius, 0f, Mathf.Cos(angle) * m_radius);
            m_segments[i].transform.rotation = Quaternion.LookRotation(new Vector3(Mathf.Cos(angle), 0f, -Mathf.Sin(angle)), Vector3.up);
        }
    }

    // One segment for every two metres of the circle; spare ones stay inactive.
    public void CreateSegments()
    {
        m_nrOfSegments = Math.Max(3, Mathf.CeilToInt(2f * Mathf.PI * m_radius * m_turns / SegmentLength));
        while (m_segments.Count < m_nrOfSegments)
        {
            var segment = new GameObject("Segment");
            segment.transform.SetParent(transform, false);
            segment.AddComponent<MeshRenderer>().sharedMaterial = m_material;
            m_segments.Add(segment);
        }
        for (var i = 0; i < m_segments.Count; i++) m_segments[i].SetActive(i < m_nrOfSegments);
    }
}

public class ZNetView : MonoBehaviour
{
    private static long s_nextId = 1;
    public static bool m_forceDisableInit;
    public ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (!m_forceDisableInit) m_zdo = new ZDO { m_uid = new ZDOID(s_nextId++) };
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    public ZDOID m_uid;
}

public readonly record struct ZDOID(long ID);

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
}

public class ObjectDB : MonoBehaviour { }

public class Character : MonoBehaviour
{
    public bool IsTeleporting() => false;

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance.ShowMessage(type, msg);
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    // The piece selected while the hammer is out, its placement ghost, and the piece under the crosshair.
    public Piece m_buildPiece;
    public GameObject m_placementGhost;
    public Piece m_hoveringPiece;
    public CraftingStation m_currentStation;

    public bool InPlaceMode() => m_buildPiece != null;
    public Piece GetHoveringPiece() => m_hoveringPiece;

    // Takes the hammer out with the piece selected, or puts it away with null.
    public void SetPlaceMode(Piece piece)
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_buildPiece = piece;
        if (piece == null) return;
        ZNetView.m_forceDisableInit = true;
        m_placementGhost = Instantiate(piece.gameObject, GhostPoint(), transform.rotation);
        ZNetView.m_forceDisableInit = false;
    }

    // Refused with a centre message unless the piece needs no station or one is in range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject PlacePiece(Piece piece, Vector3 point)
    {
        var needed = piece.m_craftingStation;
        if (needed != null && CraftingStation.HaveBuildStationInRange(needed.m_name, point) == null)
        {
            Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_missingstation", Localization.instance.Localize(needed.m_name)));
            return null;
        }
        return Instantiate(piece.gameObject, point, Quaternion.identity);
    }

    private Vector3 GhostPoint() => transform.position + transform.rotation * Vector3.forward * 2f;

    private void Update()
    {
        if (m_placementGhost != null) m_placementGhost.transform.position = GhostPoint();
        var hovered = InPlaceMode() && m_hoveringPiece != null ? m_hoveringPiece.GetComponentInChildren<CraftingStation>() : null;
        if (hovered != null) hovered.ShowAreaMarker();
    }
}
