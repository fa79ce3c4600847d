// Stand-in for the engine (UnityEngine): keyboard and mouse input, fed by the engine driver one frame at a time.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Period = 46,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Semicolon = 59,
        LeftBracket = 91,
        RightBracket = 93,
        A = 97,
        D = 100,
        E = 101,
        F = 102,
        H = 104,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        W = 119,
        Delete = 127,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308
    }

    public static class Input
    {
        // Queued by the driver for the next frame, then latched into this frame's state.
        static readonly HashSet<KeyCode> _pressQ = new HashSet<KeyCode>(), _held = new HashSet<KeyCode>(),
            _down = new HashSet<KeyCode>(), _pressed = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, bool> _holdQ = new Dictionary<KeyCode, bool>();
        static readonly HashSet<int> _clickQ = new HashSet<int>(), _mouseHeld = new HashSet<int>(),
            _mouseDown = new HashSet<int>(), _clicked = new HashSet<int>();
        static readonly Dictionary<int, bool> _mouseHoldQ = new Dictionary<int, bool>();
        static readonly Dictionary<string, float> _axes = new Dictionary<string, float>();
        static float _scrollQ, _scroll;

        /// <summary>
        /// The x part is always 0 here; Unity also reports horizontal scrolling in x.
        /// </summary>
        public static Vector2 mouseScrollDelta => new Vector2(0f, _scroll);
        public static bool GetKey(KeyCode key) => _held.Contains(key) || _pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetMouseButton(int button) => _mouseHeld.Contains(button) || _clicked.Contains(button);
        public static bool GetMouseButtonDown(int button) => _mouseDown.Contains(button);
        /// <summary>
        /// An unknown or null axis name gives 0 in this stub; Unity throws an ArgumentException for
        /// an axis that is not set up.
        /// </summary>
        public static float GetAxisRaw(string axisName) => _axes.TryGetValue(axisName ?? "", out float v) ? v : 0f;

        internal static void Press(KeyCode k) => _pressQ.Add(k);
        internal static void Hold(KeyCode k, bool down) => _holdQ[k] = down;
        internal static void Click(int button) => _clickQ.Add(button);
        internal static void HoldMouse(int button, bool down) => _mouseHoldQ[button] = down;
        internal static void Scroll(float y) => _scrollQ += y;
        internal static void SetAxis(string name, float value) => _axes[name ?? ""] = value;

        // Frame stage 1: queued input becomes this frame's input.
        internal static void Latch()
        {
            foreach (KeyValuePair<KeyCode, bool> h in _holdQ)
            {
                if (h.Value && _held.Add(h.Key)) _down.Add(h.Key);
                if (!h.Value) _held.Remove(h.Key);
            }
            foreach (KeyCode k in _pressQ) { _down.Add(k); _pressed.Add(k); }
            foreach (KeyValuePair<int, bool> h in _mouseHoldQ)
            {
                if (h.Value && _mouseHeld.Add(h.Key)) _mouseDown.Add(h.Key);
                if (!h.Value) _mouseHeld.Remove(h.Key);
            }
            foreach (int b in _clickQ) { _mouseDown.Add(b); _clicked.Add(b); }
            _scroll = _scrollQ;
            _holdQ.Clear(); _pressQ.Clear(); _mouseHoldQ.Clear(); _clickQ.Clear();
            _scrollQ = 0f;
        }

        // Frame stage 8: per-frame input ends.
        internal static void EndFrame()
        {
            _down.Clear(); _pressed.Clear(); _mouseDown.Clear(); _clicked.Clear();
            _scroll = 0f;
        }

        internal static void Clear()
        {
            EndFrame();
            _held.Clear(); _mouseHeld.Clear(); _axes.Clear();
            _holdQ.Clear(); _pressQ.Clear(); _mouseHoldQ.Clear(); _clickQ.Clear();
            _scrollQ = 0f;
        }
    }
}
