// Stands in for the Unity engine: keyboard and mouse input (KeyCode, Input, Cursor), fed by the host through StandIn.Press/Release/Type/Click/Scroll.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36,
        Percent = 37, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62,
        Question = 63, At = 64, LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268,
        KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277,
        Home = 278, End = 279, PageUp = 280, PageDown = 281, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, Numlock = 300, CapsLock = 301,
        ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309,
        LeftCommand = 310, LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3
    }
    public enum CursorLockMode { None, Locked, Confined }
    public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }
    public partial struct Touch { public int fingerId; public Vector2 position, deltaPosition; public TouchPhase phase; public int tapCount; }

    public static partial class Input
    {
        static HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        internal static List<KeyCode> pendingDown = new List<KeyCode>();
        internal static string typed = "";
        static string frameTyped = "";
        internal static Vector3 mouse = new Vector3(640, 360, 0);
        internal static void Down(KeyCode k) { if (held.Add(k)) { down.Add(k); pendingDown.Add(k); } }
        internal static List<KeyCode> pendingUp = new List<KeyCode>();
        internal static void Up(KeyCode k) { if (held.Remove(k)) { up.Add(k); pendingUp.Add(k); } }
        internal static void Clear() { held.Clear(); down.Clear(); up.Clear(); pendingDown.Clear(); pendingUp.Clear(); typed = frameTyped = ""; }
        internal static float pendingScroll, scroll;
        internal static void BeginFrame() { frameTyped = typed; typed = ""; scroll = pendingScroll; pendingScroll = 0; if (StandIn.click != null) { down.Add(KeyCode.Mouse0); up.Add(KeyCode.Mouse0); } }
        internal static void EndFrame() { scroll = 0; down.Clear(); up.Clear(); pendingDown.Clear(); pendingUp.Clear(); frameTyped = ""; }
        static KeyCode Code(string name)
        {
            name = name.Trim();
            switch (name.ToLowerInvariant())
            {
                case "space": return KeyCode.Space; case "return": case "enter": return KeyCode.Return; case "escape": return KeyCode.Escape; case "tab": return KeyCode.Tab;
                case "backspace": return KeyCode.Backspace; case "up": return KeyCode.UpArrow; case "down": return KeyCode.DownArrow; case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow; case "left shift": return KeyCode.LeftShift; case "right shift": return KeyCode.RightShift;
                case "left ctrl": return KeyCode.LeftControl; case "right ctrl": return KeyCode.RightControl; case "left alt": return KeyCode.LeftAlt; case "right alt": return KeyCode.RightAlt;
            }
            if (name.Length == 1 && char.IsLetter(name[0])) return (KeyCode)char.ToLowerInvariant(name[0]);
            if (name.Length == 1 && char.IsDigit(name[0])) return (KeyCode)name[0];
            KeyCode k; return Enum.TryParse(name, true, out k) ? k : KeyCode.None;
        }
        static string Axis(string n) { return n; }
        public static bool GetKey(KeyCode k) { return held.Contains(k); }
        public static bool GetKeyDown(KeyCode k) { return down.Contains(k); }
        public static bool GetKeyUp(KeyCode k) { return up.Contains(k); }
        public static bool GetKey(string name) { return GetKey(Code(name)); }
        public static bool GetKeyDown(string name) { return GetKeyDown(Code(name)); }
        public static bool GetKeyUp(string name) { return GetKeyUp(Code(name)); }
        public static bool GetMouseButton(int b) { return held.Contains(KeyCode.Mouse0 + b); }
        public static bool GetMouseButtonDown(int b) { return down.Contains(KeyCode.Mouse0 + b); }
        public static float GetAxis(string name)
        {
            switch (name)
            {
                case "Horizontal": return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1 : 0) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1 : 0);
                case "Vertical": return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1 : 0) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1 : 0);
                case "Mouse ScrollWheel": return scroll;
                default: return 0;
            }
        }
        public static float GetAxisRaw(string name) { return GetAxis(name); }
        public static string inputString { get { return frameTyped; } }
        public static Vector3 mousePosition { get { return mouse; } }
        public static string compositionString { get { return ""; } }
    }

    public static partial class Cursor
    {
        public static bool visible { get; set; }
        public static CursorLockMode lockState { get; set; }
    }
}
