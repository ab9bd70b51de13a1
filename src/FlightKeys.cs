using UnityEngine;

// A small polled keyboard latch for live flight controls.
//
// Unity's Input.GetKeyDown is read once per frame and misses a key that is
// pressed and released between two reads. This collector is fed from the IMGUI
// event path: a press of a key is latched until it is consumed, and the held
// state follows the key down and key up events.
public static class FlightKeys
{
    /// <summary>
    /// Indexed by KeyCode value, and codes at or above 512 (joystick buttons) are ignored.
    /// </summary>
    private static readonly bool[] held = new bool[512];
    private static readonly bool[] pressed = new bool[512];
    private static bool click;
    private static int scroll;
    private static Vector2 pointer;
    private static bool hasPointer;

    public static Vector2 Pointer { get { return pointer; } }
    public static bool HasPointer { get { return hasPointer; } }

    /// <summary>
    /// Clears the statics when domain reload is off, so no state leaks from the last play session.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Application.focusChanged -= OnFocusChanged;
        System.Array.Clear(held, 0, held.Length);
        System.Array.Clear(pressed, 0, pressed.Length);
        click = false;
        scroll = 0;
        hasPointer = false;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void HookFocus()
    {
        // The unsubscribe first keeps a repeated hook from adding a second handler.
        Application.focusChanged -= OnFocusChanged;
        Application.focusChanged += OnFocusChanged;
    }

    // true while the key is down
    public static bool Held(KeyCode key)
    {
        int code = (int)key;
        // Code 0 is KeyCode.None and is never reported as held.
        return code > 0 && code < held.Length && held[code];
    }

    // true once per physical press, until it is read
    public static bool ConsumePress(KeyCode key)
    {
        int code = (int)key;
        if (code <= 0 || code >= pressed.Length || !pressed[code])
            return false;
        pressed[code] = false;
        return true;
    }

    // a primary-button press, latched until it is read
    public static bool ConsumeClick()
    {
        if (!click)
            return false;
        click = false;
        return true;
    }

    // net wheel steps since the last read: up counts +1, down -1 (0 = none)
    public static int ConsumeScroll()
    {
        // Returns the net count, so one step up and one step down in the same frame give 0.
        int steps = scroll;
        scroll = 0;
        return steps;
    }

    /// <summary>
    /// Meant to be called for each IMGUI event, such as from OnGUI. Every event also moves the
    /// pointer, keys or not.
    /// </summary>
    public static void Note(Event e)
    {
        if (e == null)
            return;

        // IMGUI y is top-down, InputManager y is bottom-up
        Vector2 latest = e.mousePosition;
        // For example, with a 1080 px screen, IMGUI y 0 (top) becomes 1080.
        latest.y = Screen.height - latest.y;
        pointer = latest;
        hasPointer = true;

        // Button 0 is the primary button, and only MouseDown latches a click, not MouseUp.
        if (e.type == EventType.MouseDown && e.button == 0)
            click = true;

        if (e.type == EventType.ScrollWheel)
        {
            // A negative IMGUI delta.y means the wheel turned up, so it counts as +1.
            if (e.delta.y < 0f)
                scroll += 1;
            else if (e.delta.y > 0f)
                scroll -= 1;
        }

        int code = (int)e.keyCode;
        // Mouse and scroll events carry keyCode None and stop here.
        if (code <= 0 || code >= held.Length)
            return;

        if (e.type == EventType.KeyDown)
        {
            // a repeat while held is not a new press
            if (!held[code])
                pressed[code] = true;
            Set(code, true);
        }
        else if (e.type == EventType.KeyUp)
        {
            Set(code, false);
        }
    }

    private static void OnFocusChanged(bool focused)
    {
        // losing focus swallows the key up, so a held key would stay true for ever
        if (!focused)
        {
            // The pointer is kept, as it stays valid while focus is gone.
            System.Array.Clear(held, 0, held.Length);
            System.Array.Clear(pressed, 0, pressed.Length);
            click = false;
            scroll = 0;
        }
    }

    private static void Set(int index, bool down)
    {
        held[index] = down;
    }
}
