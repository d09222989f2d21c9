// Stand-in for the host engine (UnityEngine): keyboard input answered from a key state the host part sets.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only some of Unity's key codes are defined, and each has the same number Unity gives it.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Tab = 9, Space = 32,
        BackQuote = 96,
        A = 97, D = 100, I = 105, J = 106, K = 107, L = 108,
        O = 111, Q = 113, S = 115, U = 117, W = 119,
        F1 = 282, F9 = 290,
        RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_nextDown = new HashSet<KeyCode>(), s_nextUp = new HashSet<KeyCode>();

        // Host part: press or release a key; GetKeyDown/GetKeyUp report it during the next frame.
        public static void SetKey(KeyCode key, bool pressed)
        {
            if (pressed ? !s_held.Add(key) : !s_held.Remove(key)) return;
            (pressed ? s_nextDown : s_nextUp).Add(key);
        }

        internal static void BeginFrame()
        {
            HashSet<KeyCode> d = s_down, u = s_up;
            s_down = s_nextDown;
            s_up = s_nextUp;
            d.Clear();
            u.Clear();
            s_nextDown = d;
            s_nextUp = u;
        }
        internal static void ResetState()
        {
            s_held.Clear();
            s_down.Clear();
            s_up.Clear();
            s_nextDown.Clear();
            s_nextUp.Clear();
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
    }
}
