// Stand-in for the game engine (UnityEngine): the object model, the frame with its messages and
// coroutines, time, input and physics that the mod, the game stand-in and the host call. It
// renders nothing; the host drives it frame by frame through Engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

#pragma warning disable CS0660, CS0661 // Object compares as the engine does, by reference and by life

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>Takes effect at the end of the frame, after OnDestroy.</summary>
        public static void Destroy(Object obj) { if (obj) Engine.destroyQueue.Add(obj); }
        /// <summary>
        /// Does nothing here, where Unity keeps the object across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        // A destroyed object counts as null, as in the engine.
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? b && ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Engine.objects.Add(this);
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        /// <summary>
        /// Matches the exact name only; Unity's GameObject.Find also takes a slash-separated path.
        /// </summary>
        public static GameObject Find(string name) => Engine.objects.FirstOrDefault(o => o && o.activeInHierarchy && o.name == name);

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            // Awake is sent at once even when the object is inactive; Unity waits until the object
            // becomes active.
            Engine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() where T : class
        {
            if (!activeInHierarchy) return null;
            return GetComponent<T>() ?? transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()).FirstOrDefault(c => c != null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield now, and on from there each frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            coroutine.Step();
            if (!coroutine.done) Engine.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator _routine;
        internal float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; _routine = routine; }

        internal void Step()
        {
            done = !_routine.MoveNext();
            // Any yield other than WaitForSeconds resumes on the next frame, so yielding a
            // Coroutine does not wait for it to finish as it does in Unity.
            if (!done && _routine.Current is WaitForSeconds wait) resumeAt = Time.time + wait.seconds;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value, true); }

        private Vector3 lossyScale => _parent ? Vector3.Scale(_parent.lossyScale, localScale) : localScale;

        public Vector3 position
        {
            get => _parent ? _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition) : localPosition;
            set => localPosition = _parent ? Vector3.Divide(Quaternion.Inverse(_parent.rotation) * (value - _parent.position), _parent.lossyScale) : value;
        }

        public Quaternion rotation
        {
            get => _parent ? _parent.rotation * localRotation : localRotation;
            set => localRotation = _parent ? Quaternion.Inverse(_parent.rotation) * value : value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        /// <summary>
        /// Looks only at direct children, by exact name; Unity's Transform.Find also takes a path
        /// such as a/b.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public static class Time
    {
        /// <summary>
        /// A fixed 1/60 s every frame, where Unity measures each frame.
        /// </summary>
        public static float deltaTime { get; } = 1f / 60f;
        public static float time { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random Source = new();
        /// <summary>
        /// NextDouble never gives 1, while Unity's Random.value can return 1.
        /// </summary>
        public static float value => (float)Source.NextDouble();
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, LeftControl, LeftAlt, Equals, Minus, PageUp, PageDown, Home, End, Mouse0, Mouse1,
    }

    public static class Input
    {
        /// <summary>Keys that go down this frame, keys held and axis values; the host sets them
        /// before a frame and Engine.Frame clears them after it.</summary>
        public static readonly HashSet<KeyCode> KeysDown = new(), KeysHeld = new();
        public static readonly Dictionary<string, float> Axes = new();

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
        public static bool GetKey(KeyCode key) => KeysDown.Contains(key) || KeysHeld.Contains(key);

        /// <summary>Horizontal and Vertical follow A/D and S/W; the other axes are set by the host.</summary>
        public static float GetAxis(string axisName) => axisName switch
        {
            "Horizontal" => (GetKey(KeyCode.D) ? 1f : 0f) - (GetKey(KeyCode.A) ? 1f : 0f),
            "Vertical" => (GetKey(KeyCode.W) ? 1f : 0f) - (GetKey(KeyCode.S) ? 1f : 0f),
            _ => Axes.TryGetValue(axisName, out float value) ? value : 0f,
        };
    }

    public struct RaycastHit
    {
        public Vector3 normal { get; set; }
    }

    public static class Physics
    {
        /// <summary>Degrees the ground leans sideways (about the world's forward axis); the host sets it.</summary>
        public static float GroundSlope;

        /// <summary>The ground lies at height 0 under every point, with GroundSlope's normal.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = new RaycastHit { normal = Quaternion.Euler(0f, 0f, GroundSlope) * Vector3.up };
            return direction.y < 0f && origin.y >= 0f && origin.y <= maxDistance * -direction.normalized.y;
        }
    }

    /// <summary>The host's handle on the stand-in: runs frames with their GUI events and keeps what
    /// the last frame showed.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<Object> destroyQueue = new();
        internal static readonly List<Coroutine> coroutines = new();
        private static readonly HashSet<MonoBehaviour> Started = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        /// <summary>GUI events for the next frame; each gets an OnGUI pass before the Repaint.</summary>
        private static readonly List<Event> PendingEvents = new();
        /// <summary>Where the mouse pointer is on the screen.</summary>
        public static Vector2 MousePosition = new(Screen.width / 2f, Screen.height / 2f);
        /// <summary>What drew the last frame's screen: "plain", or a material's shader and values.</summary>
        public static string ScreenImage { get; private set; } = "plain";

        public static void Frame()
        {
            Time.time += Time.deltaTime;
            foreach (MonoBehaviour b in Live()) if (Started.Add(b)) Send(b, "Start");
            // FixedUpdate runs exactly once per frame here; Unity runs it zero or more times to
            // keep a fixed time step.
            Broadcast("FixedUpdate");
            Broadcast("Update");
            foreach (Coroutine c in coroutines.ToList())
            {
                // A coroutine whose object is inactive only pauses here and goes on once the
                // object is active again; Unity stops coroutines when their object is deactivated.
                if (c.owner && c.owner.gameObject.activeInHierarchy && Time.time >= c.resumeAt) c.Step();
                if (!c.owner || c.done) coroutines.Remove(c);
            }
            Broadcast("LateUpdate");
            foreach (Camera camera in Cameras())
            {
                RenderTexture source = new(), screen = new();
                MonoBehaviour filter = camera.gameObject.components.OfType<MonoBehaviour>().FirstOrDefault(b => b && b.enabled && Find(b.GetType(), "OnRenderImage") != null);
                if (filter) Send(filter, "OnRenderImage", source, screen); else Graphics.Blit(source, screen);
                ScreenImage = screen.content;
            }
            // No Layout event is sent before each event, as Unity's IMGUI does.
            foreach (Event e in PendingEvents.Append(new Event { type = EventType.Repaint, mousePosition = MousePosition }).ToList())
            {
                if (e.type == EventType.MouseDown) GUI.pressedAt = e.mousePosition;
                if (e.type == EventType.Repaint) GUI.Drawn.Clear();
                Event.current = e;
                Broadcast("OnGUI");
            }
            PendingEvents.Clear();
            foreach (Object o in destroyQueue.ToList()) DestroyNow(o);
            destroyQueue.Clear();
            Input.KeysDown.Clear();
            Input.KeysHeld.Clear();
            Input.Axes.Clear();
        }

        public static void Click(float x, float y)
        {
            Queue(EventType.MouseDown, x, y);
            Queue(EventType.MouseUp, x, y);
            Frame();
        }

        public static void Drag(float x1, float y1, float x2, float y2)
        {
            Queue(EventType.MouseDown, x1, y1);
            Queue(EventType.MouseDrag, x2, y2);
            Queue(EventType.MouseUp, x2, y2);
            Frame();
        }

        /// <summary>The wheel turns the game's scroll axis and scrolls the GUI under the pointer.</summary>
        public static void Scroll(float value)
        {
            Input.Axes["Mouse ScrollWheel"] = value;
            PendingEvents.Add(new Event { type = EventType.ScrollWheel, mousePosition = MousePosition, delta = new Vector2(0f, -value * 100f) });
            Frame();
        }

        private static void Queue(EventType type, float x, float y)
        {
            MousePosition = new Vector2(x, y);
            PendingEvents.Add(new Event { type = type, mousePosition = MousePosition });
        }

        internal static IEnumerable<Camera> Cameras() => objects.Where(o => o && o.activeInHierarchy)
            .SelectMany(o => o.components.OfType<Camera>()).Where(c => c && c.enabled).OrderBy(c => c.depth).ToList();

        private static IEnumerable<MonoBehaviour> Live() => objects.Where(o => o && o.activeInHierarchy)
            .SelectMany(o => o.components.OfType<MonoBehaviour>()).Where(b => b && b.enabled).ToList();

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour b in Live())
                if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, message);
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo method)) return method;
            for (Type t = type; method == null && t != typeof(Component); t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            return Messages[(type, message)] = method;
        }

        internal static void Send(Component target, string message, params object[] args)
        {
            // An exception thrown by a message is rethrown and ends the frame; Unity logs it and
            // goes on to the next script.
            try { Find(target.GetType(), message)?.Invoke(target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        private static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToList()) DestroyNow(c);
                go.transform.SetParent(null, false);
                objects.Remove(go);
            }
            else if (o is Component c)
            {
                Send(c, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }
    }
}
