// Part of the stand-in for the Unity engine (not Unity): Input. Nothing is pressed unless a caller sets it through the
// stand-in (Input.PressKey / HoldKey / ReleaseKey / SetMousePosition / SetTouches); one-frame states clear each frame.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only a subset of Unity's key codes; each listed one keeps Unity's numeric value.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263, Keypad8 = 264, Keypad9 = 265,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
    }

    /// <summary>
    /// Only position exists here; Unity's Touch also carries fingerId, phase, deltaPosition and
    /// more.
    /// </summary>
    public struct Touch
    {
        public Vector2 position { get; set; }
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_NextDown = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_NextUp = new HashSet<KeyCode>();
        static readonly List<Touch> s_Touches = new List<Touch>();
        static Vector3 s_MousePosition;

        public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
        public static bool GetKeyUp(KeyCode key) { return s_Up.Contains(key); }
        /// <summary>
        /// Returns whatever SetMousePosition stored, z included; in Unity the z component is always
        /// 0.
        /// </summary>
        public static Vector3 mousePosition { get { return s_MousePosition; } }
        public static int touchCount { get { return s_Touches.Count; } }
        public static Touch GetTouch(int index) { return s_Touches[index]; }

        // ---- the stand-in's own API: scripted input ----

        // The key goes down on the next frame (GetKeyDown true for that frame) and up on the frame after.
        public static void PressKey(KeyCode key) { s_NextDown.Add(key); s_NextUp.Add(key); }

        // The key goes down on the next frame and stays held until ReleaseKey.
        public static void HoldKey(KeyCode key) { s_NextDown.Add(key); s_NextUp.Remove(key); }

        public static void ReleaseKey(KeyCode key) { s_NextUp.Add(key); }

        public static void SetMousePosition(Vector3 position) { s_MousePosition = position; }

        public static void SetTouches(params Touch[] touches)
        {
            s_Touches.Clear();
            if (touches != null) s_Touches.AddRange(touches);
        }

        internal static void BeginFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            foreach (KeyCode key in s_Held) if (s_NextUp.Contains(key) && !s_NextDown.Contains(key)) s_Up.Add(key);
            foreach (KeyCode key in s_Up) { s_Held.Remove(key); s_NextUp.Remove(key); }
            foreach (KeyCode key in s_NextDown) { s_Down.Add(key); s_Held.Add(key); }
            s_NextDown.Clear();
        }

        internal static void Reset()
        {
            s_Held.Clear(); s_Down.Clear(); s_Up.Clear(); s_NextDown.Clear(); s_NextUp.Clear();
            s_Touches.Clear();
            s_MousePosition = Vector3.zero;
        }
    }
}
