// Stand-in for the Unity engine (UnityEngine), which can't be had here: objects, components, the
// messages Unity sends by name, coroutines, time, input and a collision ignore table. Nothing is
// rendered; Engine.Frame plays the part of Unity's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        string objectName;
        public virtual string name { get { return objectName; } set { objectName = value; } }
        public int GetInstanceID() { return id; }
        public static implicit operator bool(Object obj) { return (object)obj != null && !obj.destroyed; }
        public static bool operator ==(Object a, Object b) { return (object)a == b || (!a && !b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>Destroying takes effect at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object obj) { if (obj) Engine.doomed.Add(obj); }
        /// <summary>
        /// This does nothing here; in Unity it keeps the object across scene loads, and this world
        /// loads no scenes.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }
        /// <summary>
        /// Only a GameObject original works here, and only its own components are copied, shallowly
        /// by MemberwiseClone, so their reference fields still point at the original's objects.
        /// Unity also copies the children and points references inside the copied hierarchy at the
        /// copies.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object {
            GameObject source = original as GameObject;
            GameObject clone = new GameObject(source.name + "(Clone)");
            clone.transform.position = position;
            foreach (Component component in source.components.Where(c => !(c is Transform))) {
                Component copy = (Component)component.MemberwiseClone();
                copy.id = ++nextId;
                copy.awake = false;
                clone.Attach(copy);
            }
            Engine.Wake(clone);
            return clone as T;
        }
    }

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public Transform transform { get; private set; }
        public GameObject(string name, params Type[] types) {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type type in types.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && (!transform.parent || transform.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// No OnEnable or OnDisable is sent here when the state changes, unlike Unity; turning an
        /// object on only sends Awake to behaviours not yet awake.
        /// </summary>
        public void SetActive(bool value) { active = value; Engine.Wake(this); }
        internal void Attach(Component component) { component.gameObject = this; components.Add(component); }
        public Component AddComponent(Type type) {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            Engine.Wake(this);
            return component;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) {
            return components.OfType<T>().Concat(transform.children.Where(c => includeInactive || c.gameObject.activeInHierarchy)
                .SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
        public T GetComponentInParent<T>() {
            T found = GetComponent<T>();
            return found != null || !transform.parent ? found : transform.parent.gameObject.GetComponentInParent<T>();
        }
    }

    public class Component : Object {
        internal bool awake;
        public GameObject gameObject { get; internal set; }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position;
        /// <summary>
        /// worldPositionStays is ignored and position is left as it is; in Unity this argument
        /// decides whether the world position is kept.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays) {
            if (parent) parent.children.Remove(this);
            parent = newParent;
            if (parent) parent.children.Add(this);
            Engine.Wake(gameObject);
        }
    }

    public class RectTransform : Transform {
        public Vector2 anchorMin, anchorMax, pivot, sizeDelta, anchoredPosition, offsetMin, offsetMax;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour {
        public Coroutine StartCoroutine(IEnumerator routine) {
            // As in Unity, the routine runs at once up to its first yield.
            Coroutine coroutine = new Coroutine { owner = this, routine = routine };
            if (Engine.Step(coroutine)) Engine.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public class Coroutine {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;
    }

    public class WaitForSeconds {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrderAttribute : Attribute {
        public int order { get; private set; }
        public DefaultExecutionOrderAttribute(int order) { this.order = order; }
    }

    /// <summary>The player loop: each frame runs FixedUpdate, Update, coroutines and OnGUI of every
    /// live behaviour in execution order, then destroys what was destroyed during the frame.</summary>
    public static class Engine {
        internal static readonly List<Object> doomed = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        internal static void Wake(GameObject obj) {
            if (!obj.activeInHierarchy) return;
            foreach (MonoBehaviour behaviour in obj.components.OfType<MonoBehaviour>().Where(b => !b.awake).ToList()) {
                behaviour.awake = true;
                behaviours.Add(behaviour);
                Send(behaviour, "Awake");
            }
            foreach (Transform child in obj.transform.children.ToList()) Wake(child.gameObject);
        }

        static void Send(Component target, string message) {
            for (Type type = target.GetType(); type != null; type = type.BaseType) {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(target, null); return; }
            }
        }

        public static void Frame() {
            Time.frameCount++;
            Time.time += Time.deltaTime;
            Time.unscaledTime = Time.time;
            behaviours.RemoveAll(b => !b);
            List<MonoBehaviour> live = behaviours.Where(b => b && b.gameObject.activeInHierarchy)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0).ToList();
            // FixedUpdate runs exactly once per frame here, and Start, OnEnable and LateUpdate are
            // never sent. Unity calls Start before a behaviour's first Update and may run
            // FixedUpdate zero or several times in a frame.
            foreach (string message in new[] { "FixedUpdate", "Update" })
                foreach (MonoBehaviour behaviour in live) if (behaviour) Send(behaviour, message);
            foreach (Coroutine coroutine in coroutines.ToList())
                if (Time.time >= coroutine.resumeAt && !Step(coroutine)) coroutines.Remove(coroutine);
            GUI.drawn.Clear();
            string key = Input.PressedThisFrame();
            KeyCode code;
            Event.current = Enum.TryParse(key, out code) ? new Event { type = EventType.KeyDown, keyCode = code } : new Event { type = EventType.Repaint };
            // OnGUI is sent once per frame with one event: a KeyDown for at most one key pressed
            // this frame, or else Repaint. Unity calls it several times per frame, at least for
            // Layout and for Repaint.
            foreach (MonoBehaviour behaviour in live) if (behaviour) Send(behaviour, "OnGUI");
            GUI.click = null;
            Flush();
        }

        /// <summary>Destroys what Object.Destroy marked: children first, then each component, with
        /// OnDisable and OnDestroy sent to awake behaviours.</summary>
        public static void Flush() {
            while (doomed.Count > 0) {
                Kill(doomed[0]);
                doomed.RemoveAt(0);
            }
        }

        static void Kill(Object obj) {
            if (!obj) return;
            GameObject gameObject = obj as GameObject;
            if (gameObject) {
                foreach (Transform child in gameObject.transform.children.ToList()) Kill(child.gameObject);
                foreach (Component component in gameObject.components.ToList()) Kill(component);
                if (gameObject.transform.parent) gameObject.transform.parent.children.Remove(gameObject.transform);
            }
            Component part = obj as Component;
            if (part is MonoBehaviour && part.awake) { Send(part, "OnDisable"); Send(part, "OnDestroy"); }
            obj.destroyed = true;
        }

        internal static bool Step(Coroutine coroutine) {
            // Only a destroyed owner ends a coroutine here, while Unity also stops coroutines when
            // their object is deactivated. A yielded Coroutine or IEnumerator is not waited for
            // here and acts as a one-frame wait.
            if (!coroutine.owner || !coroutine.routine.MoveNext()) return false;
            // A null yield waits for the next frame.
            WaitForSeconds wait = coroutine.routine.Current as WaitForSeconds;
            coroutine.resumeAt = Time.time + (wait == null ? 0.001f : wait.seconds);
            return true;
        }
    }

    public static class Time {
        public static float time, unscaledTime;
        /// <summary>
        /// deltaTime is fixed at 0.02 s here, so every frame moves time on by exactly that and
        /// unscaledTime always equals time; in Unity both follow real frame timing.
        /// </summary>
        public static float deltaTime = 0.02f;
        public static float fixedDeltaTime { get { return deltaTime; } }
        public static int frameCount;
    }

    /// <summary>Device input by name (a KeyCode name, a game button such as Attack, Mouse0, an axis),
    /// fed by the start: pressed, held, released.</summary>
    public static class Input {
        static readonly Dictionary<string, int> pressed = new Dictionary<string, int>();
        static readonly Dictionary<string, int> released = new Dictionary<string, int>();
        static readonly HashSet<string> held = new HashSet<string>();
        public static void Press(string name) { held.Add(name); pressed[name] = Time.frameCount + 1; }
        public static void Release(string name) { if (held.Remove(name)) released[name] = Time.frameCount + 1; }
        public static bool GetKey(string name) { return held.Contains(name); }
        public static bool GetKeyDown(string name) { int frame; return pressed.TryGetValue(name, out frame) && frame == Time.frameCount; }
        public static bool GetKeyUp(string name) { int frame; return released.TryGetValue(name, out frame) && frame == Time.frameCount; }
        /// <summary>
        /// This gives 1 while held and 0 otherwise, with no smoothing and no negative values,
        /// unlike Unity's axes.
        /// </summary>
        public static float GetAxis(string name) { return held.Contains(name) ? 1f : 0f; }
        internal static string PressedThisFrame() { return pressed.Where(p => p.Value == Time.frameCount).Select(p => p.Key).FirstOrDefault(); }
    }

    public enum KeyCode {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Screen {
        public static int width = 1920, height = 1080;
    }

    public static class Mathf {
        public static float Clamp(float value, float min, float max) { return Math.Max(min, Math.Min(max, value)); }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
    }

    public static class Random {
        static readonly System.Random random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) { return random.Next(minInclusive, maxExclusive); }
    }

    public struct Vector2 {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
    }

    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Quaternion {
        public float x, y, z, w;
        public static Quaternion identity { get { return new Quaternion { w = 1f }; } }
    }

    public struct Color {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
    }

    public struct Rect {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Sprite : Object { }
    public class Material : Object { }
    public class Texture : Object { }

    public class Texture2D : Texture {
        readonly Color[] pixels;
        readonly int width;
        public Texture2D(int width, int height) { this.width = width; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) { pixels[y * width + x] = color; }
        public void Apply() { }
        public static Texture2D whiteTexture { get { Texture2D texture = new Texture2D(1, 1); texture.SetPixel(0, 0, Color.white); return texture; } }
    }

    public class Collider : Component {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }
    }

    public class Rigidbody : Component { }

    /// <summary>The pairs of colliders that don't collide, by instance id.</summary>
    public static class Physics {
        static readonly HashSet<(int, int)> ignored = new HashSet<(int, int)>();
        static (int, int) Key(Collider a, Collider b) {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }
        public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { if (ignore) ignored.Add(Key(a, b)); else ignored.Remove(Key(a, b)); }
        public static bool GetIgnoreCollision(Collider a, Collider b) { return ignored.Contains(Key(a, b)); }
    }

    public class CanvasRenderer : Component {
        public bool cull;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    // IMGUI: what OnGUI draws this frame is recorded in GUI.drawn as text lines, and a click set by
    // the start (GUI.click) reaches the first enabled button whose label holds its text.
    public enum EventType { KeyDown, Repaint, Used }
    public enum FontStyle { Normal, Bold, Italic }

    public class Event {
        public static Event current;
        public EventType type;
        public KeyCode keyCode;
        public void Use() { type = EventType.Used; }
    }

    public class GUIStyleState {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle {
        public int fontSize;
        public bool wordWrap;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; wordWrap = other.wordWrap; fontStyle = other.fontStyle; }
    }

    public class GUISkin {
        public GUIStyle window = new GUIStyle(), label = new GUIStyle(), button = new GUIStyle();
    }

    public class GUILayoutOption { }

    public static class GUI {
        public static readonly List<string> drawn = new List<string>();
        public static string click;
        public static Color color = Color.white;
        public static bool enabled = true;
        public static GUISkin skin = new GUISkin();
        public delegate void WindowFunction(int id);
        public static void DrawTexture(Rect position, Texture image) { }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) {
            drawn.Add("== " + text + " ==");
            func(id);
            return clientRect;
        }
        public static void DragWindow(Rect position) { }
        internal static bool Button(string text) {
            drawn.Add((enabled ? "[" : "[greyed: ") + text + "]");
            if (!enabled || click == null || !text.Contains(click)) return false;
            click = null;
            return true;
        }
    }

    public static class GUILayout {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static void Label(string text, GUIStyle style) { GUI.drawn.Add(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Button(text); }
        public static GUILayoutOption MinHeight(float minHeight) { return new GUILayoutOption(); }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
    }
}

namespace UnityEngine.UI {
    public class Graphic : MonoBehaviour {
        public Color color;
        public bool raycastTarget = true;
        public bool maskable = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        public CanvasRenderer canvasRenderer { get { return GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>(); } }
        public void SetAllDirty() { }
    }

    public class Image : Graphic { }
    public class GraphicRaycaster : MonoBehaviour { }
}

namespace UnityEngine.EventSystems {
    public class EventSystem : MonoBehaviour {
        public static EventSystem current;
        public GameObject currentSelectedGameObject { get; private set; }
        void Awake() { current = this; }
        public void SetSelectedGameObject(GameObject selected) { currentSelectedGameObject = selected; }
    }
}

namespace TMPro {
    using UnityEngine;
    using UnityEngine.UI;

    public enum FontStyles { Normal, Bold, Italic }
    public enum TextAlignmentOptions { Left, Center, Right }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public class TMP_FontAsset : Object { }

    public class TextMeshProUGUI : Graphic {
        public string text;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;
        public void ForceMeshUpdate() { }
    }
}
