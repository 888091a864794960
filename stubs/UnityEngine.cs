// Plain stand-in for the Unity engine (not rebuilt here): the members that the plugin, the other
// stand-ins and the host call, each doing its work in memory. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        /// <summary>
        /// A zero vector gives NaN components here, whereas Unity returns the zero vector when the
        /// magnitude is below 1e-5.
        /// </summary>
        public Vector3 normalized => this * (1f / magnitude);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color red => new Color(1f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);

        // h, s and v in 0..1
        public static Color HSVToRGB(float h, float s, float v)
        {
            float sector = (h - (float)Math.Floor(h)) * 6f;
            int i = (int)sector % 6;
            float f = sector - (int)sector;
            float p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
            switch (i)
            {
                case 0: return new Color(v, t, p);
                case 1: return new Color(q, v, p);
                case 2: return new Color(p, v, t);
                case 3: return new Color(p, q, v);
                case 4: return new Color(t, p, v);
                default: return new Color(v, p, q);
            }
        }

        public static void RGBToHSV(Color color, out float h, out float s, out float v)
        {
            float max = Math.Max(color.r, Math.Max(color.g, color.b));
            float delta = max - Math.Min(color.r, Math.Min(color.g, color.b));
            v = max;
            s = max > 0 ? delta / max : 0;
            if (delta <= 0) h = 0;
            else if (max == color.r) h = (color.g - color.b) / delta;
            else if (max == color.g) h = 2 + (color.b - color.r) / delta;
            else h = 4 + (color.r - color.g) / delta;
            h = (h / 6f + 1f) % 1f;
        }
    }

    public static class ColorUtility
    {
        // Reads "#RRGGBB" and "#RRGGBBAA"
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            // Only the six- and eight-digit forms pass here, whereas Unity also reads #RGB, #RGBA
            // and colour names such as red.
            if (htmlString == null || (htmlString.Length != 7 && htmlString.Length != 9) || htmlString[0] != '#'
                || !htmlString.Skip(1).All(Uri.IsHexDigit))
                return false;
            float Channel(int i) => int.Parse(htmlString.Substring(1 + i * 2, 2), NumberStyles.HexNumber) / 255f;
            color = new Color(Channel(0), Channel(1), Channel(2), htmlString.Length == 9 ? Channel(3) : 1f);
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            string Hex(float c) => ((int)Math.Round(Mathf.Clamp01(c) * 255f)).ToString("X2");
            return Hex(color.r) + Hex(color.g) + Hex(color.b);
        }
    }

    public enum KeyCode
    {
        None, Backspace, Return, Escape, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public enum CursorLockMode { None, Locked, Confined }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum EventType { MouseDown, MouseUp, MouseDrag, KeyDown, Repaint, Used }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        private bool destroyed;

        public string name { get; set; } = "";
        public int GetInstanceID() => id;

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            // Destruction happens at once here, so the object equals null on the next line; Unity
            // delays it until after the current Update loop.
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        // A destroyed object equals null, as in Unity
        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => id;
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.all.Add(behaviour);
                // Only Awake runs here, whereas Unity calls OnEnable right after it.
                behaviour.Call("Awake");
            }
            return component;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
        internal IEnumerable<T> GetComponents<T>() => components.Where(c => c != null).OfType<T>();

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children) Destroy(child.gameObject);
            foreach (Component component in components.ToArray()) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // This object's components and those of all below it
        public T[] GetComponentsInChildren<T>()
        {
            List<T> found = new List<T>(gameObject.GetComponents<T>());
            foreach (Transform child in transform.children)
                found.AddRange(child.GetComponentsInChildren<T>());
            return found.ToArray();
        }

        // The first on this object or above it
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T component = t.GetComponent<T>();
                if (component != null) return component;
            }
            return default;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPosition;
        private Vector3 forwardDirection = new Vector3(0, 0, 1);

        public Transform parent { get; private set; }

        // Kept relative to the parent, so a child moves with it
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        /// <summary>
        /// Stored on its own with no rotation behind it, so a child's forward does not turn with
        /// its parent as it does in Unity.
        /// </summary>
        public Vector3 forward
        {
            get => forwardDirection;
            set => forwardDirection = value.normalized;
        }

        public void SetParent(Transform newParent)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            position = world;
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
        internal bool started;

        // Unity finds these messages by name, private or public
        internal void Call(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine($"Exception in {GetType().Name}.{message}: {e.InnerException}");
            }
        }

        internal override void OnDestroyed()
        {
            all.Remove(this);
            // Only OnDestroy is sent here, whereas Unity sends OnDisable first.
            Call("OnDestroy");
        }
    }

    public class Shader
    {
        public string name { get; }
        internal readonly HashSet<string> properties;

        public Shader(string name, params string[] properties)
        {
            this.name = name;
            this.properties = new HashSet<string>(properties);
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures;
        private readonly Dictionary<string, Color> colors;
        private readonly Dictionary<string, float> floats;
        private readonly HashSet<string> keywords;

        public Shader shader { get; }

        public Material(Shader shader)
        {
            this.shader = shader;
            textures = new Dictionary<string, Texture>();
            colors = new Dictionary<string, Color>();
            floats = new Dictionary<string, float>();
            keywords = new HashSet<string>();
        }

        // A copy of another material
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            textures = new Dictionary<string, Texture>(source.textures);
            colors = new Dictionary<string, Color>(source.colors);
            floats = new Dictionary<string, float>(source.floats);
            keywords = new HashSet<string>(source.keywords);
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public bool HasProperty(string name) => shader.properties.Contains(name);
        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
        public void SetColor(string name, Color value) => colors[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        private bool ownMaterial;

        public Material sharedMaterial { get; set; }

        // The first read gives this renderer its own copy of the shared material
        public Material material
        {
            get
            {
                if (!ownMaterial && sharedMaterial != null)
                {
                    // The copy keeps the source's name, whereas Unity adds " (Instance)" to it.
                    sharedMaterial = new Material(sharedMaterial);
                    ownMaterial = true;
                }
                return sharedMaterial;
            }
        }
    }

    public class Texture : Object
    {
        internal Color[] pixels;

        public int width { get; }
        public int height { get; }

        protected Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : base(width, height) { }
        /// <summary>
        /// Format and mipChain are ignored here.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height) { }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => colors.CopyTo(pixels, 0);
        /// <summary>
        /// Empty because pixels live only in memory, whereas in Unity pixel changes reach the GPU
        /// only through Apply.
        /// </summary>
        public void Apply() { }

        // Copies from RenderTexture.active into this texture at (destX, destY)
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
        public static RenderTexture active;

        private RenderTexture(int width, int height) : base(width, height) { }

        /// <summary>
        /// Always a new texture, with depth and format ignored, whereas Unity hands back released
        /// temporaries from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        // Copies the pixels, scaled to the target's size
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Each target pixel copies the nearest source pixel, and RenderTexture.active is left
            // as it was; Unity's Blit makes dest the active target.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();

        protected Collider() => all.Add(this);

        internal override void OnDestroyed() => all.Remove(this);
        internal abstract float DistanceTo(Vector3 point);
    }

    // A box of the given size centred on its transform's position
    public class BoxCollider : Collider
    {
        public Vector3 size = new Vector3(1, 1, 1);

        internal override float DistanceTo(Vector3 point)
        {
            Vector3 d = point - transform.position;
            float Out(float offset, float half) => Math.Max(Math.Abs(offset) - half, 0f);
            return new Vector3(Out(d.x, size.x / 2), Out(d.y, size.y / 2), Out(d.z, size.z / 2)).magnitude;
        }
    }

    public static class Physics
    {
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance)
        {
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider collider in Collider.all)
            {
                float At(float t) => collider.DistanceTo(origin + dir * t);
                // The distance to a box is convex along a line: find its closest approach, then
                // the first point of the sweep that touches.
                float lo = 0, hi = maxDistance;
                for (int i = 0; i < 60; i++)
                {
                    float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                    if (At(m1) <= At(m2)) hi = m2; else lo = m1;
                }
                if (At(lo) > radius) continue;
                float before = 0, touch = lo;
                if (At(0) <= radius) touch = 0;
                for (int i = 0; i < 40 && touch > 0; i++)
                {
                    float mid = (before + touch) / 2;
                    if (At(mid) <= radius) touch = mid; else before = mid;
                }
                // Only collider and distance are set here; point and normal, which Unity fills in,
                // stay zero.
                hits.Add(new RaycastHit { collider = collider, distance = touch });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) => Collider.all.Where(c => c.DistanceTo(position) <= radius).ToArray();
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable and fixed at 1920 by 1080 unless the host changes them, whereas in Unity these
        /// are read-only and follow the window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Input
    {
        internal static HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public static class PlayerLoop
    {
        // The stand-in's own, not Unity's: the host runs one frame as Unity's player loop does.
        // Start once before the first Update, Update on every live MonoBehaviour, then OnGUI
        // for each given event and a closing Repaint.
        public static void RunFrame(KeyCode[] keysDown, params Event[] guiEvents)
        {
            Time.frameCount++;
            Input.keysDown = new HashSet<KeyCode>(keysDown);
            foreach (MonoBehaviour behaviour in MonoBehaviour.all.ToArray())
            {
                if (behaviour == null || behaviour.started) continue;
                behaviour.started = true;
                behaviour.Call("Start");
            }
            foreach (MonoBehaviour behaviour in MonoBehaviour.all.ToArray())
                if (behaviour != null) behaviour.Call("Update");
            // Unity sends a Layout event to OnGUI before each of these events, but this loop sends
            // none.
            foreach (Event e in guiEvents.Append(new Event { type = EventType.Repaint }))
            {
                if (e.type == EventType.Repaint) GUI.shownText.Clear();
                foreach (MonoBehaviour behaviour in MonoBehaviour.all.ToArray())
                {
                    Event.current = e;
                    if (behaviour != null) behaviour.Call("OnGUI");
                }
            }
            Event.current = null;
        }
    }

    public class Event
    {
        public static Event current;

        public EventType type;
        public Vector2 mousePosition;
        public Vector2 delta;
        public KeyCode keyCode;
        public char character;

        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;

        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public RectOffset padding, border;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            padding = other.padding;
            border = other.border;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), textField = new GUIStyle(), button = new GUIStyle();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color = Color.white;
        public static int depth;
        public static GUISkin skin = new GUISkin();
        // The stand-in's own: the text that Label, Button and TextField drew in the last Repaint,
        // for the host to print
        public static readonly List<string> shownText = new List<string>();
        private static Rect? keyboardFocus;
        private static Vector2 windowMove;

        public static void DrawTexture(Rect position, Texture image) { }

        public static void Label(Rect position, string text, GUIStyle style) => Show(text);

        // True, and the event used, for a MouseDown inside
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Show(text);
            // Returns true on MouseDown here, whereas a Unity button reports its click when the
            // mouse is released over it.
            if (Event.current.type != EventType.MouseDown || !position.Contains(Event.current.mousePosition)) return false;
            Event.current.Use();
            return true;
        }

        // A MouseDown inside takes the keyboard focus; while focused, a KeyDown types its
        // character, or Backspace removes the last one
        public static string TextField(Rect position, string text, GUIStyle style)
        {
            Show(text);
            Event e = Event.current;
            if (e.type == EventType.MouseDown)
                keyboardFocus = position.Contains(e.mousePosition) ? position : (Rect?)null;
            else if (e.type == EventType.KeyDown && keyboardFocus.Equals(position))
            {
                if (e.keyCode == KeyCode.Backspace)
                    text = text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
                else if (e.character != '\0')
                    text += e.character;
                else
                    return text;
                e.Use();
            }
            return text;
        }

        // Runs func with the mouse position relative to the window; returns the rect moved by
        // what DragWindow took
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Event e = Event.current;
            Vector2 offset = new Vector2(clientRect.x, clientRect.y);
            windowMove = new Vector2(0, 0);
            e.mousePosition = e.mousePosition - offset;
            func(id);
            e.mousePosition = e.mousePosition + offset;
            clientRect.x += windowMove.x;
            clientRect.y += windowMove.y;
            return clientRect;
        }

        // A MouseDrag inside position moves the window by the event's delta
        public static void DragWindow(Rect position)
        {
            Event e = Event.current;
            if (e.type != EventType.MouseDrag || !position.Contains(e.mousePosition)) return;
            windowMove = e.delta;
            e.Use();
        }

        private static void Show(string text)
        {
            if (Event.current.type == EventType.Repaint) shownText.Add(text);
        }
    }
}
