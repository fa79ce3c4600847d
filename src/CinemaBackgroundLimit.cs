using UnityEngine;

namespace REPOCinema
{
    // The game renders and updates its world at full framerate even with the
    // window unfocused, which burns the machine for nothing while a stream
    // plays. This caps the framerate for exactly the out-of-focus stretches
    // of a running show.
    internal static class CinemaBackgroundLimit
    {
        private static bool _active;
        private static int _prevTarget;
        private static int _prevVsync;

        public static void Apply(bool showRunning)
        {
            int cap = REPOCinemaPlugin.BackgroundFps.Value;
            // A cap of zero or less turns the limit off.
            bool want = showRunning && !Application.isFocused && cap > 0;
            // Acts only on transitions, so the saved settings are captured once and never
            // overwritten by the cap itself.
            if (want == _active) return;

            if (want)
            {
                // Restored exactly when focus returns or the show ends.
                _prevTarget = Application.targetFrameRate;
                _prevVsync = QualitySettings.vSyncCount;
                QualitySettings.vSyncCount = 0;  // vSync ignores targetFrameRate
                Application.targetFrameRate = cap;
                REPOCinemaPlugin.Log.LogInfo("Game in background during a show: frame rate capped at " + cap + ".");
            }
            else
            {
                QualitySettings.vSyncCount = _prevVsync;
                Application.targetFrameRate = _prevTarget;
                REPOCinemaPlugin.Log.LogInfo("Frame-rate cap removed.");
            }
            _active = want;
        }
    }
}
