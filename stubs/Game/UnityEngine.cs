// Stand-in for the engine's UnityEngine: objects that hold their state, IMGUI recorded as a draw list, host-fed input (nothing is rendered).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Injection;

namespace UnityEngine
{
    public partial class Object : Il2CppObjectBase
    {
        internal bool destroyed;
        internal bool keepOnLoad;
        public string name { get; set; } = "";

        // The engine's rule: a destroyed object equals null. Touching a collected wrapper throws.
        private static bool IsNull(Object value)
        {
            if (value is null) return true;
            if (value.WasCollected) throw new ObjectCollectedException($"Object '{value.name}' was collected.");
            return value.destroyed;
        }

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object value) => !IsNull(value);

        /// <summary>
        /// Destruction takes effect at once in this stub, so the object compares equal to null
        /// straight after the call, whereas Unity delays the actual destruction until after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (value is null || value.destroyed) return;
            switch (value)
            {
                case GameObject gameObject: gameObject.Kill(); break;
                case Transform: break; // The engine refuses to destroy a Transform on its own.
                case Component component:
                    component.gameObject?.components.Remove(component);
                    component.destroyed = true;
                    break;
                default: value.destroyed = true; break;
            }
        }

        public static void DontDestroyOnLoad(Object value)
        {
            var owner = value is Component component ? component.gameObject : value as GameObject;
            if (owner is not null) owner.transform.Root().gameObject.keepOnLoad = true;
        }

        /// <summary>
        /// This stub returns the bare name, whereas Unity's ToString appends the type in
        /// parentheses after the name.
        /// </summary>
        public override string ToString() => name;
    }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> live = new();
        internal readonly List<Component> components = new();
        private static long pointer = 0x1000;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            live.Add(this);
        }

        public Transform transform { get; private set; }

        /// <summary>
        /// Adding a component here sends it no message, and no frame ever sends it Start, whereas
        /// Unity calls Awake and OnEnable during AddComponent and Start before the first Update.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            if (destroyed) throw new InvalidOperationException($"GameObject '{name}' was destroyed.");
            var type = typeof(T);
            // A plug-in's own behaviour exists on the engine side only after its registration.
            if (type.Assembly != typeof(GameObject).Assembly && !ClassInjector.registered.Contains(type))
                throw new InvalidOperationException($"{type.FullName} is not registered in Il2Cpp.");
            var bridge = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, [typeof(IntPtr)]);
            var component = bridge != null
                ? (T)bridge.Invoke([(IntPtr)(pointer += 0x10)])
                : (T)Activator.CreateInstance(type, true);
            Attach(component);
            if (component.NeedsRectTransform && transform is not RectTransform) UseRectTransform();
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var component in components)
                if (component is T found) return found;
            return null;
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            // The name is copied once, when the component is attached, so renaming the GameObject
            // later leaves its components' names unchanged, whereas Unity's Component.name always
            // reads and writes the GameObject's name.
            component.name = name;
            components.Add(component);
            return component;
        }

        // Canvas and UI graphics live on a RectTransform, which takes the place of the Transform.
        private void UseRectTransform()
        {
            var old = transform;
            var rect = new RectTransform { localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            rect.gameObject = this;
            rect.name = name;
            components[components.IndexOf(old)] = rect;
            rect.parentTransform = old.parentTransform;
            if (old.parentTransform is not null) old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = rect;
            foreach (var child in old.children) child.parentTransform = rect;
            rect.children.AddRange(old.children);
            old.destroyed = true;
            transform = rect;
        }

        internal void Kill()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
            transform.parentTransform?.children.Remove(transform);
            foreach (var component in components) component.destroyed = true;
            destroyed = true;
            live.Remove(this);
        }
    }

    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        internal virtual bool NeedsRectTransform => false;
    }

    public partial class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer) { }
    }

    public partial class Transform : Component
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentTransform;

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var (worldPosition, worldRotation) = (position, rotation);
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays) (position, rotation) = (worldPosition, worldRotation);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation *= Quaternion.Euler(xAngle, yAngle, zAngle);

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform is null ? local : parentTransform.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(localRotation) * ((parentTransform is null ? point : parentTransform.InverseTransformPoint(point)) - localPosition);
            static float Divide(float a, float b) => b == 0f ? 0f : a / b;
            return new Vector3(Divide(local.x, localScale.x), Divide(local.y, localScale.y), Divide(local.z, localScale.z));
        }

        internal Transform Root() => parentTransform is null ? this : parentTransform.Root();
    }

    public partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public enum LineAlignment { View, TransformZ }

    public partial class LineRenderer : Renderer
    {
        private Vector3[] points = [];
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; }

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        internal override bool NeedsRectTransform => true;
    }

    public partial class Animator : Behaviour
    {
        // Deterministic 32-bit FNV-1a of the state name.
        public static int StringToHash(string name)
        {
            var hash = 2166136261u;
            foreach (var b in Encoding.UTF8.GetBytes(name)) hash = (hash ^ b) * 16777619u;
            return unchecked((int)hash);
        }
    }

    public partial class Shader : Object
    {
        private static readonly Dictionary<string, Shader> loaded = new();

        // Only the shaders that the build carries (EngineHost.Shaders) are found.
        public static Shader Find(string name)
        {
            if (!EngineHost.Shaders.Contains(name)) return null;
            if (!loaded.TryGetValue(name, out var shader) || shader.destroyed) loaded[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public partial class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader ?? throw new ArgumentNullException(nameof(shader));
            name = shader.name;
        }

        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
    }

    public partial class Sprite : Object { }

    public partial class Font : Object { }

    public partial struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({x:0.##}, {y:0.##})");
    }

    public partial struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({x:0.###}, {y:0.###}, {z:0.###})");
    }

    public partial struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        // Degrees; the turn about z comes first, then x, then y.
        public static Quaternion Euler(float x, float y, float z)
        {
            static Quaternion Axis(float degrees, int axis)
            {
                var half = degrees * Mathf.PI / 360f;
                var s = MathF.Sin(half);
                return new Quaternion(axis == 0 ? s : 0f, axis == 1 ? s : 0f, axis == 2 ? s : 0f, MathF.Cos(half));
            }
            return Axis(y, 1) * Axis(x, 0) * Axis(z, 2);
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(u × v) + 2u × (u × v), with u the vector part.
            var u = new Vector3(q.x, q.y, q.z);
            static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
            var t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }

        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({x:0.###}, {y:0.###}, {z:0.###}, {w:0.###})");
    }

    public partial struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f, 1f);
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})");
    }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 center => new(x + width / 2f, y + height / 2f);
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"(x:{x:0.##}, y:{y:0.##}, w:{width:0.##}, h:{height:0.##})");
    }

    public static partial class Mathf
    {
        public const float PI = MathF.PI;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float InverseLerp(float a, float b, float value) => a == b ? 0f : Clamp01((value - a) / (b - a));
        public static float Cos(float f) => MathF.Cos(f);
        public static float Sin(float f) => MathF.Sin(f);
    }

    public static partial class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public enum KeyCode { None, Escape, F7, Q, E }

    public static partial class Input
    {
        internal static readonly HashSet<KeyCode> down = new();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public enum CursorLockMode { None, Locked }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static partial class Screen
    {
        /// <summary>
        /// The screen size stays at 1920 by 1080 until the host calls EngineHost.SetScreen, whereas
        /// Unity reports the size of the actual window.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public enum EventType { MouseDown, MouseUp, Repaint, Used }

    public partial class Event
    {
        internal Event(EventType type, int button, Vector2 mousePosition) { this.type = type; this.button = button; this.mousePosition = mousePosition; }
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperLeft, MiddleCenter }

    public partial class GUIStyleState
    {
        public Color textColor { get; set; } = new(0f, 0f, 0f, 1f);
    }

    public partial class GUIStyle
    {
        public Font font { get; set; }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public GUIStyleState normal { get; set; } = new();
    }

    public partial class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new() { font = new Font { name = "Default" }, normal = new() { textColor = Color.white } };
    }

    public sealed partial record GuiDraw(string Kind, Rect Rect, string Text, Color Color, GUIStyle Style);

    public static partial class GUI
    {
        internal static Rect? pressed;
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new() { name = "Default" };

        public static void Box(Rect position, string text) => Draw("Box", position, text, null);
        public static void Label(Rect position, string text) => Draw("Label", position, text, null);
        public static void Label(Rect position, string text, GUIStyle style) => Draw("Label", position, text, style);

        // True on the release of a press that began on this button, with the mouse still over it.
        public static bool Button(Rect position, string text)
        {
            var e = Draw("Button", position, text, null);
            if (e.button != 0 || !position.Contains(e.mousePosition)) return false;
            if (e.type == EventType.MouseDown)
            {
                pressed = position;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && pressed.Equals(position))
            {
                pressed = null;
                e.Use();
                return true;
            }
            return false;
        }

        private static Event Draw(string kind, Rect position, string text, GUIStyle style)
        {
            var e = Event.current ?? throw new ArgumentException("GUI functions can only be called from inside OnGUI.");
            if (e.type == EventType.Repaint) EngineHost.Draws.Add(new GuiDraw(kind, position, text, color, style));
            return e;
        }
    }

    // Host side: the host (example/, tests) drives frames, feeds input and reads the "screen".
    public static partial class EngineHost
    {
        private static readonly HashSet<KeyCode> pendingKeys = new();
        private static readonly Queue<Event> pendingEvents = new();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        public static Vector2 MousePosition { get; private set; }
        public static readonly HashSet<string> Shaders = new() { "Sprites/Default", "Universal Render Pipeline/Unlit" };
        public static readonly List<GuiDraw> Draws = new();
        public static readonly List<Exception> Errors = new();
        public static IReadOnlyList<GameObject> Objects => GameObject.live;

        public static void SetScreen(int width, int height) => (Screen.width, Screen.height) = (width, height);
        public static void PressKey(KeyCode key) => pendingKeys.Add(key);
        public static void MoveMouse(float x, float y) => MousePosition = new Vector2(x, y);
        // GUI coordinates: origin top-left, y down. Each call queues one event for the next OnGUI pass.
        public static void MouseDown(float x, float y, int button = 0) => Queue(EventType.MouseDown, x, y, button);
        public static void MouseUp(float x, float y, int button = 0) => Queue(EventType.MouseUp, x, y, button);
        public static void Click(float x, float y, int button = 0) { MouseDown(x, y, button); MouseUp(x, y, button); }
        public static void Collect(Il2CppObjectBase value) => value.WasCollected = true;

        private static void Queue(EventType type, float x, float y, int button)
        {
            MoveMouse(x, y);
            pendingEvents.Enqueue(new Event(type, button, MousePosition));
        }

        // One frame: time advances, keys pressed since the last frame are down, every live enabled
        // behaviour gets Update, then OnGUI once per queued event and once for Repaint.
        public static void Frame(float seconds)
        {
            Time.unscaledTime += seconds;
            Input.down.Clear();
            Input.down.UnionWith(pendingKeys);
            pendingKeys.Clear();
            Send("Update");
            Draws.Clear();
            while (pendingEvents.TryDequeue(out var e)) Pass(e);
            Pass(new Event(EventType.Repaint, 0, MousePosition));
            Input.down.Clear();
        }

        private static void Pass(Event e)
        {
            var release = e.type == EventType.MouseUp;
            Event.current = e;
            try { Send("OnGUI"); }
            finally
            {
                Event.current = null;
                if (release) GUI.pressed = null;
            }
        }

        private static void Send(string message)
        {
            foreach (var gameObject in GameObject.live.ToArray())
                foreach (var component in gameObject.components.ToArray())
                {
                    if (component is not MonoBehaviour { enabled: true, destroyed: false } behaviour) continue;
                    var key = (behaviour.GetType(), message);
                    if (!messages.TryGetValue(key, out var method))
                        messages[key] = method = key.Item1.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
                    if (method is null) continue;
                    try { method.Invoke(behaviour, null); }
                    catch (TargetInvocationException error)
                    {
                        // The engine logs a behaviour's exception and goes on with the others.
                        Errors.Add(error.InnerException);
                        Console.Error.WriteLine($"[Unity] {message} of {behaviour.GetType().Name}: {error.InnerException}");
                    }
                }
        }

        // A scene load destroys every root object not kept by DontDestroyOnLoad.
        public static void LoadScene()
        {
            foreach (var gameObject in GameObject.live.ToArray())
                if (gameObject.transform.parent is null && !gameObject.keepOnLoad) Object.Destroy(gameObject);
        }

        public static void Reset()
        {
            foreach (var gameObject in GameObject.live.ToArray()) Object.Destroy(gameObject);
            pendingKeys.Clear();
            pendingEvents.Clear();
            Input.down.Clear();
            Draws.Clear();
            Errors.Clear();
            GUI.pressed = null;
            GUI.color = Color.white;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Time.unscaledTime = 0f;
        }

        // The client's screen as text: the last frame's GUI draws, then each live object with its
        // transform, components, line points (in world space) and colours.
        public static string Describe()
        {
            var text = new StringBuilder();
            foreach (var draw in Draws) text.AppendLine($"GUI {draw.Kind} {draw.Rect} \"{draw.Text}\" {draw.Color}");
            foreach (var gameObject in GameObject.live)
            {
                var t = gameObject.transform;
                text.AppendLine($"{Path(t)} pos={t.position} rot={t.rotation} scale={t.localScale}");
                foreach (var component in gameObject.components)
                    switch (component)
                    {
                        case LineRenderer line:
                            var points = new List<string>();
                            for (var i = 0; i < line.positionCount; i++)
                                points.Add((line.useWorldSpace ? line.GetPosition(i) : t.TransformPoint(line.GetPosition(i))).ToString());
                            text.AppendLine($"  LineRenderer enabled={line.enabled} loop={line.loop} width={line.startWidth}..{line.endWidth} " +
                                $"color={line.startColor}..{line.endColor} material={line.sharedMaterial?.name} points=[{string.Join(" ", points)}]");
                            break;
                        case Canvas canvas: text.AppendLine($"  Canvas enabled={canvas.enabled} order={canvas.sortingOrder}"); break;
                        case UnityEngine.UI.Image image:
                            text.AppendLine($"  Image enabled={image.enabled} sprite={image.sprite?.name} at={image.rectTransform.anchoredPosition} size={image.rectTransform.sizeDelta}");
                            break;
                        case Behaviour behaviour: text.AppendLine($"  {behaviour.GetType().Name} enabled={behaviour.enabled}"); break;
                    }
            }
            return text.ToString();
        }

        private static string Path(Transform t) => t.parent is null ? t.gameObject.name : Path(t.parent) + "/" + t.gameObject.name;
    }
}
