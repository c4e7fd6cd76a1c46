// Stand-in for the engine (namespace UnityEngine), not the engine itself: objects with names,
// components, a frame loop that calls Awake/Update/LateUpdate/OnGUI by name, and an immediate-mode GUI
// that draws no pixels but writes each window as text. The host drives it through EngineLoop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public class Object
    {
        private string ownName;
        public virtual string name { get { return ownName; } set { ownName = value; } }
        public HideFlags hideFlags;

        /// <summary>
        /// A shallow copy: a cloned GameObject shares its component list with the original and no
        /// Awake runs, unlike Unity, which copies the object with its own components and names it
        /// with "(Clone)".
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object { return (T)original.MemberwiseClone(); }
        /// <summary>
        /// Immediate here: OnDestroy runs inside this call and the components leave the next
        /// frame's lists at once, and a destroyed object still differs from null, unlike Unity,
        /// which destroys at the end of the frame and makes destroyed objects compare equal to
        /// null.
        /// </summary>
        public static void Destroy(Object obj) { EngineLoop.Destroy(obj); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; }

        public GameObject(string name) { this.name = name; activeSelf = true; }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            components.Add(c);
            EngineLoop.all.Add(c);
            if (activeSelf) EngineLoop.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T) return (T)(object)c;
            return default(T);
        }

        /// <summary>
        /// Only activation sends a message, and only Awake; neither OnEnable nor OnDisable is ever
        /// called, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            bool was = activeSelf;
            activeSelf = value;
            if (value && !was) foreach (Component c in components.ToArray()) EngineLoop.Send(c, "Awake");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        internal bool awoken, destroyed;
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
    }

    public class MonoBehaviour : Component { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable runs on the new instance here, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    // The host's side: one call runs one frame; clicks, typing and keys wait for the next frame.
    public static class EngineLoop
    {
        internal static readonly List<Component> all = new List<Component>();
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> keysPending = new HashSet<KeyCode>();

        /// <summary>What the last Repaint pass drew, as text.</summary>
        public static string Screen { get; private set; } = "";

        public static void PressKey(KeyCode key) { keysPending.Add(key); }

        /// <summary>Clicks the Nth button (or label inside a text-less button) of the last screen with this text.</summary>
        public static bool Click(string text, int n = 1) { return Imgui.ArmClick(text, n); }

        /// <summary>Types into the text field of the last screen with this control name, which focuses it.</summary>
        public static bool Type(string field, string text) { return Imgui.ArmType(field, text); }

        /// <summary>
        /// Start is never sent to any component, unlike Unity, which calls it before a component's
        /// first Update.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            keysDown.Clear();
            keysDown.UnionWith(keysPending);
            keysPending.Clear();
            foreach (Component c in Live()) Send(c, "Update");
            foreach (Component c in Live()) Send(c, "LateUpdate");
            Screen = Imgui.Frame(Live().Where(c => Find(c.GetType(), "OnGUI") != null).ToList());
            keysDown.Clear();
        }

        private static List<Component> Live()
        {
            return all.Where(c => !c.destroyed && c.awoken && c.gameObject.activeSelf).ToList();
        }

        internal static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            IEnumerable<Component> list = go != null ? go.components.ToArray() : new[] { obj as Component };
            foreach (Component c in list)
            {
                if (c == null || c.destroyed) continue;
                c.destroyed = true;
                if (c.awoken) Send(c, "OnDestroy");
            }
        }

        internal static void Send(Component c, string message)
        {
            if (message == "Awake")
            {
                if (c.awoken) return;
                c.awoken = true;
            }
            MethodInfo m = Find(c.GetType(), message);
            if (m != null) m.Invoke(c, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        private static readonly Dictionary<(System.Type, string), MethodInfo> found = new Dictionary<(System.Type, string), MethodInfo>();

        // looked up once per type and message, then each frame from the cache
        private static MethodInfo Find(System.Type type, string message)
        {
            MethodInfo m;
            if (found.TryGetValue((type, message), out m)) return m;
            for (System.Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
            return found[(type, message)] = m;
        }
    }

    // ---- values

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f); } }
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        internal bool Holds(Rect o) { return o.x >= x && o.y >= y && o.x + o.width <= x + width && o.y + o.height <= y + height; }
    }

    public struct Matrix4x4
    {
        public float m00, m11, m22;
        public static Matrix4x4 Scale(Vector3 v) { return new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z }; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Sqrt(float v) { return (float)Math.Sqrt(v); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
    }

    public static class Time { public static float unscaledDeltaTime; }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 and assignable, unlike Unity, which reports the real window size
        /// through read-only properties.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum KeyCode { None, Escape }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) { return EngineLoop.keysDown.Contains(key); }
    }

    public enum CursorLockMode { None, Locked }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public enum HideFlags { None, HideAndDontSave }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
        // nothing draws pixels: nothing to keep
        public void SetPixels(Color[] colors) { }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) { return new Sprite { texture = texture, textureRect = rect, name = texture.name }; }
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size) { return new Font { name = fontNames[0] }; }
    }

    // ---- immediate-mode GUI

    public enum EventType { MouseDown, KeyDown, Repaint, Layout }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold }

    public class Event
    {
        /// <summary>
        /// Always set here, unlike Unity, where Event.current is null outside OnGUI.
        /// </summary>
        public static Event current = new Event { type = EventType.Repaint };
        public EventType type;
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

    public class GUIStyle
    {
        public static GUIStyle none { get { return new GUIStyle(); } }
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border, padding, margin;
        public TextAnchor alignment;
        public TextClipping clipping;
        public FontStyle fontStyle;
        public Font font;
        public int fontSize;
        public bool wordWrap, richText;
        public float fixedWidth, fixedHeight;

        // draws pixels only: nothing to write
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    public class GUISettings
    {
        public Color cursorColor, selectionColor;
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle window = new GUIStyle(), box = new GUIStyle(), button = new GUIStyle(), textField = new GUIStyle(), label = new GUIStyle(), scrollView = new GUIStyle();
        public GUIStyle verticalScrollbar, verticalScrollbarThumb, verticalScrollbarUpButton, verticalScrollbarDownButton;
        public GUIStyle horizontalScrollbar, horizontalScrollbarThumb, horizontalScrollbarLeftButton, horizontalScrollbarRightButton;
        public GUISettings settings = new GUISettings();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();
        public static Matrix4x4 matrix = Matrix4x4.Scale(new Vector3(1f, 1f, 1f));
        public static bool changed;
        public static bool enabled = true;

        /// <summary>
        /// Windows never move here: DragWindow does nothing and Window returns the rect it was
        /// given, while in Unity dragging changes the returned rect.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Imgui.BeginWindow(clientRect, text);
            func(id);
            Imgui.EndWindow();
            return clientRect;
        }

        public static void DragWindow(Rect position) { }
        public static void FocusControl(string name) { Imgui.focused = name ?? ""; }
        public static void SetNextControlName(string name) { Imgui.nextName = name; }
        public static string GetNameOfFocusedControl() { return Imgui.focused; }
        /// <summary>
        /// Reports a click during the MouseDown pass, unlike Unity, whose buttons report it when
        /// the mouse is released.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return Imgui.Button(content.text, position); }
        public static void Label(Rect position, string text, GUIStyle style) { Imgui.Label(text, position); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { Imgui.Emit("(icon:" + image.name + ")"); }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) { return new GUILayoutOption("width", w); }
        public static GUILayoutOption Height(float h) { return new GUILayoutOption("height", h); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption("expandWidth", expand ? 1f : 0f); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption("expandHeight", expand ? 1f : 0f); }

        /// <summary>
        /// Vertical groups, spaces and layout options do nothing here; only horizontal groups
        /// matter, joining their text into one line.
        /// </summary>
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { Imgui.hdepth++; }
        public static void EndHorizontal() { if (--Imgui.hdepth == 0) Imgui.FlushLine(); }
        /// <summary>
        /// Returns the position unchanged, so content never scrolls, unlike Unity, which returns
        /// the scrolled position.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Imgui.Emit(Imgui.Visible(text)); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return Imgui.Button(text, null); }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return Imgui.TextField(text, maxLength); }
    }

    public static class GUILayoutUtility
    {
        // the asked height, the window's width; each rect lies below the one before
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { return Imgui.NextRect(height); }

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayoutOption h = options.FirstOrDefault(o => o.kind == "height");
            return Imgui.NextRect(h != null ? h.value : 20f);
        }
    }

    // The GUI's state between passes: what was drawn, what the host asked to click or type.
    internal static class Imgui
    {
        internal static string focused = "", nextName;
        internal static int hdepth;
        private static readonly List<string> lines = new List<string>();
        private static readonly StringBuilder line = new StringBuilder();
        private static float cursorY, windowWidth;

        private class Target { public string Text; public bool Inside; public Rect Rect; }
        private static List<Target> targets = new List<Target>(), drawnTargets = new List<Target>();
        private static readonly List<Rect> plainButtons = new List<Rect>();
        private static HashSet<string> fields = new HashSet<string>(), drawnFields = new HashSet<string>();

        private static string clickText, typeField, typeText;
        private static int clickNth, clickSeen;
        private static Rect? clickRect;

        private static readonly Regex Tags = new Regex("</?(b|i|size|color)(=[^>]*)?>");

        internal static string Visible(string text) { return Tags.Replace(text ?? "", "").Replace("\n", " / "); }

        private static bool Matches(string visible, string query)
        {
            return visible == query || visible.Split(new[] { " / " }, StringSplitOptions.None).Contains(query);
        }

        internal static bool ArmClick(string text, int n)
        {
            int seen = 0, buttons = 0;
            foreach (Target t in drawnTargets)
            {
                if (!Matches(t.Text, text)) continue;
                if (!t.Inside) buttons++;
                if (++seen < n) continue;
                clickText = text;
                clickNth = buttons;
                clickRect = t.Inside ? t.Rect : (Rect?)null;
                return true;
            }
            return false;
        }

        internal static bool ArmType(string field, string text)
        {
            if (!drawnFields.Contains(field)) return false;
            typeField = field;
            typeText = text;
            focused = field; // a click into the field comes first
            return true;
        }

        internal static string Frame(List<Component> guis)
        {
            bool input = clickText != null || typeField != null;
            Pass(guis, EventType.Layout);
            if (input)
            {
                Pass(guis, clickText != null ? EventType.MouseDown : EventType.KeyDown);
                clickText = typeField = null;
                Pass(guis, EventType.Layout);
            }
            lines.Clear();
            targets = new List<Target>();
            fields = new HashSet<string>();
            Pass(guis, EventType.Repaint);
            drawnTargets = targets;
            drawnFields = fields;
            return string.Join("\n", lines);
        }

        private static void Pass(List<Component> guis, EventType type)
        {
            Event.current.type = type;
            clickSeen = 0;
            foreach (Component c in guis)
            {
                GUI.changed = false;
                GUI.enabled = true;
                EngineLoop.Send(c, "OnGUI");
            }
        }

        internal static void BeginWindow(Rect r, string title)
        {
            cursorY = 0f;
            windowWidth = r.width;
            hdepth = 0;
            plainButtons.Clear();
            Emit("=== window " + Math.Round(r.width * GUI.matrix.m00) + "x" + Math.Round(r.height * GUI.matrix.m11) + " " + title + " ===");
        }

        internal static void EndWindow() { hdepth = 0; FlushLine(); }

        internal static void Emit(string text)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            if (hdepth == 0) { lines.Add(text); return; }
            if (line.Length > 0) line.Append("  ");
            line.Append(text);
        }

        internal static void FlushLine()
        {
            if (line.Length > 0) lines.Add(line.ToString());
            line.Clear();
        }

        internal static Rect NextRect(float height)
        {
            Rect r = new Rect(0f, cursorY, windowWidth, height);
            cursorY += height;
            return r;
        }

        internal static void Label(string text, Rect rect)
        {
            string visible = Visible(text);
            Emit(visible);
            if (Event.current.type == EventType.Repaint && plainButtons.Any(b => b.Holds(rect)))
                targets.Add(new Target { Text = visible, Inside = true, Rect = rect });
        }

        // rect is null for a layout button; a button without text is hit through the label drawn inside it
        internal static bool Button(string text, Rect? rect)
        {
            string visible = Visible(text);
            bool hasText = visible.Length > 0;
            if (Event.current.type == EventType.Repaint)
            {
                if (!hasText) { if (rect.HasValue) plainButtons.Add(rect.Value); return false; }
                Emit("[" + visible + "]" + (GUI.enabled ? "" : "(disabled)"));
                targets.Add(new Target { Text = visible });
                return false;
            }
            if (Event.current.type != EventType.MouseDown || clickText == null) return false;
            bool hit = hasText
                ? !clickRect.HasValue && Matches(visible, clickText) && ++clickSeen == clickNth
                : clickRect.HasValue && rect.HasValue && rect.Value.Holds(clickRect.Value);
            if (!hit) return false;
            clickText = null;
            return GUI.enabled;
        }

        internal static string TextField(string text, int maxLength)
        {
            string name = nextName ?? "";
            nextName = null;
            if (Event.current.type == EventType.Repaint)
            {
                Emit("{" + name + ": " + text + "}");
                fields.Add(name);
            }
            else if (Event.current.type == EventType.KeyDown && typeField == name)
            {
                string typed = typeText.Length > maxLength ? typeText.Substring(0, maxLength) : typeText;
                typeField = null;
                if (typed != text) GUI.changed = true;
                return typed;
            }
            return text;
        }
    }
}
