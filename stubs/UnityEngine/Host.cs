// Stand-in for Unity's player loop, Time and Input, plus the host-facing Host class that runs frames and sends pointer events.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public static class Host
    {
        static List<string> lastGui = new List<string>();
        static PointerEventData press;

        public static IReadOnlyList<string> GuiDrawn => lastGui;
        public static IEnumerable<GameObject> Objects => Scene.gameObjects.Where(g => !g.destroyed).ToList();

        public static void Frame(float deltaTime)
        {
            Time.frames++;
            Time.udt = deltaTime; Time.ut += deltaTime; Time.realT += deltaTime;
            Time.dt = deltaTime * Time.timeScale; Time.t += Time.dt;
            foreach (MonoBehaviour mb in Scene.Behaviours()) Start(mb);
            Time.inFixed = true;
            // Nothing caps the catch-up here, so a large deltaTime runs every FixedUpdate step
            // that fits, whereas Unity limits this with Time.maximumDeltaTime.
            while (Time.fixedDeltaTime > 0f && Time.fixedT + Time.fixedDeltaTime <= Time.t)
            {
                Time.fixedT += Time.fixedDeltaTime;
                foreach (MonoBehaviour mb in Scene.Behaviours()) if (Scene.Runs(mb)) { Start(mb); Scene.Send(mb, "FixedUpdate"); }
            }
            Time.inFixed = false;
            foreach (MonoBehaviour mb in Scene.Behaviours()) if (Scene.Runs(mb)) { Start(mb); Scene.Send(mb, "Update"); }
            Scene.RunCoroutines();
            foreach (MonoBehaviour mb in Scene.Behaviours()) if (Scene.Runs(mb)) Scene.Send(mb, "LateUpdate");
            UI.Graphic.RebuildDirty();
            GUI.drawn = new List<string>();
            // OnGUI runs once per frame here, whereas Unity calls it at least twice, for layout
            // and repaint, and again for each input event.
            foreach (MonoBehaviour mb in Scene.Behaviours()) if (Scene.Runs(mb)) Scene.Send(mb, "OnGUI");
            lastGui = GUI.drawn;
            Scene.ProcessDestroys();
            Input.EndFrame();
        }
        static void Start(MonoBehaviour mb)
        {
            if (mb.started || !Scene.Runs(mb)) return;
            mb.started = true;
            if (Scene.Send(mb, "Start") is System.Collections.IEnumerator e) mb.StartCoroutine(e);
        }

        public static void Reset()
        {
            foreach (GameObject g in Scene.gameObjects.Where(g => g.tr.parentT == null).ToArray()) Scene.DestroyNow(g);
            foreach (Object a in Scene.assets.Values.ToArray()) Scene.DestroyNow(a);
            Scene.gameObjects.Clear(); Scene.assets.Clear(); Scene.pendingDestroy.Clear(); Scene.coroutines.Clear();
            Time.Reset(); Input.Reset(); GUI.Reset(); UI.Graphic.dirty.Clear();
            EventSystem.current = null; GUIUtility.systemCopyBuffer = ""; Application.focused = true;
            press = null;
            Random.state = default; // each run draws the same sequence
        }

        static PointerEventData Data(Vector2 position) => new PointerEventData(EventSystem.current)
        {
            position = position, button = PointerEventData.InputButton.Left, pointerId = -1, eligibleForClick = true,
        };
        // Sends to every active handler on the first object (from target up through its parents) that has one.
        internal static GameObject Execute<T>(GameObject target, Action<T> call) where T : IEventSystemHandler
        {
            for (Transform t = target ? target.transform : null; t != null; t = t.parentT)
            {
                T[] handlers = t.go.comps.OfType<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToArray();
                if (handlers.Length == 0 || !t.go.activeInHierarchy) continue;
                foreach (T h in handlers)
                {
                    try { call(h); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                return t.go;
            }
            return null;
        }

        public static void PointerDown(GameObject target, Vector2 position)
        {
            press = Data(position);
            GameObject pressed = Execute<IPointerDownHandler>(target, h => h.OnPointerDown(press));
            press.pointerPress = pressed ?? GetHandler<IPointerClickHandler>(target);
            press.pointerDrag = GetHandler<IDragHandler>(target);
            if (press.pointerDrag != null) Execute<IInitializePotentialDragHandler>(press.pointerDrag, h => h.OnInitializePotentialDrag(press));
        }
        public static void PointerUp(GameObject target, Vector2 position)
        {
            PointerEventData e = press ?? Data(position);
            e.position = position;
            Execute<IPointerUpHandler>(e.pointerPress ?? target, h => h.OnPointerUp(e));
            GameObject click = GetHandler<IPointerClickHandler>(target);
            // Each press gets fresh data and pointerPress is cleared after the click, so
            // clickCount is always 1 here, whereas Unity counts repeat clicks on the same object
            // within 0.3 seconds.
            if (click != null && click == e.pointerPress && e.eligibleForClick) { e.clickCount++; Execute<IPointerClickHandler>(click, h => h.OnPointerClick(e)); }
            e.pointerPress = null;
            if (!e.dragging) press = null;
        }
        public static void BeginDrag(GameObject target, Vector2 position)
        {
            PointerEventData e = press ??= Data(position);
            e.position = position; e.dragging = true;
            GameObject drag = Execute<IBeginDragHandler>(target, h => h.OnBeginDrag(e));
            e.pointerDrag = drag ?? GetHandler<IDragHandler>(target);
            if (e.pointerPress != null && e.pointerPress != e.pointerDrag) e.eligibleForClick = false;
        }
        public static void Drag(GameObject target, Vector2 position)
        {
            PointerEventData e = press ??= Data(position);
            e.position = position;
            Execute<IDragHandler>(target, h => h.OnDrag(e));
        }
        static GameObject GetHandler<T>(GameObject target)
        {
            for (Transform t = target ? target.transform : null; t != null; t = t.parentT)
                if (t.go.activeInHierarchy && t.go.comps.Any(c => c is T && (!(c is Behaviour b) || b.isActiveAndEnabled))) return t.go;
            return null;
        }
    }

    public static class Time
    {
        internal static float t, dt, udt, ut, fixedT, realT;
        internal static int frames;
        internal static bool inFixed;
        public static float time => inFixed ? fixedT : t;
        public static float deltaTime => inFixed ? fixedDeltaTime : dt;
        public static float unscaledTime => ut;
        public static float unscaledDeltaTime => udt;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => frames;
        internal static void Reset() { t = dt = udt = ut = fixedT = realT = 0f; frames = 0; inFixed = false; fixedDeltaTime = 0.02f; timeScale = 1f; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();

        // Host side: a key going down (or up) shows in GetKeyDown (GetKeyUp) during the next frame only.
        public static void SetKey(KeyCode key, bool held)
        {
            if (held && Input.held.Add(key)) down.Add(key);
            else if (!held && Input.held.Remove(key)) up.Add(key);
        }
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);

        internal static void EndFrame() { down.Clear(); up.Clear(); mouseScrollDelta = Vector2.zero; }
        internal static void Reset() { held.Clear(); EndFrame(); mousePosition = Vector3.zero; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim, DoubleQuote, Hash, Dollar, Percent, Ampersand, Quote, LeftParen, RightParen, Asterisk, Plus, Comma, Minus, Period, Slash,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon, Less, Equals, Greater, Question, At,
        LeftBracket = 91, Backslash, RightBracket, Caret, Underscore, BackQuote,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe, RightCurlyBracket, Tilde, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312,
        AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }
}
