// Plain stand-in for the Unity engine: keyboard and mouse state (Input), IMGUI events (Event),
// key codes and the screen size.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Ignore = 11, Used = 12
    }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080 here, unlike Unity, which reports the current
        /// window or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), nextDown = new HashSet<KeyCode>();
        internal static readonly List<Event> queued = new List<Event>();
        internal static readonly List<Collider2D> clicked = new List<Collider2D>();

        public static Vector3 mousePosition { get; internal set; }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        /// <summary>The pointer in IMGUI coordinates: y runs down from the top.</summary>
        internal static Vector2 GuiPointer => new Vector2(mousePosition.x, Screen.height - mousePosition.y);

        internal static void Reset()
        {
            held.Clear(); down.Clear(); nextDown.Clear();
            queued.Clear(); clicked.Clear();
            mousePosition = Vector3.zero;
        }

        internal static void Press(KeyCode key)
        {
            if (held.Add(key)) nextDown.Add(key);
            Queue(key, true);
        }

        internal static void Release(KeyCode key)
        {
            held.Remove(key);
            Queue(key, false);
        }

        /// <summary>A key's event, or a mouse button's (which carries no key code).</summary>
        static void Queue(KeyCode key, bool pressed)
        {
            bool mouse = key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6;
            queued.Add(new Event
            {
                type = mouse ? (pressed ? EventType.MouseDown : EventType.MouseUp) : (pressed ? EventType.KeyDown : EventType.KeyUp),
                keyCode = mouse ? KeyCode.None : key,
                button = mouse ? key - KeyCode.Mouse0 : 0,
                mousePosition = GuiPointer
            });
        }

        internal static void Point(Vector2 screen)
        {
            mousePosition = new Vector3(screen.x, screen.y, 0f);
            queued.Add(new Event { type = EventType.MouseMove, mousePosition = GuiPointer });
        }

        internal static void Scroll(int notches)
        {
            for (int i = 0; i < System.Math.Abs(notches); i++)
                queued.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, notches > 0 ? -3f : 3f), mousePosition = GuiPointer });
        }

        /// <summary>Makes the input given since the last frame this frame's, and delivers its events.</summary>
        internal static void BeginFrame()
        {
            down.Clear(); down.UnionWith(nextDown); nextDown.Clear();
            Event[] events = queued.ToArray();
            queued.Clear();
            foreach (Event e in events) Engine.SendGui(e);
            Collider2D[] hits = clicked.ToArray();
            clicked.Clear();
            foreach (Collider2D hit in hits)
                if (hit != null) hit.gameObject.SendMessage("OnMouseDown", null, SendMessageOptions.DontRequireReceiver);
        }
    }

    /// <summary>
    /// Fewer key codes exist here than in Unity, which also has joystick buttons and further keys.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263,
        Keypad8 = 264, Keypad9 = 265, KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329
    }
}
