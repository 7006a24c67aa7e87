/*
 * Builds the mod's shared look once: colors, GUIStyles, a cloned GUISkin and textures. Each
 * texture is read from an optional PNG by Load, or else rasterized by Shape from a signed distance
 * function, with a fill, an edge line and an outer glow. The style and texture fields stay null
 * until Init runs, and Init returns at once after its first run, so later calls keep the first
 * results. Icon builds glyphs on demand from the same distance helpers and caches them by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SpawnPanel;

// The palette, GUIStyle set and procedurally drawn icons. Shared look for the
// whole mod: dark panels, single "lethal green" accent, faint lines.
internal static class Theme
{
    public static readonly Color Green = new Color(0.22f, 1f, 0.48f);
    public static readonly Color GreenDim = new Color(0.13f, 0.5f, 0.27f);
    public static readonly Color Fill = new Color(0.035f, 0.085f, 0.06f, 0.97f);
    public static readonly Color FillLight = new Color(0.07f, 0.17f, 0.11f, 0.98f);
    public static readonly Color Text = new Color(0.86f, 0.96f, 0.89f);

    public static GUIStyle Frame, Panel, PanelOn, Row, Button, Box, Octo;
    public static GUIStyle Title, Name, Small, Heading, Field;
    public static GUIStyle InvisibleThumb, TrackStyle, BarStyle;
    public static GUISkin Skin;
    public static Texture2D Track, Bar, Thumb, ToggleOn, ToggleOff, Knob;
    private static readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
    private static Font font;

    public static void Init()
    {
        // Frame is the first style assigned, so a non-null Frame means Init has already run and
        // the call is a no-op.
        if (Frame != null) return;
        // The font list is tried in order. HideAndDontSave keeps the font out of the hierarchy and
        // stops scene saves and unused-asset unloads from touching it.
        font = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial" }, 20);
        font.hideFlags = HideFlags.HideAndDontSave;

        // With chamfer 18 and glow 10, Box9 gives an overflow of ceil(12) = 12 and a nine-slice
        // border of 12 + 18 + 4 = 34 on every side.
        Frame = Box9("frame", 96, chamfer: 18, fill: Fill, line: Green, lineW: 3f, glow: 10f);
        Panel = Box9("panel", 80, 14, Fill, GreenDim, 2f, 0f);
        PanelOn = Box9("panel_on", 80, 14, FillLight, Green, 3f, 9f);
        // Only Panel gets a hover background; PanelOn keeps its normal look under the mouse.
        Panel.hover.background = Load("panel_hover") ?? Shape9(80, 14, Fill, Green, 2f, 4f);
        Octo = Box9("octo", 80, 22, Fill, Green, 3f, 8f);
        Row = Box9("row", 80, 12, new Color(0.03f, 0.075f, 0.05f, 0.95f), GreenDim, 2f, 0f);
        Button = Box9("button", 64, 10, FillLight, GreenDim, 2f, 0f);
        // One texture serves hover, pressed and toggled-on states, so these three look the same.
        Button.hover.background = Button.active.background = Button.onNormal.background = Load("button_on") ?? Shape9(64, 10, new Color(0.1f, 0.3f, 0.17f), Green, 2f, 6f);
        Button.alignment = TextAnchor.MiddleCenter;
        Button.hover.textColor = Button.onNormal.textColor = Text;
        Button.normal.textColor = Text;
        Box = Box9("box", 48, 6, new Color(0.02f, 0.05f, 0.035f), GreenDim, 2f, 0f);
        // Field copies Box's background, border and overflow, then changes alignment, padding and
        // font.
        Field = new GUIStyle(Box) { alignment = TextAnchor.MiddleCenter, font = font, fontSize = 20, padding = new RectOffset(6, 6, 4, 4) };
        Field.normal.textColor = Field.focused.textColor = Green;
        Field.focused.background = Load("box_on") ?? Shape9(48, 6, new Color(0.02f, 0.08f, 0.05f), Green, 2f, 4f);

        Title = Label(46, Green, FontStyle.Bold);
        Name = Label(24, Text, FontStyle.Bold);
        Small = Label(16, new Color(0.55f, 0.8f, 0.62f), FontStyle.Normal);
        Heading = Label(20, Green, FontStyle.Bold);
        // It has no background, so it draws nothing and only sets a 26 by 30 thumb size.
        InvisibleThumb = new GUIStyle { fixedWidth = 26f, fixedHeight = 30f };
        // The 256x24 pill has half-extents 124 by 8 and corner radius 8, so its ends are full
        // semicircles with a 4 px margin left for the edge.
        Track = Load("slider_track") ?? Shape(256, 24, (x, y) => RoundBox(x, y, 124f, 8f, 8f),
            new Color(0.02f, 0.06f, 0.04f), GreenDim, 2f, 0f);
        Bar = Load("slider_fill") ?? Shape(256, 24, (x, y) => RoundBox(x, y, 124f, 8f, 8f), Green, Green, 0f, 3f);
        Thumb = Load("slider_thumb") ?? Shape(40, 44, (x, y) => RoundBox(x, y, 12f, 14f, 5f),
            new Color(0.45f, 1f, 0.62f), Green, 2f, 6f);
        ToggleOn = Load("toggle_on") ?? Shape(96, 52, (x, y) => RoundBox(x, y, 40f, 20f, 20f),
            new Color(0.1f, 0.55f, 0.27f), Green, 2f, 5f);
        ToggleOff = Load("toggle_off") ?? Shape(96, 52, (x, y) => RoundBox(x, y, 40f, 20f, 20f),
            new Color(0.04f, 0.1f, 0.07f), GreenDim, 2f, 0f);
        Knob = Load("toggle_knob") ?? Shape(40, 40, (x, y) => Mathf.Sqrt(x * x + y * y) - 14f,
            new Color(0.6f, 1f, 0.72f), Green, 0f, 3f);
        // Fixed 14 px ends keep the rounded caps from stretching when the bar is drawn at any
        // width. The 0 vertical border lets the height scale freely.
        TrackStyle = new GUIStyle { normal = { background = Track }, border = new RectOffset(14, 14, 0, 0) };
        BarStyle = new GUIStyle { normal = { background = Bar }, border = new RectOffset(14, 14, 0, 0) };

        // dark scrollbar to match (replaces the stock white one) - a pill groove sized like the slider tracks with a lethal-green thumb
        Skin = UnityEngine.Object.Instantiate(GUI.skin);
        // The 12 px top and bottom borders keep the pill's rounded ends fixed while the groove
        // stretches to the view's height.
        Skin.verticalScrollbar = new GUIStyle
        {
            normal = { background = Load("scroll_track") ?? Shape(24, 64, (x, y) => RoundBox(x, y, 7f, 30f, 7f),
                new Color(0.02f, 0.06f, 0.04f), GreenDim, 2f, 0f) },
            border = new RectOffset(0, 0, 12, 12), fixedWidth = 18f, margin = new RectOffset(8, 2, 0, 0),
        };
        Skin.verticalScrollbarThumb = new GUIStyle
        {
            normal = { background = Load("scroll_thumb") ?? Shape(24, 64, (x, y) => RoundBox(x, y, 7f, 30f, 7f), Green, Green, 0f, 2f) },
            border = new RectOffset(0, 0, 12, 12), fixedWidth = 18f,
        };
        // The arrow buttons, horizontal bar and scroll view background are set to GUIStyle.none,
        // so none of them draws a background.
        Skin.verticalScrollbarUpButton = Skin.verticalScrollbarDownButton = GUIStyle.none;
        Skin.horizontalScrollbar = GUIStyle.none;
        Skin.scrollView = GUIStyle.none;
        // labels, buttons and text fields drawn without a style use our font too
        Skin.label.font = Skin.button.font = Skin.textField.font = font;
    }

    // copy of a style with its text centered
    public static GUIStyle Center(GUIStyle s) => new GUIStyle(s) { alignment = TextAnchor.MiddleCenter };

    /// <summary>
    /// Builds a new 64x64 white disc of radius 30 with no line or glow on every call. It is not
    /// cached.
    /// </summary>
    public static Texture2D Circle() => Shape(64, 64, (x, y) => Mathf.Sqrt(x * x + y * y) - 30f, Color.white, Color.white, 0f, 0f);

    /// <summary>
    /// Shared text style: one line, left-aligned, in the mod font at the given size.
    /// </summary>
    private static GUIStyle Label(int size, Color color, FontStyle style) => new GUIStyle
    {
        font = font, fontSize = size, fontStyle = style, alignment = TextAnchor.MiddleLeft, wordWrap = false,
        normal = { textColor = color },
    };

    // green glyphs, drawn once per name and cached
    public static Texture2D Icon(string name)
    {
        // A name with no case below falls to the loot bag shape but is still cached under its own
        // name.
        if (icons.TryGetValue(name, out var t)) return t;
        Func<float, float, float> sdf;
        switch (name)
        {
            case "planet": // sphere with a ring
                // Rim is 6 minus the sphere distance, so max(ring, rim) deletes the ring within 6
                // px outside the sphere. This leaves a gap where the ring passes the planet's
                // edge.
                sdf = (x, y) =>
                {
                    var body = Circle(x, y, 0, 0, 30f);
                    var a = x * 0.94f + y * 0.34f; var b = (-x * 0.34f + y * 0.94f) * 3.2f; // tilted flat ellipse
                    var ring = Mathf.Abs(Mathf.Sqrt(a * a + b * b) - 50f) - 7f;
                    var rim = -(body - 6f); // thin dark edge over the sphere's silhouette
                    return Mathf.Min(body, Mathf.Max(ring, rim));
                };
                break;
            case "monster": // round head with eyes and teeth
                sdf = (x, y) =>
                {
                    var body = Mathf.Min(Circle(x, y, 0, 10f, 38f), RoundBox(x, y + 28f, 22f, 18f, 6f));
                    var eyes = Mathf.Min(Mathf.Min(Circle(x, y, -15f, 8f, 11f), Circle(x, y, 15f, 8f, 11f)),
                        Circle(x, y, 0f, -12f, 5f));
                    var teeth = Mathf.Min(Mathf.Min(RoundBox(x + 8f, y + 36f, 2f, 9f, 1f),
                        RoundBox(x, y + 36f, 2f, 9f, 1f)), RoundBox(x - 8f, y + 36f, 2f, 9f, 1f));
                    // Max with the negated holes subtracts the eyes and teeth from the head.
                    return Mathf.Max(body, -Mathf.Min(eyes, teeth));
                };
                break;
            case "interior": // building: door and four windows
                sdf = (x, y) =>
                {
                    var body = RoundBox(x, y, 38f, 46f, 4f);
                    for (int cx = 0; cx < 2; cx++)
                        for (int cy = 0; cy < 2; cy++)
                            body = Mathf.Max(body, -RoundBox(x - (cx == 0 ? -16 : 16), y - (cy == 0 ? 26 : 4), 8f, 7f, 1f));
                    // The door is centered at y = -32 with half-height 15, so it reaches below the
                    // body's edge at -46 and opens the bottom.
                    return Mathf.Max(body, -RoundBox(x, y + 32f, 9f, 15f, 2f));
                };
                break;
            case "stripe": // candy stripe
                // A distance to a segment minus 7 gives a capsule 14 px thick.
                sdf = (x, y) => Segment(x, y, -12f, -22f, 12f, 22f) - 7f;
                break;
            case "close":
                sdf = (x, y) => Mathf.Min(Segment(x, y, -26f, -26f, 26f, 26f) - 8f,
                    Segment(x, y, -26f, 26f, 26f, -26f) - 8f);
                break;
            case "chevron":
                sdf = (x, y) => Mathf.Min(Segment(x, y, -12f, 26f, 14f, 0f) - 6f,
                    Segment(x, y, 14f, 0f, -12f, -26f) - 6f);
                break;
            case "chevron_down": // pointing down
                sdf = (x, y) => Mathf.Min(Segment(x, y, -26f, 12f, 0f, -14f) - 6f,
                    Segment(x, y, 0f, -14f, 26f, 12f) - 6f);
                break;
            default: // loot bag (fallback)
                sdf = (x, y) => Mathf.Min(Mathf.Min(Circle(x, y, -22f, -2f, 22f), Circle(x, y, 8f, 10f, 30f)),
                    Mathf.Min(Circle(x, y, 32f, -4f, 18f), RoundBox(x - 4f, y + 12f, 44f, 14f, 14f)));
                break;
        }
        // The 128x128 canvas spans -64 to 64 around the center. The glyph is drawn with no outline
        // and a 7 px glow, unless skin/icon_<name>.png exists.
        var tex = Load("icon_" + name) ?? Shape(128, 128, sdf, Green, Green, 0f, 7f);
        icons[name] = tex;
        return tex;
    }

    // nine-patch style over a chamfered box texture
    private static GUIStyle Box9(string file, int size, float chamfer, Color fill, Color line, float lineW, float glow)
    {
        var tex = Load(file) ?? Shape9(size, chamfer, fill, line, lineW, glow);
        // For glow 10 this gives 12. The halo is drawn in this overflow band outside the rect, and
        // the nine-slice border adds the chamfer plus 4 px so the cut corners never stretch.
        var pad = Mathf.CeilToInt(glow * 1.2f); // the glow isn't part of the box: it is drawn as overflow
        var frame = pad + Mathf.CeilToInt(chamfer) + 4;
        return new GUIStyle
        {
            normal = { background = tex, textColor = Text },
            border = new RectOffset(frame, frame, frame, frame),
            overflow = new RectOffset(pad, pad, pad, pad),
            padding = new RectOffset(14, 14, 10, 10),
            font = font, fontSize = 20,
        };
    }

    private static Texture2D Shape9(int size, float chamfer, Color fill, Color line, float lineW, float glow)
    {
        // The box edge sits ceil(glow*1.2) in from the texture edge, the same pad Box9 uses. For
        // size 96 and glow 10, the half-extent is 48 - 12 = 36.
        var half = size / 2f - Mathf.Ceil(glow * 1.2f);
        return Shape(size, size, (x, y) => Chamfer(x, y, half, half, chamfer), fill, line, lineW, glow);
    }

    // w x h, anti-aliased edge, optional soft glow outside
    private static Texture2D Shape(int w, int h, Func<float, float, float> sdf, Color fill, Color line,
        float lineW, float glow)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        tex.hideFlags = HideFlags.HideAndDontSave;
        var pixels = new Color[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Pixel centers are offset so (0,0) is the texture center. The distance is
                // negative inside the shape.
                var d = sdf(x + 0.5f - w / 2f, y + 0.5f - h / 2f);
                // Coverage ramps linearly over one pixel: 1 at d ≤ -0.5 and 0 at d ≥ 0.5.
                var fillA = Mathf.Clamp01(0.5f - d);
                // The line color is used within lineW of the edge on the inside. With lineW 2: d =
                // -1 gives 1 (line), d = -2 gives 0.5 (half blend), and d = -3 gives 0 (fill).
                var lineA = lineW > 0f ? Mathf.Clamp01(lineW + 0.5f + d) : 0f;
                var inside = Color.Lerp(fill, line, lineA);
                // The halo is drawn only outside the shape and fades with distance. At d = glow
                // its alpha is 0.45·e^-2.5, about 0.037.
                var halo = glow > 0f && d > 0f
                    ? new Color(line.r, line.g, line.b, 0.45f * Mathf.Exp(-2.5f * d / glow))
                    : Color.clear;
                // glow first, then the shape over it (proper alpha compositing)
                var outA = fillA * inside.a + halo.a * (1f - fillA * inside.a);
                // Dividing by outA turns the premultiplied sum back into a straight color for the
                // alpha just computed.
                var outC = outA > 0f ? (inside * (fillA * inside.a) + halo * (halo.a * (1f - fillA * inside.a))) / outA : Color.clear;
                pixels[y * w + x] = new Color(outC.r, outC.g, outC.b, outA);
            }
        // The texture was created without mipmaps and with clamp wrapping, so sampling at the
        // edges never wraps to the opposite side. Apply uploads the pixels.
        tex.SetPixels(pixels);
        tex.Apply();
        return tex;
    }

    // an optional skin/<name>.png in the plugin folder replaces the drawn shape
    private static Texture2D Load(string name)
    {
        // Looks for skin/<name>.png under Plugin.Folder and returns null when the file is absent,
        // so callers use the drawn shape instead.
        var path = Path.Combine(Plugin.Folder, "skin", name + ".png");
        if (!File.Exists(path)) return null;
        // The 2x2 size is only a starting value. LoadImage resizes the texture to the PNG's own
        // dimensions.
        var tex = new Texture2D(2, 2) { hideFlags = HideFlags.HideAndDontSave };
        tex.LoadImage(File.ReadAllBytes(path));
        return tex;
    }

    /// <summary>
    /// Signed distance to a circle of radius r centered at (cx, cy).
    /// </summary>
    private static float Circle(float x, float y, float cx, float cy, float r) =>
        Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r;

    private static float RoundBox(float x, float y, float hw, float hh, float r)
    {
        var a = Mathf.Abs(x) - hw + r;
        var b = Mathf.Abs(y) - hh + r;
        // Signed distance to a box with half-extents hw by hh whose corners are rounded by r
        // without changing its outer size. With hh = r, as in the slider track, the ends become
        // semicircles.
        return new Vector2(Mathf.Max(a, 0f), Mathf.Max(b, 0f)).magnitude + Mathf.Min(Mathf.Max(a, b), 0f) - r;
    }

    // chamfered rectangle, cut symmetrically at the corners
    private static float Chamfer(float x, float y, float hw, float hh, float c)
    {
        var a = Mathf.Abs(x) - hw;
        var b = Mathf.Abs(y) - hh;
        // Takes the larger of the plain box distance and the distance to a 45-degree cut line.
        // This scaling by 1/√2 removes c px along each edge at every corner.
        return Mathf.Max(new Vector2(Mathf.Max(a, 0f), Mathf.Max(b, 0f)).magnitude + Mathf.Min(Mathf.Max(a, b), 0f),
            (a + b + c) * 0.7071f);
    }

    private static float Segment(float x, float y, float ax, float ay, float bx, float by)
    {
        var p = new Vector2(x - ax, y - ay);
        var s = new Vector2(bx - ax, by - ay);
        // Projects the point onto the segment and clamps it to the ends. The result is an unsigned
        // distance, and callers subtract a thickness from it.
        var t = Mathf.Clamp01(Vector2.Dot(p, s) / s.sqrMagnitude);
        return (p - s * t).magnitude;
    }
}
