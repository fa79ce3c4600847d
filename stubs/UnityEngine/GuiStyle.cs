// Stand-in for the engine (UnityEngine): IMGUI looks (GUIStyle, GUIStyleState, GUISkin, GUISettings, RectOffset);
// they keep their values, nothing is rendered.
using System;

namespace UnityEngine
{
    public class RectOffset
    {
        /// <summary>
        /// The sides are internal fields here; Unity exposes them as public, settable left, right,
        /// top and bottom properties.
        /// </summary>
        internal readonly int Left, Right, Top, Bottom;
        public RectOffset(int left, int right, int top, int bottom) { Left = left; Right = right; Top = top; Bottom = bottom; }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState active { get; } = new GUIStyleState();
        public GUIStyleState focused { get; } = new GUIStyleState();
        public GUIStyleState onNormal { get; } = new GUIStyleState();
        public GUIStyleState onHover { get; } = new GUIStyleState();
        public GUIStyleState onActive { get; } = new GUIStyleState();
        public GUIStyleState onFocused { get; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public bool richText { get; set; }
        public bool wordWrap { get; set; }

        /// <summary>
        /// This is internal here, so other code cannot call new GUIStyle(); Unity's parameterless
        /// constructor is public.
        /// </summary>
        internal GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy();
            active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy();
            onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            alignment = other.alignment;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            padding = new RectOffset(other.padding.Left, other.padding.Right, other.padding.Top, other.padding.Bottom);
            richText = other.richText;
            wordWrap = other.wordWrap;
        }
    }

    public class GUISettings
    {
        public Color cursorColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = Color.white;
    }

    /// <summary>
    /// This derives from Object and has an internal constructor; Unity's GUISkin is a
    /// ScriptableObject, made with ScriptableObject.CreateInstance.
    /// </summary>
    public class GUISkin : Object
    {
        GUISkin _owner;
        GUIStyle[] _styles = new GUIStyle[14];
        GUISettings _settings = new GUISettings();

        internal GUISkin()
        {
            for (int i = 0; i < _styles.Length; i++) _styles[i] = new GUIStyle();
            _owner = this;
        }

        public GUIStyle box => Style(0);
        public GUIStyle button => Style(1);
        public GUIStyle label => Style(2);
        public GUIStyle toggle => Style(3);
        public GUIStyle window => Style(4);
        public GUIStyle textField => Style(5);
        public GUIStyle textArea => Style(6);
        public GUIStyle scrollView => Style(7);
        public GUIStyle horizontalSlider => Style(8);
        public GUIStyle horizontalSliderThumb => Style(9);
        public GUIStyle horizontalScrollbar => Style(10);
        public GUIStyle horizontalScrollbarThumb => Style(11);
        public GUIStyle verticalScrollbar => Style(12);
        public GUIStyle verticalScrollbarThumb => Style(13);
        public GUISettings settings { get { Own(); return _settings; } }

        GUIStyle Style(int i) { Own(); return _styles[i]; }

        // Object.Instantiate copies member-wise: a copy takes its own styles and settings on first use.
        void Own()
        {
            if (ReferenceEquals(_owner, this)) return;
            _styles = Array.ConvertAll(_styles, st => new GUIStyle(st));
            _settings = new GUISettings { cursorColor = _settings.cursorColor, selectionColor = _settings.selectionColor };
            _owner = this;
        }
    }
}
