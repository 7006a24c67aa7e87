// Stand-in for the Unity engine (UnityEngine, UnityEngine.EventSystems), not the engine itself:
// the members that src/ calls, written from its callers, plus EngineLoop, the engine's own frame
// loop that the host's part drives. IMGUI draws no pixels: each control records what it draws in
// EngineLoop.Drawn, the stand-in's screen. PNG reading and writing go through SkiaSharp.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using SkiaSharp;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new(1f, 1f, 1f);
        public static Color black => new(0f, 0f, 0f);
        public static Color clear => new(0f, 0f, 0f, 0f);
        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;

        public static Color operator *(Color x, Color y) => new(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public static Color operator *(Color x, float f) => new(x.r * f, x.g * f, x.b * f, x.a * f);
        public static Color operator /(Color x, float f) => new(x.r / f, x.g / f, x.b / f, x.a / f);
        public static Color operator +(Color x, Color y) => new(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a);
        public static implicit operator Vector4(Color c) => new(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new(v.x, v.y, v.z, v.w);

        public static Color Lerp(Color x, Color y, float t) => x * (1f - Mathf.Clamp01(t)) + y * Mathf.Clamp01(t);

        public static Color HSVToRGB(float h, float s, float v)
        {
            float Channel(float n)
            {
                float k = (n + h * 6f) % 6f;
                return v - v * s * Mathf.Max(0f, Mathf.Min(Mathf.Min(k, 4f - k), 1f));
            }
            return new Color(Channel(5f), Channel(3f), Channel(1f));
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new(0f, 0f);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new(a.x * f, a.y * f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 one => new(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
        public static Vector3 operator /(Vector3 a, float f) => new(a.x / f, a.y / f, a.z / f);
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Vector4 zero => new(0f, 0f, 0f, 0f);
        public static Vector4 operator +(Vector4 a, Vector4 b) => new(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static Vector4 operator *(Vector4 a, float f) => new(a.x * f, a.y * f, a.z * f, a.w * f);
        public static Vector4 operator /(Vector4 a, float f) => new(a.x / f, a.y / f, a.z / f, a.w / f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public struct Matrix4x4
    {
        public float m00, m11, m22, m33;

        public static Matrix4x4 Scale(Vector3 v) => new() { m00 = v.x, m11 = v.y, m22 = v.z, m33 = 1f };
    }

    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Ceil(float f) => (float)Math.Ceiling(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;

        public static float MoveTowards(float current, float target, float maxDelta)
            => Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
    }

    public static class ColorUtility
    {
        private static int Byte(float f) => Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);

        public static string ToHtmlStringRGB(Color c) => $"{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}";

        // "#RRGGBB" or "#RRGGBBAA"
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (htmlString == null || htmlString.Length is not (7 or 9) || htmlString[0] != '#'
                || !uint.TryParse(htmlString.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v))
                return false;
            if (htmlString.Length == 7) v = v << 8 | 0xFF;
            color = new Color((v >> 24) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    public enum HideFlags { HideAndDontSave = 61 }

    public class Object
    {
        // every object made, until destroyed
        internal static readonly List<Object> all = new();
        private bool destroyed;

        public Object() => all.Add(this);

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Destruction takes effect at once in this stub, unlike Unity, which delays the actual
        /// destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null) return;
            obj.destroyed = true;
            all.Remove(obj);
            if (obj is GameObject go) go.components.ForEach(Destroy);
        }

        /// <summary>
        /// Empty in this stub, unlike Unity, where it keeps the object alive across scene loads;
        /// the stub has no scene loading.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.Copy();
            all.Add(copy);
            return copy;
        }

        private protected virtual Object Copy() => (Object)MemberwiseClone();

        // as in the engine, a destroyed object compares equal to null
        public static bool operator ==(Object x, Object y) => ReferenceEquals(x, y) || (!Alive(x) && !Alive(y));
        public static bool operator !=(Object x, Object y) => !(x == y);
        private static bool Alive(Object o) => o is not null && !o.destroyed;
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class ScriptableObject : Object { }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // runs the routine up to its first yield, then one step a frame (EngineLoop)
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) EngineLoop.routines.Add(routine);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();

        public GameObject(string name) => this.name = name;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            EngineLoop.Call(component, "Awake");
            return component;
        }

        /// <summary>
        /// Returns only this object's own components and ignores includeInactive, unlike Unity,
        /// which also searches child objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>().ToArray();
    }

    public class Renderer : Component
    {
        public Bounds bounds { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new();

        public bool HasProperty(string name) => properties.ContainsKey(name);
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) && v is Color c ? c : Color.black;
        public void SetColor(string name, Color value) => properties[name] = value;
        public Texture GetTexture(string name) => properties.TryGetValue(name, out object v) ? v as Texture : null;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.all.OfType<T>().ToArray();
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { sRGB = 2 }

    public class Texture : Object
    {
        // row 0 at the bottom, as in the engine
        internal Color[] pixels;

        internal Texture(int width, int height) => Resize(width, height);

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }
        /// <summary>
        /// The format and mipChain are ignored; every texture here stores float Color pixels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public void SetPixels(Color[] colors) => colors.CopyTo(pixels, 0);
        public Color[] GetPixels() => (Color[])pixels.Clone();
        /// <summary>
        /// Empty in this stub, unlike Unity, where Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, from.pixels[((int)source.y + y) * from.width + (int)source.x + x]);
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) : base(width, height) { }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// The depth buffer, format and readWrite are ignored, and each call makes a new texture,
        /// whereas Unity may hand back a pooled one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite) => new(width, height);

        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        // each target pixel is the mean of the source pixels it covers (at least the nearest one)
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                {
                    int x0 = x * source.width / dest.width, x1 = Math.Max(x0 + 1, (x + 1) * source.width / dest.width);
                    int y0 = y * source.height / dest.height, y1 = Math.Max(y0 + 1, (y + 1) * source.height / dest.height);
                    Vector4 sum = Vector4.zero;
                    for (int sy = y0; sy < y1; sy++)
                        for (int sx = x0; sx < x1; sx++)
                            sum += (Vector4)source.pixels[sy * source.width + sx];
                    dest.pixels[y * dest.width + x] = sum / ((x1 - x0) * (y1 - y0));
                }
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            using SKBitmap bitmap = data == null || data.Length == 0 ? null : SKBitmap.Decode(data);
            if (bitmap == null) return false;
            tex.Resize(bitmap.Width, bitmap.Height);
            for (int y = 0; y < bitmap.Height; y++)
                for (int x = 0; x < bitmap.Width; x++)
                {
                    SKColor p = bitmap.GetPixel(x, bitmap.Height - 1 - y);
                    tex.SetPixel(x, y, new Color(p.Red / 255f, p.Green / 255f, p.Blue / 255f, p.Alpha / 255f));
                }
            return true;
        }
    }

    public class Font : Object
    {
        /// <summary>
        /// The font names and size are ignored; the font carries nothing.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new();
    }

    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }
    public enum FontStyle { Normal, Bold }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new(), hover = new(), active = new(), onNormal = new(), focused = new();
        public RectOffset border, overflow, padding, margin;
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public float fixedWidth, fixedHeight;

        public GUIStyle() { }

        // a copy: its states are new objects, so changing them leaves the original
        public GUIStyle(GUIStyle other)
        {
            foreach (FieldInfo f in typeof(GUIStyle).GetFields(BindingFlags.Public | BindingFlags.Instance))
                f.SetValue(this, f.GetValue(other) is GUIStyleState s
                    ? new GUIStyleState { background = s.background, textColor = s.textColor } : f.GetValue(other));
        }

        public static GUIStyle none { get; } = new();

        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
            => EngineLoop.Draw("Style", position, null);
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label = new(), button = new(), textField = new(), scrollView = new(), horizontalScrollbar = new(),
            verticalScrollbar = new(), verticalScrollbarThumb = new(), verticalScrollbarUpButton = new(),
            verticalScrollbarDownButton = new();

        private protected override Object Copy()
        {
            var copy = (GUISkin)base.Copy();
            foreach (FieldInfo f in typeof(GUISkin).GetFields())
                f.SetValue(copy, new GUIStyle((GUIStyle)f.GetValue(this)));
            return copy;
        }
    }

    public class GUIContent
    {
        public static GUIContent none { get; } = new();
    }

    public enum EventType { MouseDown = 0, MouseDrag = 3, KeyDown = 4, Repaint = 7, Used = 12 }

    public class Event
    {
        public static Event current { get; internal set; } = new() { type = EventType.Repaint };

        public EventType type;
        public Vector2 mousePosition;
        public char character;

        public void Use() => type = EventType.Used;
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; }
        public static GUISkin skin { get; set; } = new();

        /// <summary>
        /// Box, Label and the texture calls only record their rectangle during Repaint, unlike
        /// Unity, where they draw pixels.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) => EngineLoop.Draw("Box", position, null);
        public static void Label(Rect position, string text, GUIStyle style) => EngineLoop.Draw("Label", position, text);
        public static void DrawTexture(Rect position, Texture image) => EngineLoop.Draw("Texture", position, null);

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
            => EngineLoop.Draw("Texture", position, null);

        public static bool Button(Rect position, string text, GUIStyle style) => Pressed("Button", position, text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Pressed("Button", position, null);

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue,
            GUIStyle slider, GUIStyle thumb)
        {
            EngineLoop.Draw("Slider", position, null);
            Event e = Event.current;
            if (e.type is not (EventType.MouseDown or EventType.MouseDrag) || !position.Contains(e.mousePosition)) return value;
            e.Use();
            return leftValue + (rightValue - leftValue) * (e.mousePosition.x - position.x) / position.width;
        }

        // a mouse-down inside the control presses it and is used
        internal static bool Pressed(string kind, Rect position, string text)
        {
            EngineLoop.Draw(kind, position, text);
            Event e = Event.current;
            if (e.type != EventType.MouseDown || !position.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;

        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    // one-pass layout: a group places its children one under the other, or side by side, and is
    // as large as they are
    public static class GUILayout
    {
        private sealed class Group
        {
            public float x, y, w, h;
            public bool horizontal;
            public GUILayoutOption[] options;
        }

        private static readonly Stack<Group> groups = new();

        internal static void Reset() => groups.Clear();

        private static Vector2 Next => groups.Count == 0 ? Vector2.zero
            : groups.Peek().horizontal ? new Vector2(groups.Peek().x + groups.Peek().w, groups.Peek().y)
            : new Vector2(groups.Peek().x, groups.Peek().y + groups.Peek().h);

        private static void Begin(bool horizontal, Vector2 at, GUILayoutOption[] options)
            => groups.Push(new Group { x = at.x, y = at.y, horizontal = horizontal, options = options });

        private static void End(bool placed)
        {
            Group g = groups.Pop();
            if (placed) Place(g.w, g.h, g.options);
        }

        internal static Rect Place(float w, float h, GUILayoutOption[] options)
        {
            foreach (GUILayoutOption o in options)
            {
                if (o.kind == "Width") w = o.value;
                else if (o.kind == "Height") h = o.value;
                else h = Math.Max(h, o.value);
            }
            Rect r = new Rect(Next.x, Next.y, w, h);
            if (groups.Count == 0) return r;
            Group g = groups.Peek();
            if (g.horizontal) { g.w += w; g.h = Math.Max(g.h, h); }
            else { g.h += h; g.w = Math.Max(g.w, w); }
            return r;
        }

        private static float Size(GUIStyle style) => style.fontSize > 0 ? style.fontSize : 14;
        private static Rect PlaceText(string text, GUIStyle style, float pad, GUILayoutOption[] options)
            => Place(text.Length * Size(style) * 0.6f + pad, Size(style) * 1.5f, options);

        public static GUILayoutOption Width(float width) => new("Width", width);
        public static GUILayoutOption Height(float height) => new("Height", height);
        public static GUILayoutOption MinHeight(float minHeight) => new("MinHeight", minHeight);

        public static void BeginArea(Rect screenRect) => Begin(false, new Vector2(screenRect.x, screenRect.y), new GUILayoutOption[0]);
        public static void EndArea() => End(false);

        // the content is offset by the scroll position
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            // There is no clipping and no scrollbar here, unlike Unity: content beyond the view is
            // still placed and recorded.
            Begin(false, Next - scrollPosition, new GUILayoutOption[0]);
            return scrollPosition;
        }

        public static void EndScrollView() => End(false);
        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(true, Next, options);
        /// <summary>
        /// The style is ignored, unlike Unity, where its padding, margin and background apply.
        /// </summary>
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => Begin(true, Next, options);
        public static void EndHorizontal() => End(true);
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(false, Next, options);
        public static void EndVertical() => End(true);

        public static void Space(float pixels)
        {
            bool side = groups.Count > 0 && groups.Peek().horizontal;
            Place(side ? pixels : 0f, side ? 0f : pixels, new GUILayoutOption[0]);
        }

        /// <summary>
        /// Empty in this stub, unlike Unity, where FlexibleSpace takes the room left over in its
        /// group.
        /// </summary>
        public static void FlexibleSpace() { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Label(PlaceText(text, style, 0f, options), text, style);

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
            => GUI.Pressed("Toggle", PlaceText(text, style, 28f, options), text) ? !value : value;

        // the field last clicked takes the keys typed: a character is appended, '\b' removes one
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect r = PlaceText(text, style, 12f, options);
            int id = EngineLoop.fields++;
            EngineLoop.Draw("TextField", r, text);
            Event e = Event.current;
            if (e.type == EventType.MouseDown && r.Contains(e.mousePosition)) { EngineLoop.keyboardField = id; e.Use(); }
            else if (e.type == EventType.KeyDown && EngineLoop.keyboardField == id)
            {
                text = e.character != '\b' ? text + e.character : text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
                e.Use();
            }
            return text;
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
            => GUILayout.Place(width, height, options);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, unlike Unity, which reports the actual screen or
        /// window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Time
    {
        /// <summary>
        /// Always one Step of 1/30 s here, unlike Unity, which measures the real time between
        /// frames.
        /// </summary>
        public static float unscaledDeltaTime => EngineLoop.Step;
    }

    public enum CursorLockMode { None }

    public static class Cursor
    {
        /// <summary>
        /// Setting these here affects no cursor, unlike Unity.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; }
    }

    public static class Application
    {
        // set by Quit: the host's part stops
        public static bool Quitting { get; private set; }

        /// <summary>
        /// This only sets the flag, unlike Unity, which closes the player; the process runs on
        /// until the host returns.
        /// </summary>
        public static void Quit() => Quitting = true;
    }

    public static class ScreenCapture
    {
        // blank: no renderer draws the screen
        public static void CaptureScreenshot(string filename)
        {
            using var bitmap = new SKBitmap(Screen.width, Screen.height);
            bitmap.Erase(SKColors.Black);
            using SKData png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            File.WriteAllBytes(filename, png.ToArray());
        }
    }

    public class WaitForSecondsRealtime
    {
        private readonly float until;

        public WaitForSecondsRealtime(float time) => until = EngineLoop.Clock + time;

        internal bool KeepWaiting => EngineLoop.Clock < until;
    }

    /// <summary>
    /// The engine's own frame loop, driven by the host's part (src/ never calls it). One Frame:
    /// the clock moves one Step, Start runs once per component, then Update, then coroutines
    /// step, then OnGUI with the host's input event, if any, and with Repaint.
    /// </summary>
    public static class EngineLoop
    {
        public const float Step = 1f / 30f;
        // what the controls drew in the last Repaint: the stand-in's screen
        public static readonly List<(string kind, Rect rect, string text)> Drawn = new();
        internal static float Clock { get; private set; }
        internal static readonly List<IEnumerator> routines = new();
        internal static int fields, keyboardField = -1;
        private static readonly HashSet<MonoBehaviour> started = new();

        public static void Frame(Event input = null)
        {
            Clock += Step;
            var live = Object.all.OfType<MonoBehaviour>().Where(b => b.enabled).ToList();
            foreach (MonoBehaviour b in live)
                if (started.Add(b)) Call(b, "Start");
            foreach (MonoBehaviour b in live) Call(b, "Update");
            // null waits a frame, WaitForSecondsRealtime waits on the clock
            foreach (IEnumerator r in routines.ToList())
                if (!(r.Current is WaitForSecondsRealtime w && w.KeepWaiting) && !r.MoveNext()) routines.Remove(r);
            if (input != null) OnGUI(live, input);
            Drawn.Clear();
            OnGUI(live, new Event { type = EventType.Repaint, mousePosition = input?.mousePosition ?? Vector2.zero });
        }

        private static void OnGUI(List<MonoBehaviour> live, Event e)
        {
            Event.current = e;
            foreach (MonoBehaviour b in live)
            {
                GUILayout.Reset();
                fields = 0;
                Call(b, "OnGUI");
            }
        }

        // private methods are called by name, as the engine does
        internal static void Call(object target, string method)
            => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(target, null);

        internal static void Draw(string kind, Rect rect, string text)
        {
            if (Event.current.type == EventType.Repaint) Drawn.Add((kind, rect, text));
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>
        /// Nothing sets this but an explicit assignment, unlike Unity, which makes an enabled
        /// EventSystem current.
        /// </summary>
        public static EventSystem current { get; set; }
    }
}
