/*
 * The start. It does the host's part and no more: it starts a world, adds BenchLinkPlugin to a new
 * GameObject as the mod loader does, then reads the player's actions from standard input, a line
 * each, runs half a second of frames after each line and prints what it brought: new console
 * lines and new centre and top-left messages. See README for the lines it takes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BenchLink;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Holds state shared across input lines: the pieces placed so far, and how many console lines and
/// HUD messages have already been printed.
/// </summary>
internal static class Program
{
    /// <summary>
    /// At 1/30 s a frame, the half second after each line comes to 15 frames.
    /// </summary>
    private const float FrameTime = 1f / 30f;
    /// <summary>
    /// Placed pieces in order. The numbers taken by remove, hover and use are 1-based indexes into
    /// this list. Entries are never taken out, so a piece keeps its number after it is removed.
    /// </summary>
    private static readonly List<GameObject> Pieces = new List<GameObject>();
    /// <summary>
    /// PrintNews prints from these counts to the end of each list and then advances them, so each
    /// line or message is printed once.
    /// </summary>
    private static int s_consoleLines;
    private static int s_messages;

    private static Player Player => Player.m_localPlayer;

    private static void Main()
    {
        // The world comes first, so the plug-in component joins a scene that already holds the
        // console, HUDs, prefabs, player and camera.
        World.Start();
        new GameObject("BepInEx_Manager").AddComponent<BenchLinkPlugin>();
        string line;
        // Input ends at end of stream (ReadLine gives null) or at a line that trims to quit.
        while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit")
        {
            // Empty entries are dropped, so repeated spaces do no harm. A blank line gives no
            // words, so nothing is done, but the half second of frames still runs.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var seconds = 0.5f;
            try
            {
                // Act's result is added to the half second. For example, "wait 2" gives 2.5 s,
                // which is 75 frames.
                if (words.Length > 0) seconds += Act(words, line);
            }
            catch (Exception exception) when (exception is FormatException or ArgumentException or IndexOutOfRangeException)
            {
                // Only bad input is caught here. FormatException comes from number parsing,
                // IndexOutOfRangeException from a missing word, and ArgumentException from an
                // unknown piece name or from a piece number out of range, since
                // ArgumentOutOfRangeException is a subclass. Frames still run after the message.
                Say($"can't do \"{line}\": {exception.Message}");
            }
            // The half-frame margin stops float rounding from adding an extra frame. With 0.5 s,
            // the loop runs at times 0 through 14/30 and stops when the time reaches about 15/30,
            // which is not below 0.4833.
            for (var time = 0f; time < seconds - FrameTime / 2f; time += FrameTime) Engine.RunFrame(FrameTime);
            PrintNews();
        }
    }

    // The player's action; returns the extra seconds to let pass.
    private static float Act(string[] words, string line)
    {
        // Any first word not listed here falls to the default and is sent to the game console as a
        // command.
        switch (words[0])
        {
            case "place":
                var prefab = PieceNamed(words[1]);
                // The words are name, x, z and an optional height, so the input order is x z y.
                // For example, "place workbench 3 4" places at (3, 0, 4). A null result means the
                // game refused the placement; its centre message appears in the news.
                var placed = Player.PlacePiece(prefab, new Vector3(Number(words[2]), words.Length > 4 ? Number(words[4]) : 0f, Number(words[3])));
                if (placed == null) Say($"{words[1]} not placed");
                else
                {
                    Pieces.Add(placed);
                    // After the Add, the count is the new piece's 1-based number.
                    Say($"piece {Pieces.Count}: {words[1]} at {placed.transform.position}");
                }
                break;
            case "remove":
                // The object is destroyed but its list entry stays, so later numbers do not shift.
                UnityEngine.Object.Destroy(PieceAt(words[1]).gameObject);
                break;
            case "move":
                // move takes x, z, an optional height and an optional yaw in degrees.
                Player.transform.position = new Vector3(Number(words[1]), words.Length > 3 ? Number(words[3]) : 0f, Number(words[2]));
                Player.transform.rotation = Quaternion.Euler(0f, words.Length > 4 ? Number(words[4]) : 0f, 0f);
                // The camera sits at eye height above the player and turns with it, so screen
                // positions follow each move.
                Camera.main.transform.position = Player.transform.position + Vector3.up * World.EyeHeight;
                Camera.main.transform.rotation = Player.transform.rotation;
                break;
            case "hammer":
                // "hammer off" puts the hammer away; any other word must name a piece prefab.
                Player.SetPlaceMode(words[1] == "off" ? null : PieceNamed(words[1]));
                break;
            case "hover":
                // "hover off" clears the hovered piece. A station prints its hover text; any other
                // piece prints its localized name.
                Player.m_hoveringPiece = words[1] == "off" ? null : PieceAt(words[1]);
                var hovered = Player.m_hoveringPiece == null ? null : Player.m_hoveringPiece.GetComponent<CraftingStation>();
                // Tags are stripped, so hover text such as <color=yellow><b>E</b></color> prints
                // as E.
                if (hovered != null) Say($"hover: {Plain(hovered.GetHoverText())}");
                else if (Player.m_hoveringPiece != null) Say($"hover: {Localization.instance.Localize(Player.m_hoveringPiece.m_name)}");
                break;
            case "use":
                var used = PieceAt(words[1]).GetComponent<CraftingStation>();
                if (used == null) Say($"nothing to use on piece {words[1]}");
                else Say($"use: {used.Interact(Player, false, words.Length > 2 && words[2] == "alt")}");
                break;
            case "map":
                // Any word other than small or large closes the map.
                Minimap.instance.m_mode = words[1] switch { "small" => Minimap.MapMode.Small, "large" => Minimap.MapMode.Large, _ => Minimap.MapMode.None };
                break;
            case "wait":
                // This returns early, so Main lets these seconds pass on top of the half second.
                return Number(words[1]);
            case "screen":
                PrintScreen();
                break;
            default:
                // The whole line goes through unchanged, so the command name is its first word.
                Console.instance.TryRunCommand(line);
                break;
        }
        return 0f;
    }

    private static void PrintNews()
    {
        var lines = Console.instance.m_lines;
        for (; s_consoleLines < lines.Count; s_consoleLines++) System.Console.WriteLine(lines[s_consoleLines]);
        var messages = MessageHud.instance.m_messages;
        // Any message type other than Center is printed as top-left.
        for (; s_messages < messages.Count; s_messages++)
            Say($"[{(messages[s_messages].Type == MessageHud.MessageType.Center ? "centre" : "top-left")}] {messages[s_messages].Text}");
    }

    private static void PrintScreen()
    {
        // Yaw is in degrees, 0 to 360, printed without decimals.
        var facing = Player.transform.rotation.eulerAngles.y;
        Say($"player at {Player.transform.position} facing {facing:0}, hammer {(Player.m_buildPiece == null ? "off" : Player.m_buildPiece.name)}");
        var centre = MessageHud.instance.m_messageCenterText;
        Say($"centre \"{centre.text}\" alpha {centre.GetAlpha():0.##}");
        // This is the property id of the colour that the station marker's material sets.
        var color = Shader.PropertyToID("_Color");
        for (var i = 0; i < Pieces.Count; i++)
        {
            if (Pieces[i] == null) continue;
            var station = Pieces[i].GetComponent<CraftingStation>();
            // A marker is printed only while it is active, which is while it is being shown.
            if (station != null && station.m_areaMarker.activeSelf)
            {
                var segments = station.m_areaMarker.GetComponentsInChildren<MeshRenderer>();
                var block = new MaterialPropertyBlock();
                // The tint is read from the first segment only. If no segments exist or no block
                // was set, the block stays empty and the tint prints as none.
                if (segments.Length > 0) segments[0].GetPropertyBlock(block);
                var tint = block.isEmpty ? "none" : block.GetColor(color).ToString();
                // DefaultIfEmpty supplies one height of 0 when there are no segments, so Min and
                // Max do not throw.
                var heights = segments.Select(segment => segment.transform.position.y).DefaultIfEmpty().ToArray();
                var radius = station.m_areaMarker.GetComponent<CircleProjector>().m_radius;
                Say($"marker of piece {i + 1}: radius {radius:0.#}, tint {tint}, {segments.Length} segments at heights {heights.Min():0.##}..{heights.Max():0.##}");
            }
            // These are the material values set on this piece, printed one line each.
            if (MaterialMan.instance.m_values.TryGetValue(Pieces[i], out var values))
                foreach (var value in values.Values) Say($"glow on piece {i + 1}: {value}");
        }
        // Each text under the enemy HUD root counts as one marker. Its parent is the marker
        // object, and the first Image found under that parent is the arrow, whose z rotation is
        // printed.
        foreach (var text in EnemyHud.instance.m_hudRoot.GetComponentsInChildren<TMP_Text>())
        {
            var marker = text.transform.parent;
            var arrow = marker.GetComponentInChildren<Image>().transform.localEulerAngles.z;
            Say($"marker at {(Vector2)marker.position}: \"{Plain(text.text).Replace("\n", " / ")}\", arrow at {arrow:0} degrees");
        }
        foreach (var map in new[] { Minimap.instance.m_mapImageSmall, Minimap.instance.m_mapImageLarge })
        {
            // GetComponentsInChildren also returns the map's own RawImage, so the map itself is
            // filtered out.
            foreach (var image in map.GetComponentsInChildren<RawImage>().Where(image => image != map))
            {
                var pixels = ((Texture2D)image.texture).GetPixels32();
                // A texel counts as lit when its alpha is above zero.
                var lit = pixels.Count(pixel => pixel.a > 0);
                // The colour printed is that of the texel with the highest alpha. Since
                // OrderByDescending is stable, the first such texel wins a tie.
                var brightest = pixels.OrderByDescending(pixel => pixel.a).First();
                var rect = image.rectTransform;
                Say($"image under {map.name} at {rect.anchoredPosition} size {rect.sizeDelta}: {lit} lit texels, colour {brightest.r} {brightest.g} {brightest.b}");
            }
        }
    }

    /// <summary>
    /// The match is on the prefab GameObject's exact name. A missing prefab, or one without a
    /// Piece, raises ArgumentException, which Main reports.
    /// </summary>
    private static Piece PieceNamed(string name) =>
        ZNetScene.instance.m_prefabs.Find(prefab => prefab.name == name)?.GetComponent<Piece>() ?? throw new ArgumentException($"there is no piece called {name}");

    /// <summary>
    /// Numbers are 1-based, so "0" gives index -1 and raises ArgumentOutOfRangeException, which
    /// Main catches like a number past the end.
    /// </summary>
    private static Piece PieceAt(string number) => Pieces[int.Parse(number, CultureInfo.InvariantCulture) - 1].GetComponent<Piece>();

    /// <summary>
    /// Invariant culture makes "1.5" parse the same in every locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    // Rich text tags are left out.
    private static string Plain(string text) => Regex.Replace(text, "<[^>]+>", "");

    /// <summary>
    /// Invariant formatting prints numbers and vectors with a dot as the decimal mark, whatever the
    /// locale.
    /// </summary>
    private static void Say(FormattableString text) => System.Console.WriteLine(FormattableString.Invariant(text));
}
