using UnityEngine;

namespace REPOCinema;

// One block at startup so a log can be matched to a build: mod version, Unity
// and game version, the PUN version and the protocol the client speaks.
static class CinemaDiagnostics
{
    public static void LogEnvironment()
    {
        var log = REPOCinemaPlugin.Log;
        log.LogInfo($"REPO Cinema 0.10.24 | Unity {Application.unityVersion} | game {Application.version}");
        // The PUN version and protocol byte are fixed literals here, so they change only when this
        // line is edited.
        log.LogInfo(string.Format("PUN {0} | protocol v{1}", "2.52", (byte)8));
        log.LogInfo("NOTE: players without this mod cannot see or hear the cinema (the vanilla game has no URL video path).");
    }
}
