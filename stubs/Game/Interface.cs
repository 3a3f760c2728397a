/*
 * Stand-in for the game's interface: localization, the console, the message, hover and enemy HUDs,
 * the minimap, MaterialMan and Utils. Plain stand-ins that keep what they show as data.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Localization
{
    private static readonly Regex Token = new Regex(@"\$([A-Za-z][A-Za-z0-9_]*)");
    private static Localization s_instance;
    private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    public string m_language = "English";

    private Localization()
    {
        // The game's own words that the stand-in shows.
        var words = new Dictionary<string, string>
        {
            ["piece_workbench"] = "Workbench", ["piece_forge"] = "Forge", ["piece_stonecutter"] = "Stonecutter",
            ["piece_chopping_block"] = "Chopping block", ["piece_tanning_rack"] = "Tanning rack", ["piece_anvils"] = "Anvils",
            ["piece_wood_floor"] = "Wood floor", ["piece_stone_wall"] = "Stone wall", ["piece_iron_gate"] = "Iron gate",
            ["piece_use"] = "Use", ["msg_missingstation"] = "Needs a $1 in range", ["KEY_AltPlace"] = "Left Shift", ["KEY_Use"] = "E",
        };
        foreach (var word in words) AddWord("English", word.Key, word.Value);
    }

    public static Localization instance => s_instance ??= new Localization();

    public void AddWord(string language, string key, string text)
    {
        if (!m_languages.TryGetValue(language, out var words)) m_languages[language] = words = new Dictionary<string, string>();
        words[key] = text;
    }

    // Swaps each $token for its text in the current language; unknown tokens stay.
    public string Localize(string text) => Token.Replace(text, match =>
        m_languages.TryGetValue(m_language, out var words) && words.TryGetValue(match.Groups[1].Value, out var word) ? word : match.Value);

    // Then swaps $1, $2, … for the words.
    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (var i = words.Length; i >= 1; i--) text = text.Replace("$" + i, words[i - 1]);
        return text;
    }
}

public class Terminal : MonoBehaviour
{
    // Commands by name, run with the other words of the line.
    public static readonly Dictionary<string, Action<string[], Terminal>> m_commands = new Dictionary<string, Action<string[], Terminal>>();
    public readonly List<string> m_lines = new List<string>();

    public void AddString(string text) => m_lines.Add(text);

    public void TryRunCommand(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (m_commands.TryGetValue(words[0], out var command)) command(words[1..], this);
        else AddString("Unknown command");
    }
}

public class Console : Terminal
{
    public static Console instance;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    // A change of the centre text's alpha, played by Update once its time has come.
    public struct CrossFadeText
    {
        public float m_time;
        public float m_alpha;
        public float m_duration;
    }

    public static MessageHud instance;
    public TMP_Text m_messageCenterText;
    public readonly List<CrossFadeText> _crossFadeTextBuffer = new List<CrossFadeText>();
    // Every message shown, in order.
    public readonly List<(MessageType Type, string Text)> m_messages = new List<(MessageType, string)>();

    // A centre message is shown now and faded out four seconds later.
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool notify = false, bool replace = false)
    {
        text = Localization.instance.Localize(text);
        m_messages.Add((type, text));
        if (type != MessageType.Center) return;
        m_messageCenterText.text = text;
        _crossFadeTextBuffer.Add(new CrossFadeText { m_time = Time.time, m_alpha = 1f });
        _crossFadeTextBuffer.Add(new CrossFadeText { m_time = Time.time + 4f, m_alpha = 0f, m_duration = 1f });
    }

    private void Update()
    {
        foreach (var fade in _crossFadeTextBuffer.ToArray())
        {
            if (fade.m_time > Time.time) continue;
            _crossFadeTextBuffer.Remove(fade);
            m_messageCenterText.CrossFadeAlpha(fade.m_alpha, fade.m_duration, true);
        }
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName;
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public GameObject m_hudRoot;
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }

    public static Minimap instance;
    public MapMode m_mode;
    public RawImage m_mapImageSmall;
    public RawImage m_mapImageLarge;
    // Metres a map texel, and texels across the map.
    public float m_pixelSize = 8f;
    public int m_textureSize = 2048;
    // Metres an image pixel on each map.
    public float m_smallZoom = 1f;
    public float m_largeZoom = 2f;

    // 0..1 over the whole map, the world's origin in the middle.
    public void WorldToMapPoint(Vector3 point, out float mx, out float my)
    {
        var size = m_pixelSize * m_textureSize;
        mx = point.x / size + 0.5f;
        my = point.z / size + 0.5f;
    }

    // Both maps are centred on the player.
    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        WorldToMapPoint(player.transform.position, out var mx, out var my);
        foreach (var (image, zoom) in new[] { (m_mapImageSmall, m_smallZoom), (m_mapImageLarge, m_largeZoom) })
        {
            var view = image.rectTransform.rect;
            var width = view.width * zoom / (m_pixelSize * m_textureSize);
            var height = view.height * zoom / (m_pixelSize * m_textureSize);
            image.uvRect = new Rect(mx - width / 2f, my - height / 2f, width, height);
        }
    }
}

// Material values set on objects, by property id; kept as data.
public class MaterialMan
{
    public static MaterialMan instance;
    public readonly Dictionary<GameObject, Dictionary<int, Color>> m_values = new Dictionary<GameObject, Dictionary<int, Color>>();

    public void SetValue(GameObject go, int nameId, Color value)
    {
        if (!m_values.TryGetValue(go, out var values)) m_values[go] = values = new Dictionary<int, Color>();
        values[nameId] = value;
    }

    public void ResetValue(GameObject go, int nameId)
    {
        if (m_values.TryGetValue(go, out var values) && values.Remove(nameId) && values.Count == 0) m_values.Remove(go);
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 point) => camera.WorldToScreenPoint(point);
}
