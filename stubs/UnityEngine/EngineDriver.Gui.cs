// Stand-in for the engine (UnityEngine): the IMGUI half of the engine driver (plays the user's clicks, typing
// and slider moves in the next GUI pass, and reads back what the last pass drew).
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class EngineDriver
    {
        /// <summary>Driver: next GUI pass, the occurrence-th Button/Toggle drawn with exactly this text is clicked (ignored if disabled).</summary>
        public static void ClickGui(string text, int occurrence = 0) => GUI.QueueClick(text, occurrence);

        /// <summary>Driver: whether the last queued click hit an enabled control.</summary>
        public static bool ClickTaken => GUI.ClickTaken;

        /// <summary>Driver: next GUI pass, the TextField named field (or "#n", the n-th drawn) returns text and takes the focus.</summary>
        public static void Type(string field, string text) => GUI.QueueType(field, text);

        /// <summary>Driver: next GUI pass, the index-th HorizontalSlider returns value (clamped to its range).</summary>
        public static void Slide(int index, float value) => GUI.QueueSlide(index, value);

        /// <summary>Driver: every text drawn in the last GUI pass, in draw order.</summary>
        public static IReadOnlyList<string> ScreenTexts => GUI.LastTexts;

        /// <summary>Driver: the last pass's texts joined by newlines.</summary>
        public static string ScreenText => string.Join("\n", GUI.LastTexts);

        /// <summary>Driver: the system clipboard text (GUIUtility.systemCopyBuffer).</summary>
        public static string CopyBuffer { set => GUIUtility.systemCopyBuffer = value ?? ""; }
    }
}
