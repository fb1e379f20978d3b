// Stand-in for the engine's keyboard and mouse input. The host feeds key and mouse events through
// EngineLoop (KeyDown, KeyUp, MouseDown); they take effect at the start of the next frame, and the
// "this frame" answers (GetKeyDown, GetMouseButtonDown, inputString) last one frame. A key pressed
// in a frame is held through it: a release fed with its press comes at the start of the frame after.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The keys src/ reads, with the engine's numbers (printable keys are their ASCII code).</summary>
    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Escape = 27, Plus = 43, Minus = 45, Equals = 61,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6,
        A = 97, D = 100, F = 102, J = 106, P = 112, S = 115, T = 116, V = 118, W = 119,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6,
        KeypadMinus = 269, KeypadPlus = 270, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly HashSet<int> clicked = new HashSet<int>();
        private static readonly List<(int kind, KeyCode key, Vector3 position, int button)> pending = new List<(int, KeyCode, Vector3, int)>();

        public static Vector3 mousePosition { get; private set; }

        /// <summary>The characters typed this frame.</summary>
        public static string inputString { get; private set; } = "";

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);

        public static bool GetMouseButtonDown(int button) => clicked.Contains(button);

        internal static void Queue(int kind, KeyCode key, Vector3 position, int button)
        {
            lock (pending) pending.Add((kind, key, position, button));
        }

        /// <summary>Ends the last frame's events and applies the ones fed since.</summary>
        internal static void NextFrame()
        {
            pressed.Clear();
            clicked.Clear();
            inputString = "";
            var released = new List<(int, KeyCode, Vector3, int)>();
            lock (pending)
            {
                foreach (var (kind, key, position, button) in pending)
                {
                    if (kind == 0)
                    {
                        if (held.Add(key)) pressed.Add(key);
                        inputString += Typed(key);
                    }
                    else if (kind == 1 && pressed.Contains(key)) released.Add((kind, key, position, button));
                    else if (kind == 1) held.Remove(key);
                    else
                    {
                        mousePosition = position;
                        clicked.Add(button);
                    }
                }
                pending.Clear();
                pending.AddRange(released);
            }
        }

        internal static void Reset()
        {
            lock (pending) pending.Clear();
            held.Clear();
            NextFrame();
            mousePosition = Vector3.zero;
        }

        private static string Typed(KeyCode key)
        {
            int code = (int)key;
            if (code >= 32 && code < 127) return ((char)code).ToString();
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad6) return ((char)('0' + code - 256)).ToString();
            return key == KeyCode.KeypadPlus ? "+" : key == KeyCode.KeypadMinus ? "-" : "";
        }
    }
}
