// Stand-in for Unity's player loop (Host: frame loop, messages, output sink) plus Time, Input, KeyCode and Screen (written from the mod's calls).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class Host
    {
        public static readonly List<string> Lines = new List<string>();
        public static event Action<string> Printed;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal sealed class Timer { internal string method; internal float at; }

        public static void Print(string line) { Lines.Add(line); Printed?.Invoke(line); }
        internal static void LogException(Exception e)
        {
            while ((e is TargetInvocationException || e is TypeInitializationException) && e.InnerException != null) e = e.InnerException;
            string frame = e.StackTrace?.Split('\n').FirstOrDefault()?.Trim();
            Print("[Error  : Unity] " + e.GetType().Name + ": " + e.Message + (frame != null ? " " + frame : ""));
        }

        // The most derived declaration of a parameterless message, any access level, base classes included.
        static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = m;
        }
        internal static object Send(MonoBehaviour b, string name)
        {
            MethodInfo m = Message(b.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(b, null); }
            catch (Exception e) { LogException(e); return null; }
        }

        internal static void Register(Component c) { if (c is MonoBehaviour mb) behaviours.Add(mb); else if (c is Collider col) colliders.Add(col); }

        // Brings every component under go in line with its active state: Awake once, then OnEnable / OnDisable.
        internal static void Refresh(GameObject go)
        {
            if (go == null || go.destroyed) return;
            bool active = go.activeInHierarchy;
            foreach (Component c in go.components.ToArray())
            {
                if (c.destroyed || !(c is Behaviour b)) continue;
                var mb = b as MonoBehaviour;
                if (active && !b.awoken) { b.awoken = true; if (mb != null) Send(mb, "Awake"); }
                if (c.destroyed || go.destroyed) return;
                bool on = active && b.enabled && b.awoken;
                if (on && !b.on) { b.on = true; if (mb != null) Send(mb, "OnEnable"); }
                else if (!on && b.on) { b.on = false; if (mb != null) { if (!active) mb.StopAllCoroutines(); Send(mb, "OnDisable"); } }
            }
            foreach (Transform child in go.transform.children.ToArray()) Refresh(child.gameObject);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) if (!(c is Transform)) DestroyNow(c);
                go.destroyed = go.transform.destroyed = true;
                go.transform.parent?.children.Remove(go.transform);
                objects.Remove(go);
            }
            else if (obj is Component c && !(c is Transform))
            {
                if (c is Behaviour b)
                {
                    var mb = b as MonoBehaviour;
                    if (b.on) { b.on = false; if (mb != null) Send(mb, "OnDisable"); }
                    if (mb != null) { mb.StopAllCoroutines(); mb.CancelInvoke(); if (b.awoken) Send(mb, "OnDestroy"); behaviours.Remove(mb); }
                }
                if (c is Collider col) colliders.Remove(col);
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else if (!(obj is Component)) obj.destroyed = true;
        }

        static void Each(string message)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
                if (b.on && !b.destroyed && b.started) Send(b, message);
        }

        static void RunStarts()
        {
            for (bool again = true; again;)
            {
                again = false;
                foreach (MonoBehaviour b in behaviours.ToArray())
                {
                    if (!b.on || b.started || b.destroyed) continue;
                    b.started = again = true;
                    if (Send(b, "Start") is System.Collections.IEnumerator routine && b.on) b.StartCoroutine(routine);
                }
            }
        }

        static void RunTimers()
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.destroyed || !b.gameObject.activeInHierarchy) continue;
                foreach (Coroutine c in b.coroutines.ToArray()) c.Step();
                foreach (Timer t in b.invokes.ToArray())
                {
                    if (Time.time < t.at || b.destroyed || !b.invokes.Contains(t)) continue;
                    b.invokes.Remove(t);
                    MethodInfo m = null;
                    for (Type type = b.GetType(); m == null && type != null; type = type.BaseType)
                        m = type.GetMethod(t.method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m == null) { Print("Trying to Invoke method: " + b.GetType().Name + "." + t.method + " couldn't be called."); continue; }
                    try { m.Invoke(b, null); } catch (Exception e) { LogException(e); }
                }
            }
        }

        // One frame: Start, fixed steps (FixedUpdate then physics), Update, coroutines and Invoke, LateUpdate, OnGUI, then Destroy.
        public static void Step(float dt = 0.05f)
        {
            Time.frameTime += dt; Time.frameDelta = dt; Time.unscaled += dt; Time.frameCount++;
            Input.BeginFrame();
            RunStarts();
            // Every fixed step that fits into the frame runs, with no cap, so a large dt runs many
            // FixedUpdate calls; Unity limits that catch-up with Time.maximumDeltaTime.
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.frameTime + 1e-4f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixed = true;
                try { Each("FixedUpdate"); Physics.Simulate(Time.fixedDeltaTime); }
                finally { Time.inFixed = false; }
            }
            Each("Update");
            RunTimers();
            Each("LateUpdate");
            GUI.BeginFrame();
            try { Each("OnGUI"); } finally { GUI.EndFrame(); }
            while (destroyQueue.Count > 0)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        // The game window gains or loses focus: OnApplicationFocus(bool) on every active behaviour.
        public static void Focus(bool hasFocus)
        {
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (!b.on || b.destroyed) continue;
                MethodInfo m = null;
                for (Type t = b.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod("OnApplicationFocus", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { typeof(bool) }, null);
                try { m?.Invoke(b, new object[] { hasFocus }); } catch (Exception e) { LogException(e); }
            }
        }

        public static void Run(float seconds, float dt = 0.05f) { for (float t = 0; t < seconds - 1e-4f; t += dt) Step(dt); }

        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) if (!go.destroyed && go.transform.parent == null) DestroyNow(go);
            foreach (GameObject go in objects.ToArray()) DestroyNow(go);
            objects.Clear(); behaviours.Clear(); colliders.Clear(); destroyQueue.Clear();
            Input.Clear(); Physics.Clear(); Lines.Clear();
            Random.rng = new System.Random(1234);
        }
    }

    public static partial class Time
    {
        internal static float frameTime, frameDelta, fixedTime, unscaled;
        internal static bool inFixed;
        public static float fixedDeltaTime = 0.02f;
        internal static int frameCount;
        public static float time => inFixed ? fixedTime : frameTime;
        public static float deltaTime => inFixed ? fixedDeltaTime : frameDelta;
        /// <summary>
        /// There is no timeScale here, so unscaledTime always advances by the same dt as time,
        /// unlike Unity, where time scales and unscaledTime does not.
        /// </summary>
        public static float unscaledTime => unscaled;
        /// <summary>
        /// This only moves once per Step, by that frame's dt, unlike Unity, where
        /// realtimeSinceStartup follows the real clock and changes within a frame.
        /// </summary>
        public static float realtimeSinceStartup => unscaled;
    }

    public static partial class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>(), released = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> framePressed = new HashSet<KeyCode>(), frameReleased = new HashSet<KeyCode>();
        public static Vector3 mousePosition;

        public static void SetKey(KeyCode key, bool down)
        {
            if (down && held.Add(key)) pressed.Add(key);
            else if (!down && held.Remove(key)) released.Add(key);
        }
        internal static void BeginFrame()
        {
            framePressed.Clear(); framePressed.UnionWith(pressed); pressed.Clear();
            frameReleased.Clear(); frameReleased.UnionWith(released); released.Clear();
        }
        internal static void Clear() { held.Clear(); pressed.Clear(); released.Clear(); framePressed.Clear(); frameReleased.Clear(); mousePosition = Vector3.zero; }

        public static bool GetKey(KeyCode key) => held.Contains(key) || framePressed.Contains(key) && frameReleased.Contains(key);
        public static bool GetKeyDown(KeyCode key) => framePressed.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static partial class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 and writable in this stub, unlike Unity, whose Screen.width and
        /// height are read-only and report the actual window size.
        /// </summary>
        public static int width = 1920, height = 1080;
    }
}
