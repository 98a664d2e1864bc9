// Stand-in for the game engine's frame loop, clock, input and screen (UnityEngine), written from the plugin's
// calls: HostLoop.Step runs one frame of Unity messages, found by name through reflection like the engine does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class HostLoop
    {
        public static event Action BeforeUpdate;
        internal static bool inFrame;
        internal static readonly List<(Object obj, float due)> pendingDestroy = new List<(Object, float)>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static bool sorted = true;
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        internal static void Register(MonoBehaviour b) { behaviours.Add(b); sorted = false; }
        internal static void Unregister(MonoBehaviour b) => behaviours.Remove(b);
        static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out var o))
                orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(false)?.order ?? 0;
            return o;
        }

        static MethodInfo Message(Type type, string name, Type arg = null)
        {
            if (messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(Object); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, arg == null ? Type.EmptyTypes : new[] { arg }, null);
            return messages[(type, name)] = m;
        }

        // Calls a Unity message on one object; like the engine, an exception is logged and the loop goes on.
        internal static void Send(Object target, string name, Collider arg = null)
        {
            var m = Message(target.GetType(), name, arg == null ? null : typeof(Collider));
            if (m == null) return;
            try { m.Invoke(target, arg == null ? null : new object[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // Trigger messages: a trigger and another collider whose bounds meet, one of them with a Rigidbody, as in the engine.
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();
        /// <summary>
        /// Overlap is judged only by axis-aligned bounds, not by collider shapes. Only
        /// OnTriggerEnter and OnTriggerExit are sent; Unity also sends OnTriggerStay on each
        /// physics step.
        /// </summary>
        static void Triggers()
        {
            var cols = GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<Collider>()).Where(c => c.enabled && !c.destroyed).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            foreach (var t in cols.Where(c => c.isTrigger))
                foreach (var c in cols)
                    if (c != t && c.gameObject != t.gameObject && !now.Contains((c, t)) && (t.attachedRigidbody || c.attachedRigidbody) && t.bounds.Intersects(c.bounds))
                        now.Add((t, c));
            foreach (var p in now.Where(p => !touching.Contains(p)).ToArray()) { Tell(p.Item1, "OnTriggerEnter", p.Item2); Tell(p.Item2, "OnTriggerEnter", p.Item1); }
            foreach (var p in touching.Where(p => !now.Contains(p)).ToArray()) { Tell(p.Item1, "OnTriggerExit", p.Item2); Tell(p.Item2, "OnTriggerExit", p.Item1); }
            touching = now;
        }
        static void Tell(Collider on, string message, Collider other)
        {
            if (!on || !other) return;
            foreach (var b in on.GetComponents<MonoBehaviour>()) if (Live(b)) Send(b, message, other);
        }

        static bool Live(MonoBehaviour b) => !b.destroyed && b.enabledV && b.awoken && b.gameObject.activeInHierarchy;

        public static void Step()
        {
            Input.BeginFrame();
            // Each step advances every clock by exactly fixedDeltaTime, scaled by timeScale for
            // the scaled clocks, however much wall-clock time passes. Unity measures the real
            // frame time instead.
            Time.Advance();
            inFrame = true;
            try
            {
                BeforeUpdate?.Invoke();
                if (!sorted) { var s = behaviours.OrderBy(b => Order(b.GetType())).ThenBy(b => -b.GetInstanceID()).ToList(); behaviours.Clear(); behaviours.AddRange(s); sorted = true; }
                var list = behaviours.ToArray();
                foreach (var b in list) if (!b.started && Live(b)) { b.started = true; Send(b, "Start"); }
                Time.inFixedTimeStep = true;
                // FixedUpdate runs exactly once per frame here, just before the trigger check.
                // Unity runs it zero or more times per frame to keep pace with fixedDeltaTime.
                foreach (var b in list) if (b.started && Live(b)) Send(b, "FixedUpdate");
                Triggers();
                Time.inFixedTimeStep = false;
                foreach (var b in list) if (b.started && Live(b)) Send(b, "Update");
                foreach (var b in list) if (b.started && Live(b)) Send(b, "LateUpdate");
                GUI.BeginFrame();
                foreach (var b in list) if (b.started && Live(b)) Send(b, "OnGUI");
            }
            finally
            {
                inFrame = false;
                foreach (var p in pendingDestroy.ToArray())
                    if (p.due <= Time.time) { pendingDestroy.Remove(p); Object.DestroyNow(p.obj); }
            }
        }

        public static void Reset()
        {
            pendingDestroy.Clear();
            foreach (var go in GameObject.all.Where(g => g.transform.parent == null).ToArray()) Object.DestroyNow(go);
            GameObject.all.Clear(); behaviours.Clear(); touching.Clear();
            Time.Reset(); Input.ResetAll(); Physics.ResetAll(); AssetBundle.UnloadAllAssetBundles(true);
            Cursor.visible = false; Cursor.lockState = CursorLockMode.Locked;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedUnscaledTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// This advances by fixedDeltaTime per Step rather than following the real clock as in
        /// Unity, so it stands still between steps.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; internal set; }
        internal static void Advance()
        {
            frameCount++;
            unscaledDeltaTime = fixedDeltaTime; unscaledTime += unscaledDeltaTime; fixedUnscaledTime = unscaledTime;
            deltaTime = fixedDeltaTime * timeScale; time += deltaTime; fixedTime = time;
        }
        internal static void Reset() { time = deltaTime = unscaledTime = unscaledDeltaTime = fixedTime = fixedUnscaledTime = 0f; frameCount = 0; timeScale = 1f; fixedDeltaTime = 1f / 60f; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> next = new HashSet<KeyCode>(), held = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        static Vector2 nextScroll;
        public static Vector2 mouseScrollDelta { get; private set; }
        public static Vector3 mousePosition { get; private set; }

        public static void SetKey(KeyCode key, bool down) { if (down) next.Add(key); else next.Remove(key); }
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);
        public static void SetScroll(Vector2 delta) => nextScroll += delta;
        public static void SetMousePosition(Vector3 p) => mousePosition = p;
        internal static void BeginFrame()
        {
            before.Clear(); before.UnionWith(held);
            held.Clear(); held.UnionWith(next);
            mouseScrollDelta = nextScroll; nextScroll = Vector2.zero;
        }
        internal static void ResetAll() { next.Clear(); held.Clear(); before.Clear(); nextScroll = mouseScrollDelta = Vector2.zero; mousePosition = Vector3.zero; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !before.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !held.Contains(key) && before.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => held.Any(k => !before.Contains(k));
    }

    public enum CursorLockMode { None = 0, Locked = 1 }
    public static class Cursor
    {
        // The game hides and locks the cursor during play; menus show it. The stand-in starts in play.
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
    }

    public static class Screen
    {
        /// <summary>
        /// These are fixed, writable values here; in Unity width, height and dpi are read-only and
        /// come from the real display.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi { get; set; } = 96f;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// These are fixed, writable device values; Unity reports the real device and does not
        /// allow them to be set.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
        public static string graphicsDeviceName { get; set; } = "Stand-in device";
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }
}
