// Stand-in for the engine (UnityEngine): automatic-layout IMGUI controls (GUILayout); no pixel layout is done,
// controls record their texts and answer the driver's click, typing and slider moves.
namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal readonly bool IsWidth;
        internal readonly float Value;
        internal GUILayoutOption(bool isWidth, float value) { IsWidth = isWidth; Value = value; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(true, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(false, height);

        /// <summary>
        /// This ignores options and returns screenRect unchanged; Unity sizes the window to its
        /// laid-out contents and returns that rectangle.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Record(text);
            func?.Invoke(id);
            return screenRect;
        }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, null, options);

        /// <summary>
        /// This returns true only for the driver's queued click, matched by text and occurrence;
        /// Unity answers real mouse input on the button.
        /// </summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.NewControl(out _);
            GUI.Record(text);
            return GUI.Clicked(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, null, options);

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.NewControl(out _);
            GUI.Record(text);
            return GUI.Clicked(text) ? !value : value;
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            int id = GUI.NewControl(out string name);
            if (GUI.Typed(id, name, out string typed)) text = typed;
            text = text ?? "";
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            GUI.Record(text);
            return text;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUI.NewControl(out _);
            if (!GUI.Slid(out float to)) return value;
            return Mathf.Clamp(to, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
        }

        /// <summary>
        /// This returns scrollPosition as given; Unity returns it moved by the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
    }
}
