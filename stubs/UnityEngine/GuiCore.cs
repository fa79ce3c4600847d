// Stand-in for the engine (UnityEngine): immediate-mode GUI (GUI, Event, GUIUtility), one pass per frame;
// it records every drawn text and plays the driver's queued click, typing and slider moves.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin _skin, _default;
        static bool _inPass;
        static int _nextId, _fieldIndex, _sliderIndex;
        static string _nextName, _focusWanted;
        static List<string> _drawn = new List<string>();
        static Dictionary<string, int> _counts = new Dictionary<string, int>();
        static Dictionary<int, string> _names = new Dictionary<int, string>(), _lastNames = new Dictionary<int, string>();
        static string _queuedClick, _click;
        static int _queuedOccurrence, _occurrence;
        static Dictionary<string, string> _queuedTypes = new Dictionary<string, string>(), _types = new Dictionary<string, string>();
        static Dictionary<int, float> _queuedSlides = new Dictionary<int, float>(), _slides = new Dictionary<int, float>();

        internal static List<string> LastTexts { get; private set; } = new List<string>();
        internal static bool ClickTaken { get; private set; }

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin
        {
            get
            {
                if (_skin != null) return _skin;
                if (_default == null) _default = new GUISkin();
                return _default;
            }
            set => _skin = value;
        }

        /// <summary>
        /// Box and Label ignore position and style and draw nothing here, only recording the text;
        /// in Unity they draw the text at that position in that style.
        /// </summary>
        public static void Box(Rect position, string text, GUIStyle style) => Record(text);
        public static void Label(Rect position, string text, GUIStyle style) => Record(text);
        /// <summary>
        /// Empty in this stub. In Unity, DrawTexture draws the image into position, and DragWindow
        /// makes the current window draggable by the mouse.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DragWindow() { }
        public static void SetNextControlName(string name) => _nextName = name;

        public static void FocusControl(string name)
        {
            _focusWanted = null;
            if (string.IsNullOrEmpty(name)) { GUIUtility.keyboardControl = 0; return; }
            foreach (var map in new[] { _names, _lastNames })
                foreach (var kv in map)
                    if (kv.Value == name) { GUIUtility.keyboardControl = kv.Key; return; }
            _focusWanted = name;
        }

        public static string GetNameOfFocusedControl()
        {
            int id = GUIUtility.keyboardControl;
            if (id == 0) return "";
            return (id <= _nextId ? _names : _lastNames).TryGetValue(id, out var n) ? n : "";
        }

        // Engine frame loop: before and after all OnGUI calls of a frame.
        internal static void BeginPass()
        {
            _inPass = true;
            _drawn = new List<string>();
            _counts.Clear();
            _names = new Dictionary<int, string>();
            _nextId = _fieldIndex = _sliderIndex = 0;
            _nextName = null;
            enabled = true;
            color = Color.white;
            _skin = null;
            _click = _queuedClick; _occurrence = _queuedOccurrence; _queuedClick = null;
            (_types, _queuedTypes) = (_queuedTypes, _types); _queuedTypes.Clear();
            (_slides, _queuedSlides) = (_queuedSlides, _slides); _queuedSlides.Clear();
        }

        internal static void EndPass()
        {
            _inPass = false;
            LastTexts = _drawn;
            _drawn = new List<string>();
            _lastNames = _names;
            _click = null;
            _types.Clear();
            _slides.Clear();
        }

        internal static void ResetDriver()
        {
            _inPass = false;
            _drawn = new List<string>();
            LastTexts = new List<string>();
            _counts.Clear();
            _names = new Dictionary<int, string>();
            _lastNames = new Dictionary<int, string>();
            _nextName = _focusWanted = _click = _queuedClick = null;
            _types.Clear(); _queuedTypes.Clear(); _slides.Clear(); _queuedSlides.Clear();
            ClickTaken = false;
            enabled = true;
            color = Color.white;
            _skin = _default = null;
            GUIUtility.keyboardControl = 0;
            GUIUtility.systemCopyBuffer = "";
        }

        internal static void QueueClick(string text, int occurrence)
        {
            _queuedClick = text ?? "";
            _queuedOccurrence = occurrence;
            ClickTaken = false;
        }

        internal static void QueueType(string field, string text) => _queuedTypes[field ?? ""] = text ?? "";
        internal static void QueueSlide(int index, float value) => _queuedSlides[index] = value;

        internal static void Record(string text)
        {
            if (!string.IsNullOrEmpty(text)) _drawn.Add(text);
        }

        // A new control: its id, and the name given by SetNextControlName (or null).
        internal static int NewControl(out string name)
        {
            int id = ++_nextId;
            name = _nextName;
            _nextName = null;
            if (name != null)
            {
                _names[id] = name;
                if (name == _focusWanted) { GUIUtility.keyboardControl = id; _focusWanted = null; }
            }
            return id;
        }

        // Whether the queued click hits this Button/Toggle (counted among those with the same text).
        internal static bool Clicked(string text)
        {
            text = text ?? "";
            _counts.TryGetValue(text, out int n);
            _counts[text] = n + 1;
            if (!_inPass || _click == null || _click != text || _occurrence != n) return false;
            _click = null;
            if (!enabled) return false;
            ClickTaken = true;
            return true;
        }

        // Whether queued typing is for this TextField (by its name, else "#n" by draw order); it takes the focus.
        internal static bool Typed(int id, string name, out string text)
        {
            string key = "#" + _fieldIndex++;
            text = null;
            if (!_inPass || !enabled) return false;
            if (name == null || !_types.TryGetValue(name, out text))
            {
                name = key;
                if (!_types.TryGetValue(key, out text)) return false;
            }
            _types.Remove(name);
            GUIUtility.keyboardControl = id;
            return true;
        }

        internal static bool Slid(out float value)
        {
            int index = _sliderIndex++;
            value = 0f;
            return _inPass && enabled && _slides.TryGetValue(index, out value);
        }
    }

    /// <summary>
    /// Only two of the engine's event types are declared, with the engine's own numbers.
    /// </summary>
    public enum EventType
    {
        MouseDown = 0,
        Repaint = 7
    }

    public class Event
    {
        /// <summary>
        /// current is one fixed instance whose type is always Repaint, so a check for MouseDown
        /// never holds here; in Unity, current changes with each event being processed.
        /// </summary>
        public static Event current { get; } = new Event();
        public EventType type { get; } = EventType.Repaint;
        internal Event() { }
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        /// <summary>
        /// The setter is internal and only keeps a string; Unity's public setter writes the system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; internal set; } = "";
    }
}
