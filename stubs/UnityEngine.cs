// Stand-in for the Unity engine (UnityEngine), not the engine itself: only the members that the
// plug-in, its patches, the host example and the other stand-ins call. It renders nothing. Engine
// runs frames on a virtual clock, IMGUI lays controls out in a plain flow and records what each
// Repaint would draw (Engine.Drawn), and textures keep real pixel arrays.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Only a few keys exist here, numbered from 0 up, while Unity numbers them otherwise (Space is
    /// 32, F1 is 282), so key names carry over but casts from numbers do not.
    /// </summary>
    public enum KeyCode { None, Space, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum HideFlags { None, HideAndDontSave }
    public enum FindObjectsSortMode { None }
    public enum TextureFormat { ARGB32, RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum TextClipping { Overflow, Clip }
    public enum EventType { MouseDown, KeyDown, Repaint, Layout, Used }
    public enum CursorLockMode { None, Locked }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static float Abs(float v) { return Math.Abs(v); }
        public static float Floor(float v) { return (float)Math.Floor(v); }
        public static int RoundToInt(float v) { return (int)Math.Round(v); }
        public static float Sin(float v) { return (float)Math.Sin(v); }
        public static float Cos(float v) { return (float)Math.Cos(v); }
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = -2f * t * t * t + 3f * t * t;
            return to * t + from * (1f - t);
        }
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
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public Vector3 normalized
        {
            get
            {
                float m = (float)Math.Sqrt(sqrMagnitude);
                return m > 1e-5f ? this * (1f / m) : new Vector3();
            }
        }
        public void Normalize() { this = normalized; }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }
        public static float Distance(Vector3 a, Vector3 b) { return (float)Math.Sqrt((a - b).sqrMagnitude); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public override string ToString() { return "(" + x.ToString("F2") + ", " + y.ToString("F2") + ", " + z.ToString("F2") + ")"; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity { get { return new Quaternion { w = 1f }; } }
        // Turns about the vertical axis only: the plug-in hands in flattened directions.
        public static Quaternion LookRotation(Vector3 forward)
        {
            double half = Math.Atan2(forward.x, forward.z) / 2.0;
            return new Quaternion { y = (float)Math.Sin(half), w = (float)Math.Cos(half) };
        }
        public override string ToString() { return "(" + x.ToString("F2") + ", " + y.ToString("F2") + ", " + z.ToString("F2") + ", " + w.ToString("F2") + ")"; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public bool Contains(Vector2 p) { return p.x >= x && p.x < xMax && p.y >= y && p.y < yMax; }
        public override string ToString() { return "(" + x + ", " + y + ", " + width + "x" + height + ")"; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;

        /// <summary>
        /// Only a GameObject is handled here, and it leaves the scene at once; Unity also destroys
        /// components and does so at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject go = obj as GameObject;
            if (go != null) GameObject.Scene.Remove(go);
        }

        // Scene objects only: prefabs (GameObjects made with inScene false) are not found.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.Scene)
                foreach (Component c in go.components)
                    if (c is T) found.Add((T)(Object)c);
            return found.ToArray();
        }

        // A copy of the object and its components, placed in the scene.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The copies get no Awake call here, whereas Unity runs Awake on the instantiated
            // object's components.
            GameObject copy = new GameObject(original.name);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (Component c in original.components)
            {
                Component clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            return copy;
        }
    }

    public sealed class Transform
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform = new Transform();

        public GameObject(string name) : this(name, true) { }

        // A prefab (inScene false) is neither found nor updated.
        public GameObject(string name, bool inScene)
        {
            this.name = name;
            if (inScene) Scene.Add(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        // Awake runs as soon as the component is added, as in the engine.
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            Engine.Send(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components)
                if (c is T) return c as T;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
    }

    public class MonoBehaviour : Component { }

    public static class Time
    {
        /// <summary>
        /// Advanced only by Engine.Frame here, in 0.05 s steps, so it equals frames × 0.05 rather
        /// than wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here so that Engine.Reset can fix 1920 × 1080; in Unity these are read-only and
        /// follow the window.
        /// </summary>
        public static int width { get; set; }
        public static int height { get; set; }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; }
    }

    public class Texture : Object
    {
        internal readonly Color[] pixels;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public int width { get; }
        public int height { get; }

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D _white;

        public Texture2D(int width, int height) : base(width, height) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null) { _white = new Texture2D(4, 4); _white.SetPixels(FilledWith(Color.white, 16)); }
                return _white;
            }
        }

        static Color[] FilledWith(Color c, int n)
        {
            Color[] px = new Color[n];
            for (int i = 0; i < n; i++) px[i] = c;
            return px;
        }

        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        public Color[] GetPixels() { return (Color[])pixels.Clone(); }
        public void SetPixels(Color[] colors) { Array.Copy(colors, pixels, pixels.Length); }
        /// <summary>
        /// Does nothing here because Blit and GetPixels read the same pixel array; in Unity,
        /// SetPixel changes reach the GPU copy only after Apply.
        /// </summary>
        public void Apply() { }

        // Copies a block of the active render texture into this texture at destX, destY.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null) throw new InvalidOperationException("ReadPixels needs an active render texture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = src.pixels[((int)source.y + y) * src.width + (int)source.x + x];
        }
    }

    public sealed class RenderTexture : Texture
    {
        RenderTexture(int width, int height) : base(width, height) { }
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // Always returns a new texture here, and ReleaseTemporary does nothing, whereas Unity
            // hands out and reuses temporaries from a pool.
            return new RenderTexture(width, height);
        }
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        // Copies the source into the render texture, scaled by nearest sampling.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unlike Unity, this leaves RenderTexture.active unchanged and ignores the source's
            // filterMode. Copying a 16 px wide source into 32 px reads source column x × 16 / 32,
            // so columns 0 and 1 both take column 0.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    // The engine's part: the frame loop on a virtual clock that the host drives, with the input
    // it queues for the next frame, and the record of what the last Repaint drew.
    public static class Engine
    {
        public const float FrameTime = 0.05f;
        static readonly List<Event> Queued = new List<Event>();
        static int _frames;
        static Vector2 _mouse;

        public sealed class DrawnControl
        {
            public string kind, text, tooltip;
            public Texture image;
            public bool enabled;
            public Rect rect;
            public override string ToString()
            {
                return kind + " \"" + (image != null ? "[icon]" : text) + "\"" + (string.IsNullOrEmpty(tooltip) ? "" : " tip \"" + tooltip + "\"")
                    + " at " + rect + (enabled ? "" : " disabled");
            }
        }

        public static readonly List<DrawnControl> Drawn = new List<DrawnControl>();

        public static void Reset()
        {
            GameObject.Scene.Clear();
            Queued.Clear();
            Drawn.Clear();
            Input.Down.Clear();
            _frames = 0;
            _mouse = new Vector2();
            Time.realtimeSinceStartup = 0f;
            Time.unscaledDeltaTime = 0f;
            Screen.width = 1920;
            Screen.height = 1080;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            GUIUtility.keyboardControl = 0;
        }

        // One frame: Update on every behaviour in the scene, then OnGUI for a Layout event, each
        // queued input event and a Repaint.
        public static void Frame()
        {
            _frames++;
            Time.realtimeSinceStartup = _frames * FrameTime;
            Time.unscaledDeltaTime = FrameTime;
            List<Component> live = new List<Component>();
            foreach (GameObject go in GameObject.Scene) live.AddRange(go.components);
            foreach (Component c in live) Send(c, "Update");
            List<Event> events = new List<Event> { new Event { type = EventType.Layout, mousePosition = _mouse } };
            events.AddRange(Queued);
            events.Add(new Event { type = EventType.Repaint, mousePosition = _mouse });
            Queued.Clear();
            foreach (Event e in events)
            {
                if (e.type == EventType.Repaint) Drawn.Clear();
                foreach (Component c in live)
                {
                    Event.current = e;
                    GUI.BeginPass();
                    Send(c, "OnGUI");
                }
            }
            Input.Down.Clear();
        }

        public static void Wait(float seconds)
        {
            for (int n = (int)Math.Round(seconds / FrameTime); n > 0; n--) Frame();
        }

        // One press: GetKeyDown for the next frame and a KeyDown event.
        public static void Press(KeyCode key)
        {
            Input.Down.Add(key);
            Queued.Add(new Event { type = EventType.KeyDown, keyCode = key, mousePosition = _mouse });
        }

        public static void Type(string text)
        {
            foreach (char ch in text) Queued.Add(new Event { type = EventType.KeyDown, character = ch, mousePosition = _mouse });
        }

        public static void Click(Vector2 at)
        {
            _mouse = at;
            Queued.Add(new Event { type = EventType.MouseDown, mousePosition = at });
        }

        // Calls an engine message such as Awake, Update or OnGUI where the behaviour has one.
        // An exception is printed and the frame goes on, as in the engine.
        internal static void Send(Component c, string message)
        {
            MethodInfo m = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Exception] " + message + ": " + e.InnerException); }
        }
    }

    public sealed class Event
    {
        public static Event current;
        public EventType type;
        public KeyCode keyCode;
        public char character;
        public int button;
        public Vector2 mousePosition;
        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;
        public string tooltip;
        public Texture image;
        public GUIContent(string text) : this(text, "") { }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip; text = ""; }
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
        internal GUIStyleState Copy() { return (GUIStyleState)MemberwiseClone(); }
    }

    public class GUIStyle
    {
        public static readonly GUIStyle none = new GUIStyle();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), onNormal = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset();
        public FontStyle fontStyle;
        public int fontSize;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            onNormal = other.onNormal.Copy();
            // The RectOffsets are shared with the source style here, so changing padding on the
            // copy changes both; Unity's copy has its own offsets.
            border = other.border;
            padding = other.padding;
            margin = other.margin;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
        }

        // A plain measure: each character is 0.55 of the font size wide, an image 32 px.
        public Vector2 CalcSize(GUIContent content)
        {
            float size = fontSize > 0 ? fontSize : 12f;
            float w = content.image != null ? 32f : (content.text ?? "").Length * size * 0.55f;
            return new Vector2(w + padding.left + padding.right, size * 1.5f + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle window = new GUIStyle(), label = new GUIStyle(), box = new GUIStyle(), button = new GUIStyle(),
            textField = new GUIStyle(), verticalScrollbar = new GUIStyle();
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; }
        public static Color backgroundColor { get; set; }
        public static bool enabled { get; set; }
        public static string tooltip { get; set; }
        static Vector2 _origin;
        static int _controlIds;

        internal static void BeginPass()
        {
            enabled = true;
            tooltip = "";
            _origin = new Vector2();
            _controlIds = 0;
            GUILayoutUtility.Begin(0f, 0f, Screen.width);
        }

        // Records the control on Repaint, takes its tooltip while hovered, and returns true
        // for a left MouseDown inside it while enabled (using the event).
        internal static bool Control(string kind, Rect r, GUIContent content, bool clickable)
        {
            Event e = Event.current;
            bool inside = r.Contains(e.mousePosition);
            if (inside && !string.IsNullOrEmpty(content.tooltip)) tooltip = content.tooltip;
            if (e.type == EventType.Repaint)
                Engine.Drawn.Add(new Engine.DrawnControl
                {
                    kind = kind, text = content.text, tooltip = content.tooltip, image = content.image, enabled = enabled,
                    rect = new Rect(r.x + _origin.x, r.y + _origin.y, r.width, r.height),
                });
            // A button fires on the MouseDown alone here, whereas Unity's IMGUI button returns
            // true only when the mouse is released over it after a press there.
            if (!clickable || !enabled || !inside || e.type != EventType.MouseDown || e.button != 0) return false;
            e.Use();
            return true;
        }

        // A click inside takes the keyboard; a typed character goes to the field that has it.
        internal static string TextField(Rect r, string text)
        {
            int id = ++_controlIds;
            Event e = Event.current;
            if (Control("field", r, new GUIContent(text), true)) GUIUtility.keyboardControl = id;
            else if (e.type == EventType.KeyDown && e.character != '\0' && GUIUtility.keyboardControl == id)
            {
                text = e.character == '\b' ? text.Substring(0, Math.Max(0, text.Length - 1)) : text + e.character;
                e.Use();
            }
            return text;
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style) { return Control("button", position, content, true); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Control("button", position, new GUIContent(text), true); }
        public static void Label(Rect position, string text, GUIStyle style) { Control("label", position, new GUIContent(text), false); }
        /// <summary>
        /// Draws and records nothing here, so such a texture never appears in Engine.Drawn, whereas
        /// Unity draws it.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// Does nothing here, so windows never move; in Unity it lets the window be dragged by that
        /// area.
        /// </summary>
        public static void DragWindow(Rect position) { }

        // The window's content is laid out and hit in the window's own coordinates.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            // The window function runs at once and the rect comes back as given, and the window's
            // own title and background are not recorded. Unity runs window functions after the
            // surrounding OnGUI has finished and returns the rect moved by any drag.
            Event e = Event.current;
            Vector2 mouse = e.mousePosition;
            _origin = new Vector2(clientRect.x, clientRect.y);
            e.mousePosition = new Vector2(mouse.x - clientRect.x, mouse.y - clientRect.y);
            GUILayoutUtility.Begin(style.padding.left, style.padding.top, clientRect.width - style.padding.left - style.padding.right);
            try { func(id); }
            finally
            {
                _origin = new Vector2();
                e.mousePosition = mouse;
            }
            return clientRect;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly char kind; // 'w' width, 'h' height, 'e' expand width
        internal readonly float value;
        internal GUILayoutOption(char kind, float value) { this.kind = kind; this.value = value; }
    }

    // The flow layout: a vertical group stacks its children and gives them its whole width; a
    // horizontal one puts them side by side at their own width. Rects are known at once, so
    // every pass of a frame lays out alike.
    public static class GUILayoutUtility
    {
        sealed class Group
        {
            public bool horizontal;
            public float x, y, width, cx, cy, maxX, maxY;
        }

        static readonly Stack<Group> Groups = new Stack<Group>();
        static Rect _last;

        internal static void Begin(float x, float y, float width)
        {
            Groups.Clear();
            Groups.Push(new Group { x = x, y = y, width = width, cx = x, cy = y, maxX = x, maxY = y });
        }

        internal static void BeginGroup(bool horizontal)
        {
            Group p = Groups.Peek();
            float x = p.horizontal ? p.cx : p.x, y = p.horizontal ? p.y : p.cy;
            Groups.Push(new Group { horizontal = horizontal, x = x, y = y, width = p.x + p.width - x, cx = x, cy = y, maxX = x, maxY = y });
        }

        internal static void EndGroup()
        {
            Group g = Groups.Pop();
            Advance(new Rect(g.x, g.y, g.horizontal ? g.maxX - g.x : g.width, g.maxY - g.y));
        }

        internal static void Space(float pixels)
        {
            Group g = Groups.Peek();
            if (g.horizontal) g.cx += pixels; else g.cy += pixels;
        }

        static void Advance(Rect r)
        {
            Group g = Groups.Peek();
            if (g.horizontal) g.cx = r.xMax; else g.cy = r.yMax;
            g.maxX = Mathf.Max(g.maxX, r.xMax);
            g.maxY = Mathf.Max(g.maxY, r.yMax);
            _last = r;
        }

        internal static Rect Place(float width, float height, bool fill, GUILayoutOption[] options)
        {
            foreach (GUILayoutOption o in options)
            {
                if (o.kind == 'w') { width = o.value; fill = false; }
                else if (o.kind == 'h') height = o.value;
                else fill = o.value > 0f;
            }
            Group g = Groups.Peek();
            Rect r = g.horizontal ? new Rect(g.cx, g.y, width, height) : new Rect(g.x, g.cy, fill ? g.width : width, height);
            Advance(r);
            return r;
        }

        internal static Rect Place(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            Vector2 size = style.CalcSize(content);
            return Place(size.x, size.y, true, options);
        }

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { return Place(width, height, false, options); }
        public static Rect GetLastRect() { return _last; }
    }

    // Flexible space and scroll views take no room of their own.
    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption('w', width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption('h', height); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption('e', expand ? 1f : 0f); }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIContent c = new GUIContent(text);
            GUI.Control("label", GUILayoutUtility.Place(c, style, options), c, false);
        }

        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIContent c = new GUIContent(text);
            GUI.Control("box", GUILayoutUtility.Place(c, style, options), c, false);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return Button(new GUIContent(text), style, options); }
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Control("button", GUILayoutUtility.Place(content, style, options), content, true);
        }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.TextField(GUILayoutUtility.Place(new GUIContent(text), style, options), text);
        }

        public static void Space(float pixels) { GUILayoutUtility.Space(pixels); }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { GUILayoutUtility.BeginGroup(true); }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { GUILayoutUtility.BeginGroup(true); }
        public static void EndHorizontal() { GUILayoutUtility.EndGroup(); }
        public static void BeginVertical(params GUILayoutOption[] options) { GUILayoutUtility.BeginGroup(false); }
        public static void EndVertical() { GUILayoutUtility.EndGroup(); }
        /// <summary>
        /// The scroll position comes back unchanged, so no view scrolls here, unlike Unity.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GUILayoutUtility.BeginGroup(false);
            return scrollPosition;
        }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            return BeginScrollView(scrollPosition, options);
        }
        public static void EndScrollView() { GUILayoutUtility.EndGroup(); }
    }
}
