// Stands in for the engine (UnityEngine): the frame loop and its host controls (StandIn), Time, Input,
// Cursor, Screen, Debug and KeyCode.
// A plain stand-in written for the mod's stand-in; it is not the real engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Host-facing engine control: one Frame call is one frame; input is queued before it.
    public static class StandIn
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static int created;
        static readonly List<KeyValuePair<Object, float>> destroyLater = new List<KeyValuePair<Object, float>>();
        // Assets the game makes once per process (not game objects); Reset spares them.
        static readonly HashSet<Object> kept = new HashSet<Object>();
        static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        static readonly string[] MessageNames = { "Awake", "Start", "Update", "LateUpdate", "OnGUI", "OnDisable", "OnDestroy" };

        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> pendingDown = new HashSet<KeyCode>(), pendingUp = new HashSet<KeyCode>();
        static readonly List<Event> queued = new List<Event>();
        internal static Vector2 mouse;
        static int dragButton;

        public static readonly List<string> Log = new List<string>();
        public static event Action<string> Logged;
        public static readonly List<string> Sounds = new List<string>();
        public static IReadOnlyList<DrawnControl> Drawn { get; private set; } = new List<DrawnControl>();

        // Advances time, applies the queued input, runs Start/Update/LateUpdate, then one OnGUI pass per
        // queued event and a Repaint pass, then the delayed destroys that are due.
        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.elapsed += deltaTime;
            down.Clear(); up.Clear();
            foreach (KeyCode k in pendingDown) { down.Add(k); held.Add(k); }
            foreach (KeyCode k in pendingUp) { up.Add(k); held.Remove(k); }
            pendingDown.Clear(); pendingUp.Clear();

            MonoBehaviour[] all = behaviours.ToArray();
            foreach (MonoBehaviour b in all) if (b.isActiveAndEnabled) Run(b, null);
            foreach (MonoBehaviour b in all) Run(b, "Update");
            foreach (MonoBehaviour b in behaviours.ToArray()) Run(b, "LateUpdate");

            Event[] events = queued.ToArray(); queued.Clear();
            foreach (Event e in events) GuiPass(e, null);
            List<DrawnControl> drawn = new List<DrawnControl>();
            GuiPass(new Event { type = EventType.Repaint, screenPosition = mouse }, drawn);
            Drawn = drawn;

            foreach (KeyValuePair<Object, float> d in destroyLater.ToArray())
                if (d.Value <= Time.time) { destroyLater.Remove(d); d.Key.DestroyNow(); }
        }

        // Lower GUI.depth is in front: it sees events first and is painted last.
        static void GuiPass(Event e, List<DrawnControl> drawn)
        {
            List<MonoBehaviour> gui = new List<MonoBehaviour>();
            foreach (MonoBehaviour b in behaviours) if (Find(b.GetType(), "OnGUI") != null) gui.Add(b);
            gui.Sort((a, b) => a.guiDepth != b.guiDepth ? b.guiDepth.CompareTo(a.guiDepth) : a.creation.CompareTo(b.creation));
            if (drawn == null) gui.Reverse();
            Event.current = e;
            foreach (MonoBehaviour b in gui)
            {
                if (!b.isActiveAndEnabled) continue;
                GUI.Begin(b, drawn);
                Run(b, "OnGUI");
                b.guiDepth = GUI.depth;
                GUI.Begin(null, null);
            }
            Event.current = null;
        }

        static void Run(MonoBehaviour b, string message)
        {
            if (!b.isActiveAndEnabled) return;
            if (!b.started) { b.started = true; Send(b, "Start"); }
            if (message != null && b.isActiveAndEnabled) Send(b, message);
        }

        internal static void Register(MonoBehaviour b) { b.creation = created++; behaviours.Add(b); }
        internal static void Unregister(MonoBehaviour b) { behaviours.Remove(b); }
        internal static void DestroyLater(Object obj, float t) { destroyLater.Add(new KeyValuePair<Object, float>(obj, Time.time + t)); }

        // Calls the message method (any visibility, inherited included); an exception is logged as an error.
        internal static void Send(MonoBehaviour b, string message)
        {
            MethodInfo m = Find(b.GetType(), message);
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        static MethodInfo Find(Type type, string message)
        {
            Dictionary<string, MethodInfo> map;
            if (!messages.TryGetValue(type, out map))
            {
                map = new Dictionary<string, MethodInfo>();
                const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                foreach (string name in MessageNames)
                    for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    {
                        MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                        if (m != null) { map[name] = m; break; }
                    }
                messages[type] = map;
            }
            MethodInfo found;
            return map.TryGetValue(message, out found) ? found : null;
        }

        // Input for the next frame. GUI positions: top-left origin, screen pixels.
        public static void KeyDown(KeyCode key)
        {
            pendingDown.Add(key);
            Queue(new Event { type = EventType.KeyDown, keyCode = key });
        }
        public static void KeyUp(KeyCode key)
        {
            pendingUp.Add(key);
            Queue(new Event { type = EventType.KeyUp, keyCode = key });
        }
        public static void MouseDown(int button, Vector2 guiPos, bool shift = false, bool control = false)
        {
            pendingDown.Add(KeyCode.Mouse0 + button); dragButton = button; mouse = guiPos;
            Queue(new Event { type = EventType.MouseDown, button = button, shift = shift, control = control });
        }
        public static void MouseDrag(Vector2 guiPos)
        {
            Vector2 delta = guiPos - mouse; mouse = guiPos;
            Queue(new Event { type = EventType.MouseDrag, button = dragButton, delta = delta });
        }
        public static void MouseUp(int button, Vector2 guiPos, bool shift = false, bool control = false)
        {
            pendingUp.Add(KeyCode.Mouse0 + button); mouse = guiPos;
            Queue(new Event { type = EventType.MouseUp, button = button, shift = shift, control = control });
        }
        public static void Scroll(Vector2 guiPos, float delta)
        {
            mouse = guiPos;
            Queue(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, delta) });
        }
        // Each character becomes a KeyDown event carrying it, typed into the focused TextField.
        public static void TypeText(string text)
        {
            foreach (char c in text ?? "") Queue(new Event { type = EventType.KeyDown, character = c });
        }
        static void Queue(Event e)
        {
            e.screenPosition = mouse;
            e.shift |= held.Contains(KeyCode.LeftShift) || held.Contains(KeyCode.RightShift) || pendingDown.Contains(KeyCode.LeftShift);
            e.control |= held.Contains(KeyCode.LeftControl) || held.Contains(KeyCode.RightControl) || pendingDown.Contains(KeyCode.LeftControl);
            queued.Add(e);
        }

        internal static void Write(string prefix, object message)
        {
            string line = prefix + (message == null ? "Null" : message.ToString());
            Log.Add(line);
            Action<string> handler = Logged;
            if (handler != null) handler(line);
        }

        // An asset made once per process (e.g. the game's UI atlases and their textures) outlives Reset.
        public static void KeepAcrossReset(Object asset) { if (asset != null) kept.Add(asset); }

        // Destroys every object but the kept assets and clears input, log, sounds and the drawn list; the
        // cursor is locked and hidden again and Random is seeded with 0. Time keeps running, as it does in one process.
        public static void Reset()
        {
            for (int round = 0; round < 5 && Object.Live.Count > kept.Count; round++)
            {
                // Newest first, so what was made later (e.g. a window) goes while what it uses still lives.
                Object[] live = Object.Live.ToArray();
                for (int i = live.Length - 1; i >= 0; i--)
                {
                    GameObject go = live[i] as GameObject;
                    if (go != null && go.transform.parent == null) go.DestroyNow();
                }
                foreach (Object o in Object.Live.ToArray()) if (!kept.Contains(o)) o.DestroyNow();
            }
            behaviours.Clear(); destroyLater.Clear();
            held.Clear(); down.Clear(); up.Clear(); pendingDown.Clear(); pendingUp.Clear(); queued.Clear();
            mouse = Vector2.zero; dragButton = 0;
            Log.Clear(); Sounds.Clear(); Drawn = new List<DrawnControl>();
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            GUI.Begin(null, null); GUI.FocusControl(null);
            RenderTexture.active = null;
            Random.InitState(0);
        }
    }

    public static class Time
    {
        // Kept as a double so a long run of frames adds up exactly; read as float, as the engine gives it.
        internal static double elapsed;
        public static float time { get { return (float)elapsed; } }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get { return (float)elapsed; } }
        public static float realtimeSinceStartup { get { return (float)elapsed; } }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) { return StandIn.held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return StandIn.down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return StandIn.up.Contains(key); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
        public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }
        // Bottom-left origin, as the engine reports it.
        public static Vector3 mousePosition { get { return new Vector3(StandIn.mouse.x, Screen.height - StandIn.mouse.y, 0f); } }
    }

    public enum CursorLockMode { None, Locked, Confined }

    // Starts locked and hidden, as in play.
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    // Lines go to StandIn.Log (and StandIn.Logged), prefixed "", "WARN " or "ERROR ".
    public static class Debug
    {
        public static void Log(object message) { StandIn.Write("", message); }
        public static void LogWarning(object message) { StandIn.Write("WARN ", message); }
        public static void LogError(object message) { StandIn.Write("ERROR ", message); }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }
}
