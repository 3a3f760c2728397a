/*
 * Stand-in for the game's world: one call starts a small world for the start and the tests, with
 * the interface, the prefabs, flat ground, the local player and the main camera.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class World
{
    public const float EyeHeight = 1.8f;

    // Whatever the scene held before is destroyed first.
    public static void Start()
    {
        Engine.Clear();
        var gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        ((RectTransform)gui.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        Console.instance = new GameObject("Console").AddComponent<Console>();
        Hud.instance = Child(gui, "Hud").AddComponent<Hud>();
        Hud.instance.m_hoverName = Child(Hud.instance.gameObject, "HoverName").AddComponent<TextMeshProUGUI>();
        EnemyHud.instance = Child(gui, "EnemyHud").AddComponent<EnemyHud>();
        EnemyHud.instance.m_hudRoot = Child(EnemyHud.instance.gameObject, "HudRoot");
        MessageHud.instance = Child(gui, "MessageHud").AddComponent<MessageHud>();
        MessageHud.instance.m_messageCenterText = Child(MessageHud.instance.gameObject, "CenterText").AddComponent<TextMeshProUGUI>();
        MessageHud.instance.m_messageCenterText.CrossFadeAlpha(0f, 0f, true);
        Minimap.instance = Child(gui, "Minimap").AddComponent<Minimap>();
        Minimap.instance.m_mapImageSmall = MapImage("MapSmall", 200f);
        Minimap.instance.m_mapImageLarge = MapImage("MapLarge", 1000f);
        MaterialMan.instance = new MaterialMan();
        ZNetScene.instance = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        ZNetScene.instance.m_prefabs = Prefabs();

        var ground = new GameObject("Ground", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
        var box = ground.GetComponent<BoxCollider>();
        box.center = new Vector3(0f, -5f, 0f);
        box.size = new Vector3(10000f, 10f, 10000f);

        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        // The stub lets Camera.main be assigned. In Unity it is a read-only property that finds
        // the first enabled camera tagged MainCamera.
        Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
        Camera.main.fieldOfView = 65f;
        Camera.main.transform.position = new Vector3(0f, EyeHeight, 0f);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name, typeof(RectTransform));
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static RawImage MapImage(string name, float size)
    {
        var image = Child(Minimap.instance.gameObject, name).AddComponent<RawImage>();
        image.rectTransform.sizeDelta = new Vector2(size, size);
        return image;
    }

    private static List<GameObject> Prefabs()
    {
        var workbench = Station("workbench", null);
        var forge = Station("forge", workbench);
        var stonecutter = Station("stonecutter", workbench);
        var floor = Plain("wood_floor", workbench);
        floor.gameObject.layer = LayerMask.NameToLayer("piece");
        var box = floor.gameObject.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, -0.1f, 0f);
        box.size = new Vector3(4f, 0.2f, 4f);
        return new List<GameObject>
        {
            workbench.gameObject, forge.gameObject, stonecutter.gameObject,
            Extension("chopping_block", workbench), Extension("tanning_rack", workbench), Extension("anvils", forge),
            floor.gameObject, Plain("stone_wall", stonecutter).gameObject, Plain("iron_gate", forge).gameObject,
        };
    }

    private static Piece Plain(string name, CraftingStation needs)
    {
        var prefab = Engine.Prefab(name);
        var piece = prefab.AddComponent<Piece>();
        piece.m_name = "$piece_" + name;
        piece.m_craftingStation = needs;
        prefab.AddComponent<ZNetView>();
        return piece;
    }

    // A station with a build range of 20 m, a mesh 1.5 m high and its area marker.
    private static CraftingStation Station(string name, CraftingStation needs)
    {
        var prefab = Plain(name, needs).gameObject;
        var station = prefab.AddComponent<CraftingStation>();
        station.m_name = "$piece_" + name;
        station.m_rangeBuild = 20f;
        prefab.AddComponent<MeshRenderer>().bounds = new Bounds(new Vector3(0f, 0.75f, 0f), new Vector3(2f, 1.5f, 1f));
        station.m_areaMarker = Engine.Prefab("AreaMarker");
        station.m_areaMarker.transform.SetParent(prefab.transform, false);
        station.m_areaMarker.SetActive(false);
        var ring = station.m_areaMarker.AddComponent<CircleProjector>();
        ring.m_mask = LayerMask.GetMask("terrain");
        // The stub's Material can be built with no arguments. Unity's Material has no
        // parameterless constructor and needs a shader or a material to copy.
        ring.m_material = new Material();
        ring.m_material.SetColor(Shader.PropertyToID("_Color"), new Color(1f, 1f, 1f, 0.6f));
        return station;
    }

    private static GameObject Extension(string name, CraftingStation station)
    {
        var piece = Plain(name, station);
        piece.gameObject.AddComponent<StationExtension>().m_craftingStation = station;
        return piece.gameObject;
    }
}
