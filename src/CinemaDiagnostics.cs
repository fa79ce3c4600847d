namespace REPOCinema
{
    /// <summary>A few lines of facts in the log, so when someone reports a problem we ask for the log and we know what we are looking at.</summary>
    internal static class CinemaDiagnostics
    {
        /// <summary>
        /// Unity and game versions are read at runtime, but the mod and PUN lines are fixed strings
        /// that change only when edited here.
        /// </summary>
        public static void LogEnvironment()
        {
            var log = REPOCinemaPlugin.Log;
            log.LogInfo($"REPO Cinema 0.10.25 | Unity {UnityEngine.Application.unityVersion} | game {UnityEngine.Application.version}");
            log.LogInfo("PUN 2.55 | protocol v8");
            log.LogInfo("NOTE: players without this mod cannot see or hear the cinema (the vanilla game has no URL video path).");
        }
    }
}
