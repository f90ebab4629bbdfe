// The engine's stand-in (UnityEngine): KeyCode and Input. The host's frame loop sets which keys and
// buttons are held, pressed or released this frame, and the mouse; the plug-ins read them here.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, BackQuote = 96, A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122, Tilde = 126, Delete = 127, KeypadEnter = 271, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281, F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse6 = 329 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();
        internal static readonly Dictionary<string, float> s_axes = new Dictionary<string, float>();
        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; }
        public static string inputString { get; internal set; } = "";
        public static bool GetKey(KeyCode k) => s_held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => s_down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => s_up.Contains(k);
        /// <summary>
        /// A key name that does not parse gives false here, where Unity throws an
        /// ArgumentException.
        /// </summary>
        public static bool GetKey(string name) => TryKey(name, out var k) && GetKey(k);
        public static bool GetKeyDown(string name) => TryKey(name, out var k) && GetKeyDown(k);
        public static bool GetMouseButton(int b) => GetKey(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => GetKeyDown(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => GetKeyUp(KeyCode.Mouse0 + b);
        /// <summary>
        /// An axis that was never set gives 0 here, where Unity throws; GetAxisRaw returns the same
        /// value, with no smoothing step between the two.
        /// </summary>
        public static float GetAxis(string axis) { if (axis == "Mouse ScrollWheel") return mouseScrollDelta.y * 0.1f; return s_axes.TryGetValue(axis, out var v) ? v : 0f; }
        public static float GetAxisRaw(string axis) => GetAxis(axis);
        /// <summary>
        /// Always false in this stub, whatever the host holds; Unity reports buttons defined in its
        /// input settings.
        /// </summary>
        public static bool GetButton(string b) => false;
        public static bool GetButtonDown(string b) => false;
        internal static bool TryKey(string name, out KeyCode k)
        {
            k = KeyCode.None;
            if (string.IsNullOrEmpty(name)) return false;
            string n = name.Replace(" ", "");
            if (n.Length == 1 && char.IsDigit(n[0])) n = "Alpha" + n;
            return Enum.TryParse(n, true, out k);
        }
        // The host's part: what changed this frame.
        internal static void Press(KeyCode k) { if (s_held.Add(k)) s_down.Add(k); }
        internal static void Release(KeyCode k) { if (s_held.Remove(k)) s_up.Add(k); }
        internal static void Look(float dx, float dy) { s_axes["Mouse X"] = dx; s_axes["Mouse Y"] = dy; }
        internal static void EndFrame() { s_down.Clear(); s_up.Clear(); mouseScrollDelta = Vector2.zero; inputString = ""; s_axes.Remove("Mouse X"); s_axes.Remove("Mouse Y"); }
    }
}
