/*
 * Builds and drives an on-screen indicator for one bench, along with the arrow sprite it draws.
 * Show creates the UI under the enemy HUD root the first time the HUD is ready. It then projects
 * the bench's world point to the screen. If that point is well inside the view, the marker sits on
 * it; otherwise the marker is clamped to the screen edge along the line from the view centre, with
 * the arrow turned to face the bench. MarkerArrow draws its texture once and shares it with every
 * marker. The bounce and alpha pulse are recomputed from Time.time on each Show, so they only
 * animate while Show keeps being called.
 */
using BenchLink.Clusters;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BenchLink.UI;

/// <summary>
/// An indicator for a bench: shown above the bench while it is inside the view, and at the edge of the view,
/// pointing towards it, when it sits outside the view or behind the camera. Lives in EnemyHud's hud root.
/// </summary>
internal sealed class StationMarker
{
    /// <summary>
    /// Kept clear of the screen border in canvas units; it is multiplied by the canvas scale factor
    /// to get pixels, so at a scale factor of 1.5 the border is 105 px.
    /// </summary>
    private const float EdgeMargin = 70f;

    /// <summary>
    /// Parent of the arrow and label; it stays null until EnsureCreated succeeds, which is how the
    /// other members tell whether the UI exists.
    /// </summary>
    private GameObject _root;
    private RectTransform _arrow;
    private Image _arrowImage;
    private RectTransform _label;
    private TextMeshProUGUI _text;
    private Canvas _canvas;

    /// <param name="above">The world point above the bench, where the indicator is shown and projected.</param>
    /// <param name="name">The bench's name.</param>
    /// <param name="level">The localized level, e.g. "Level 3".</param>
    /// <param name="distance">Metres from the player.</param>
    public void Show(Camera camera, Vector3 above, string name, string level, float distance)
    {
        // Nothing is drawn until the HUD exists; creation is retried on every call until it does.
        if (!EnsureCreated()) return;

        Vector3 pixel = Utils.WorldToScreenPointScaled(camera, above);
        float width = Screen.width, height = Screen.height;
        float margin = EdgeMargin * (_canvas != null ? _canvas.scaleFactor : 1f);

        // A negative z means the point is behind the camera, so its projected x and y cannot be
        // used as an on-screen position.
        bool behind = pixel.z < 0f;
        // Only a point in front of the camera and at least the margin from every edge is shown in
        // place; anything else goes to the edge.
        bool inside = !behind && pixel.x >= margin && pixel.x <= width - margin && pixel.y >= margin &&
                      pixel.y <= height - margin;

        _root.SetActive(true);

        // The same bounce the vanilla marker gets, so both families of indicator move alike.
        Vector2 screen = pixel;
        // Swings between -4 and +4 pixels, one full cycle about every 2.1 seconds.
        float bobble = Mathf.Sin(Time.time * 3f) * 4f;

        if (inside)
        {
            _arrow.localEulerAngles = Vector3.zero;
            _arrow.localPosition = new Vector3(0f, bobble, 0f);
            // Inside the view the arrow points straight down at the bench, with the label 34 px
            // above it.
            _label.localPosition = new Vector3(0f, 34f, 0f);
        }
        else
        {
            // From the middle of the view to the bench, clipped where that line crosses the screen edge.
            Vector2 centre = new(width * 0.5f, height * 0.5f);
            Vector2 direction = (Vector2)pixel - centre;
            if (behind) direction = -direction;                   // Behind the camera the projection is mirrored.
            // A point exactly at the centre gives no direction, so the marker falls back to the
            // bottom edge.
            if (direction.sqrMagnitude < 1f) direction = Vector2.down;

            // The largest factor that keeps the point within the margin on both axes; an axis with
            // almost no movement is ignored. For a 1920 by 1080 view with a margin of 70 and a
            // direction of (2000, 100), scale is min(890 / 2000, 470 / 100) = 0.445, which puts
            // the marker at (1850, 584.5) on the right edge.
            float scale = Mathf.Min(
                Mathf.Abs(direction.x) > 0.01f ? (centre.x - margin) / Mathf.Abs(direction.x) : float.MaxValue,
                Mathf.Abs(direction.y) > 0.01f ? (centre.y - margin) / Mathf.Abs(direction.y) : float.MaxValue);
            screen = centre + direction * scale;

            // The arrow's own artwork points down, so a rotation of +90 degrees points it along the direction.
            Vector2 along = direction.normalized;
            // A direction pointing right, (1, 0), gives 0 + 90 = 90 degrees, which turns the
            // downward artwork to face right.
            float rotation = Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg + 90f;

            _arrow.localEulerAngles = new Vector3(0f, 0f, rotation);
            // At the edge the bounce moves the arrow towards and away from the bench instead of up
            // and down.
            _arrow.localPosition = along * bobble;
            _label.localPosition = -along * 46f;                   // The label on the opposite side.
        }

        _root.transform.position = screen;

        // Distance is rounded to whole metres, so 12.6 shows as 13 m.
        _text.text = $"<color=#f0b04a>{name}</color>\n{level} · {Mathf.RoundToInt(distance)} m";

        // The sine is mapped from -1..1 onto 0..1, so the arrow's alpha swings between 0.75 and 1.
        float pulse = Mathf.Lerp(0.75f, 1f, (Mathf.Sin(Time.time * 4f) + 1f) * 0.5f);
        Color gold = ClusterHighlight.Gold;
        _arrowImage.color = new Color(gold.r, gold.g, gold.b, pulse);
    }

    public void Hide()
    {
        // Does nothing if the marker has never been built.
        if (_root != null) _root.SetActive(false);
    }

    private bool EnsureCreated()
    {
        if (_root != null) return true;

        Hud hud = Hud.instance;
        EnemyHud enemyHud = EnemyHud.instance;
        // If any of these is missing, the HUD is not up yet; false makes Show skip this call.
        if (hud == null || enemyHud == null || enemyHud.m_hudRoot == null) return false;

        _root = new GameObject("BenchLink_StationMarker", typeof(RectTransform));
        _root.transform.SetParent(enemyHud.m_hudRoot.transform, false);
        // Used only for its scale factor in the margin; if no canvas sits above the hud root, a
        // factor of 1 is used.
        _canvas = _root.GetComponentInParent<Canvas>();

        var arrow = new GameObject("Arrow", typeof(RectTransform), typeof(Image));
        _arrow = arrow.GetComponent<RectTransform>();
        _arrow.SetParent(_root.transform, false);
        _arrow.sizeDelta = new Vector2(34f, 34f);
        _arrowImage = arrow.GetComponent<Image>();
        _arrowImage.sprite = MarkerArrow.Sprite;
        _arrowImage.raycastTarget = false;

        // Inactive while the text rebuilds, so that it cannot leave an empty quad on screen for a frame.
        var label = new GameObject("Label", typeof(RectTransform));
        label.SetActive(false);
        _label = label.GetComponent<RectTransform>();
        _label.SetParent(_root.transform, false);
        _label.sizeDelta = new Vector2(260f, 60f);

        _text = label.AddComponent<TextMeshProUGUI>();
        // Without the hover text the label keeps TextMeshPro's default font.
        TMP_Text source = hud.m_hoverName;
        if (source != null)
        {
            _text.font = source.font;                              // The game's own hover text font.
            _text.fontSharedMaterial = source.fontSharedMaterial;
        }

        label.SetActive(true);
        _text.fontSize = 18f;
        _text.alignment = TextAlignmentOptions.Center;
        _text.textWrappingMode = TextWrappingModes.NoWrap;
        _text.raycastTarget = false;
        _text.richText = true;

        // Built hidden; Show turns it on.
        _root.SetActive(false);
        return true;
    }
}

/// <summary>
/// The arrow sprite, drawn once and shared by every marker.
/// </summary>
internal static class MarkerArrow
{
    private static Sprite _sprite;

    /// <summary>
    /// A soft-edged triangle, with its point down. Unity's stock Arrow sprites have a mathematically hard edge
    /// even over a transparent background, which shows as a white outline around the dark grey.
    /// </summary>
    public static Sprite Sprite
    {
        get
        {
            // Built on first access and reused afterwards; a sprite Unity has destroyed compares
            // equal to null and is rebuilt.
            if (_sprite == null) _sprite = Make();
            return _sprite;
        }
    }

    private static Sprite Make()
    {
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };

        var pixels = new Color[64 * 64];
        const float halfMin = 0.55f, notch = 0.75f, taper = 0.042000003f;
        const float inner = 0.07f, falloff = 0.049f;               // The AA zone, in the sprite's own units.
        float slopeScale = 1f / Mathf.Sqrt(0.61538464f * 0.61538464f + 1f);

        for (int y = 0; y < 64; y++)
        {
            for (int x = 0; x < 64; x++)
            {
                // Pixel centres are mapped onto -1..1 on both axes, with y growing upwards, so
                // pixel (0, 0) maps to (-0.984, -0.984).
                float nx = (x + 0.5f) / 64f * 2f - 1f, ny = (y + 0.5f) / 64f * 2f - 1f;

                // How far inside the outline this pixel is, in the sprite's units: below the flat top, and inside
                // the slanted sides. Negative outside.
                float height = halfMin - ny;
                // The sides meet at ny = -notch and spread apart as ny rises, so the point is at
                // the bottom and the flat top at ny = halfMin. Multiplying by slopeScale turns the
                // line's value into a perpendicular distance from the slanted side.
                float width = (0.61538464f * (ny + notch) - Mathf.Abs(nx)) * slopeScale;
                // The smaller of the two is the signed distance to the nearest edge of the shape.
                float distance = Mathf.Min(height, width);

                // A narrow smoothstep across the outline: a clean anti-aliased edge with no halo into the fill.
                float cover = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-inner, -inner + falloff, distance));

                // Shading: 12 % at the outline, rising to full within a narrow band inside it.
                float depth = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, taper, distance));
                // Brightness is 0.12 at the outline and full from a distance of 0.042 inwards.
                // Alpha, set above, is 0 at a distance of -0.07 or less and 1 from -0.021 inwards,
                // so the fade lies just outside the outline.
                float brightness = Mathf.Lerp(0.12f, 1f, depth);

                // Rows run from the bottom up, the order SetPixels reads them in.
                pixels[y * 64 + x] = new Color(brightness, brightness, brightness, cover);
            }
        }

        texture.SetPixels(pixels);
        // SetPixels only changes the CPU copy of the texture until Apply uploads it.
        texture.Apply();

        // The pivot is in the middle so the arrow rotates about its centre; 100 pixels per unit.
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }
}
