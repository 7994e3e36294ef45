// Stand-in for the engine's frame loop, time, input and log, plus host controls for the example and tests (no real engine here).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static partial class Host
    {
        public static readonly List<string> Output = new List<string>();
        public static readonly List<string> Log = new List<string>();
        public static readonly List<Exception> Errors = new List<Exception>();
        internal static readonly List<(float at, Object obj)> delayedDestroys = new List<(float, Object)>();
        static readonly HashSet<KeyCode> pendingKeys = new HashSet<KeyCode>();
        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();

        public static void Print(string line) => Output.Add(line);

        public static void PressKey(KeyCode key) => pendingKeys.Add(key);

        // Unloads the scene: destroys every object and forgets input, output and errors.
        public static void Reset()
        {
            foreach (var go in GameObject.live.ToArray())
                if (go && go.transform.parent == null) Object.DestroyImmediate(go);
            delayedDestroys.Clear();
            pendingKeys.Clear();
            Input.keysDown.Clear();
            Input.keysHeld.Clear();
            Array.Clear(Input.mouseHeld, 0, Input.mouseHeld.Length);
            Output.Clear();
            Errors.Clear();
        }

        public static void SetMouseButton(int button, bool held)
        {
            if (held && !Input.mouseHeld[button]) Input.mouseDown[button] = true;
            if (!held && Input.mouseHeld[button]) Input.mouseUp[button] = true;
            Input.mouseHeld[button] = held;
        }

        public static void RunFrame(float dt = 1f / 60f)
        {
            Time.unscaledDeltaTime = dt;
            // deltaTime is not capped here, unlike Unity's Time.maximumDeltaTime, so a 10-second
            // frame from a long wait gives a 10-second deltaTime.
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.frameCount++;
            GL.NewFrame();
            Input.keysDown.UnionWith(pendingKeys);
            Input.keysHeld.UnionWith(pendingKeys);
            pendingKeys.Clear();

            var behaviours = new List<MonoBehaviour>();
            foreach (var go in GameObject.live.ToArray())
                if (go.activeInHierarchy)
                    foreach (var c in go.components) if (c is MonoBehaviour mb) behaviours.Add(mb);
            foreach (var mb in behaviours)
                if (mb && mb.isActiveAndEnabled && !mb.started) { mb.started = true; Call(mb, "Start"); }
            foreach (var mb in behaviours) if (mb && mb.isActiveAndEnabled) Call(mb, "Update");
            foreach (var mb in behaviours) if (mb && mb.isActiveAndEnabled) Call(mb, "LateUpdate");

            foreach (var d in delayedDestroys.ToArray())
                if (d.at <= Time.time) { delayedDestroys.Remove(d); Object.DestroyImmediate(d.obj); }

            if (Camera.onPostRender != null)
                foreach (var cam in Object.FindObjectsOfType<Camera>())
                    if (cam.enabled) try { Camera.onPostRender(cam); } catch (Exception e) { Report(e); }

            // A key pressed this frame is also dropped from the held set, so GetKey is true for
            // that frame only, whereas in Unity it stays true until the key is released.
            foreach (var k in Input.keysDown) Input.keysHeld.Remove(k);
            Input.keysDown.Clear();
            Array.Clear(Input.mouseDown, 0, Input.mouseDown.Length);
            Array.Clear(Input.mouseUp, 0, Input.mouseUp.Length);
        }

        // A press holds the left mouse button (Input.GetMouseButton(0)) until PointerUp releases it.
        public static bool PointerDown(GameObject target, Vector2 localPoint)
        {
            SetMouseButton(0, true);
            return SendPointer<IPointerDownHandler>(target, localPoint, (h, e) => h.OnPointerDown(e));
        }
        public static bool PointerUp(GameObject target)
        {
            SetMouseButton(0, false);
            return SendPointer<IPointerUpHandler>(target, Vector2.zero, (h, e) => h.OnPointerUp(e));
        }

        static bool SendPointer<T>(GameObject target, Vector2 localPoint, Action<T, PointerEventData> send)
        {
            if (!target || !target.activeInHierarchy) return false;
            var rt = target.transform as RectTransform;
            var ev = new PointerEventData(null)
            {
                button = PointerEventData.InputButton.Left,
                position = rt != null ? RectTransformUtility.LocalToScreen(rt, localPoint) : localPoint,
                pointerPress = target,
            };
            for (var tr = target.transform; tr != null; tr = tr.parent)
            {
                bool handled = false;
                foreach (var c in tr.gameObject.components)
                    if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) { send(h, ev); handled = true; }
                if (handled) return true;
            }
            return false;
        }

        internal static void Call(object target, string method)
        {
            var key = (target.GetType(), method);
            if (!methodCache.TryGetValue(key, out var mi))
            {
                for (var t = target.GetType(); t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methodCache[key] = mi;
            }
            if (mi == null) return;
            try { mi.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(e.InnerException); }
        }

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Log.Add("[Exception] " + e);
            System.Console.Error.WriteLine(e);
        }
    }

    public static partial class Time
    {
        public static float time, deltaTime, unscaledTime, unscaledDeltaTime, realtimeSinceStartup;
        public static float timeScale = 1f;
        public static int frameCount;
    }

    public static partial class Input
    {
        internal static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>(), keysHeld = new HashSet<KeyCode>();
        internal static readonly bool[] mouseHeld = new bool[7], mouseDown = new bool[7], mouseUp = new bool[7];
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static bool GetKey(KeyCode key) => keysHeld.Contains(key);
        public static bool GetMouseButton(int button) => mouseHeld[button];
        public static bool GetMouseButtonDown(int button) => mouseDown[button];
    }

    public static partial class Random
    {
        /// <summary>
        /// A fixed seed makes every run draw the same numbers, unlike Unity, which seeds
        /// differently at each launch; since NextDouble stays below 1, Range never returns
        /// maxInclusive, which Unity's float Range can.
        /// </summary>
        static System.Random rng = new System.Random(12345);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }
}
