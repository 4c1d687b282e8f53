// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI): only the members the plug-in calls.
// Nothing is rendered. Time and Input are set by the runner, GUI records each frame's labels and
// buttons with their screen rects, and GameObject keeps a list of live objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, P = 112, LeftAlt = 308 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum FilterMode { Point, Bilinear }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>Set by the runner before each frame.</summary>
    public static class Time
    {
        public static float deltaTime;
        public static float realtimeSinceStartup;
    }

    /// <summary>Keys held and keys pressed this frame, both set by the runner.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) { return Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return Pressed.Contains(key); }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here, while Unity reports the size of the current window.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public static class Random
    {
        private static readonly System.Random Rand = new System.Random();
        /// <summary>As Unity's: the max is excluded.</summary>
        public static int Range(int min, int max) { return max <= min ? min : Rand.Next(min, max); }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Abs(float v) { return Math.Abs(v); }
        public static float Sqrt(float v) { return (float)Math.Sqrt(v); }
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static int RoundToInt(float v) { return (int)Math.Round(v, MidpointRounding.ToEven); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
    }

    /// <summary>Holds values only.</summary>
    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity { get { return new Quaternion { w = 1f }; } }
        /// <summary>
        /// Stores the three angles as they are, with w left at 0, instead of converting them to a
        /// rotation as Unity does.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) { return new Quaternion { x = x, y = y, z = z }; }
    }

    /// <summary>Holds values only: nothing is drawn, so no transform is ever applied.</summary>
    public struct Matrix4x4
    {
        public Vector3 position;
        public static Matrix4x4 identity { get { return new Matrix4x4(); } }
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) { return new Matrix4x4 { position = pos }; }
        /// <summary>
        /// Returns the left operand and ignores the right one, unlike Unity's matrix product, so
        /// GUI.matrix products never combine.
        /// </summary>
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) { return a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center { get { return new Vector2(x + width * 0.5f, y + height * 0.5f); } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color clear { get { return new Color(0f, 0f, 0f, 0f); } }
        public static Color operator *(Color p, Color q) { return new Color(p.r * q.r, p.g * q.g, p.b * q.b, p.a * q.a); }
        public static Color Lerp(Color p, Color q, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(p.r + (q.r - p.r) * t, p.g + (q.g - p.g) * t, p.b + (q.b - p.b) * t, p.a + (q.a - p.a) * t);
        }
    }

    public class Object
    {
        /// <summary>
        /// Removes a GameObject at once and ignores any other object, whereas Unity defers
        /// destruction to the end of the frame and also destroys components passed to it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go != null) GameObject.Live.Remove(go);
        }
    }

    public class GameObject : Object
    {
        /// <summary>Every GameObject made and not yet destroyed.</summary>
        public static readonly List<GameObject> Live = new List<GameObject>();
        public readonly string name;
        public GameObject(string name) { this.name = name; Live.Add(this); }
        public T AddComponent<T>() where T : Component, new()
        {
            // The component is only given its gameObject: it is not stored on the object, and no
            // Awake, Update or OnGUI is ever called on it, unlike Unity.
            T c = new T();
            c.gameObject = this;
            return c;
        }
    }

    public class Component : Object { public GameObject gameObject; }
    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public bool overrideSorting;
        public int sortingOrder;
    }

    public class Texture : Object { }

    /// <summary>Holds its pixels only.</summary>
    public class Texture2D : Texture
    {
        public FilterMode filterMode;
        private Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        public void SetPixels(Color[] colors) { _pixels = colors; }
        public void Apply() { }
        public static Texture2D whiteTexture { get { return new Texture2D(4, 4, TextureFormat.RGBA32, false); } }
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) { return new Font(); }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    /// <summary>Holds values only.</summary>
    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public RectOffset border;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState(),
            onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public GUIStyle() { }
        /// <summary>
        /// Copies only five fields and leaves normal, hover and the other state objects fresh,
        /// whereas Unity's copy constructor copies every setting of the source style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle; border = other.border;
        }
        public static GUIStyle none { get { return new GUIStyle(); } }
    }

    public class GUISkin { public GUIStyle button = new GUIStyle(); }

    /// <summary>One label or button drawn this frame, with its rect on the screen.</summary>
    public sealed class GUIItem
    {
        public bool IsButton;
        public string Text;
        public Rect Rect;
        public bool Enabled;
    }

    /// <summary>
    /// Records what each frame draws. The runner calls BeginFrame with the frame's click (if any);
    /// GUI.Button returns true for the first enabled button drawn under it.
    /// </summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Matrix4x4 matrix;
        public static Color color, backgroundColor, contentColor;
        public static bool enabled = true;
        public static GUISkin skin = new GUISkin();

        public static readonly List<GUIItem> Drawn = new List<GUIItem>();
        private static Vector2? _click;
        private static float _offsetX, _offsetY;

        public static void BeginFrame(Vector2? click)
        {
            Drawn.Clear();
            _click = click;
            _offsetX = _offsetY = 0f;
        }

        /// <summary>
        /// Calls the window function at once and returns the rect unchanged; DragWindow does
        /// nothing, so unlike Unity's, a window here never moves.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            float ox = _offsetX, oy = _offsetY;
            _offsetX = ox + clientRect.x; _offsetY = oy + clientRect.y;
            try { func(id); }
            finally { _offsetX = ox; _offsetY = oy; }
            return clientRect;
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Drawn.Add(new GUIItem { Text = text, Rect = OnScreen(position), Enabled = enabled });
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Rect r = OnScreen(position);
            Drawn.Add(new GUIItem { IsButton = true, Text = text, Rect = r, Enabled = enabled });
            if (!enabled || !_click.HasValue) return false;
            Vector2 c = _click.Value;
            if (c.x < r.x || c.y < r.y || c.x >= r.x + r.width || c.y >= r.y + r.height) return false;
            _click = null;
            return true;
        }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DragWindow(Rect position) { }

        private static Rect OnScreen(Rect r) { return new Rect(r.x + _offsetX, r.y + _offsetY, r.width, r.height); }
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : Behaviour { }

    public class Image : Behaviour
    {
        public Color color;
        public bool raycastTarget;
    }
}
