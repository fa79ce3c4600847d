/*
 * Drives the cinema plugin through the engine, Photon and game drivers to check the host's tools:
 * dimming lamps around the TV, the spotlight over the host, helper grants carried on the helper
 * event, the keyboard remote and the timed chat lines. Each test calls Cinema.Reset, then a start
 * call that fixes which actor is local and which is master. It then feeds input through Press,
 * Click and Switch and advances time with EngineDriver.Seconds or Frame. Results are read from the
 * published state, the log, the screen texts or the chat lines. ShowFilm and Join bundle steps
 * several tests repeat; ShowFilm needs an owner session, since it loads through the host panel.
 */
using System;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using REPOCinema.Core;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace REPOCinema.Tests;

// Host tools: dimmed lights, the host spotlight, helpers, the remote and the chat lines.
public class HostToolsTests
{
    /// <summary>
    /// The Steam ID a test puts in a state's Helpers list to grant the local player helper rights;
    /// the grant only takes if it matches the local user.
    /// </summary>
    const string Me = "76561198000000042";   // the Steam stand-in's default user
    /// <summary>
    /// Exact label of the People-section toggle, leading space included, because Cinema.Click
    /// matches the whole text.
    /// </summary>
    const string WelcomeBox = " Welcome line in chat (players without the mod, again after 1 h away)";

    /// <summary>
    /// First throws when no light has the name, so a missing lamp fails at the lookup rather than
    /// at the assertion.
    /// </summary>
    static Light Lamp(string name) => Object.FindObjectsOfType<Light>().First(l => l.name == name);
    /// <summary>
    /// True while any transform named REPOCinema_Remote exists, which the tests read as the remote
    /// being out.
    /// </summary>
    static bool RemoteOut => Object.FindObjectsOfType<Transform>().Any(t => t.name == "REPOCinema_Remote");
    /// <summary>
    /// Payload of the newest helper event; every payload is three items: a command byte, a text
    /// argument and a number.
    /// </summary>
    static object[] LastCommand => (object[])Cinema.Sent(CinemaNetwork.HelperEvent).Last().Content;

    /// <summary>Loads the film from the host panel, runs frames until the TV shows it, and closes the panel.</summary>
    static void ShowFilm()
    {
        // Every request is answered with a video, so the link check passes; if content never shows
        // within the limit, the assertion message carries the playback status.
        Cinema.Serve(_ => Cinema.Video());
        Cinema.LoadLink(Cinema.Film);
        Assert.True(EngineDriver.Until(() => Cinema.Playback.ContentShowing, 60), Cinema.Playback.Status);
        Cinema.Press(KeyCode.Insert);
    }

    static void Join(int actor, string nick, bool plugin = false, int steamOf = 0)
    {
        PhotonDriver.Join(actor, nick);
        // The Steam ID is the fixed prefix followed by steamOf, or by the actor number when
        // steamOf is 0. For example, actor 5 with steamOf 2 gets the same ID as actor 2, which is
        // how a rejoin under a new actor is simulated. The avatar stands at (actor, 0, 2).
        GameDriver.AddPlayer(actor, "7656119800000010" + (steamOf > 0 ? steamOf : actor), new Vector3(actor, 0, 2));
        // Only a player with the plugin sends the request-state event, so players who never send
        // it count as players without the mod for the chat lines.
        if (plugin) PhotonDriver.Deliver(CinemaNetwork.RequestStateEvent, null, actor);
    }

    [Fact]
    public void DimmingDimsLampsNearTheTvDuringTheShowOnly()
    {
        Cinema.Reset();
        Cinema.StartAsOwner((2, "Bob"));
        var torch = new GameObject("Torch").AddComponent<Light>();
        // The torch is parented to actor 2's avatar, whose ID is built as in Join, so the test can
        // check that lights carried by players are left alone.
        torch.transform.SetParent(SemiFunc.PlayerGetFromSteamID("76561198000000102").transform, false);
        var edge = new GameObject("EdgeLamp").AddComponent<Light>();
        edge.transform.position = new Vector3(0, 3, 38);      // 34.1 m from the TV at (0, 0.1, 4)
        var past = new GameObject("PastLamp").AddComponent<Light>();
        past.transform.position = new Vector3(0, 3, 40);      // 36.1 m: past zone 10 + 25
        Cinema.Panel("People");
        Cinema.Click("Put the truck door here");
        ShowFilm();
        Cinema.Panel("Screen");
        Cinema.Switch("Dim the lights");
        EngineDriver.Seconds(1);
        Assert.True(Cinema.Net.Current.DimLights);
        // Dimming takes an in-zone lamp to 15% of its normal intensity: 2 becomes 0.3 and 1
        // becomes 0.15. The edge lamp at 34.1 m still falls inside zone 10 + 25 = 35 m.
        Assert.Equal(0.3f, Lamp("LevelLamp").intensity, 3);
        Assert.Equal(0.15f, edge.intensity, 3);
        // The far lamp, the sun, the lamp just past the zone, the carried torch, the plugin's own
        // spotlight and the sign light all keep their normal intensity.
        Assert.Equal(new[] { 2f, 1f, 1f, 1f, 6f, 2.5f },
            new[] { Lamp("FarLamp").intensity, Lamp("Sun").intensity, past.intensity, torch.intensity,
                Lamp("REPOCinema_Spotlight").intensity, Lamp("SignLight").intensity });

        // Turning dimming off restores the lamp after a single frame, while turning it on is only
        // checked after a full second.
        Cinema.Switch("Dim the lights");
        EngineDriver.Frame();
        Assert.Equal(2f, Lamp("LevelLamp").intensity);
        Cinema.Switch("Dim the lights");
        EngineDriver.Seconds(1);
        Assert.Equal(0.3f, Lamp("LevelLamp").intensity, 3);
        Cinema.Panel("Playback");
        // Pause restores the lamp as soon as it is clicked and Play dims it again, so dimming
        // follows the playback status and not only the switch.
        Cinema.Click("Pause");
        Assert.Equal(2f, Lamp("LevelLamp").intensity);
        Cinema.Click("Play");
        EngineDriver.Seconds(1);
        Assert.Equal(0.3f, Lamp("LevelLamp").intensity, 3);
        // Stop restores every dimmed lamp, the edge lamp included.
        Cinema.Click("Stop");
        Assert.Equal(2f, Lamp("LevelLamp").intensity);
        Assert.Equal(1f, edge.intensity);
    }

    [Fact]
    public void SpotlightFollowsTheHostDuringTheShow()
    {
        Cinema.Reset();
        Cinema.StartAsOwner();
        ShowFilm();
        // After three seconds the spotlight should stand 5 m above the host's new spot, at (8, 5,
        // -3), and point straight down.
        PlayerController.instance.transform.position = new Vector3(8, 0, -3);
        EngineDriver.Seconds(3);
        var spot = Lamp("REPOCinema_Spotlight");
        Assert.True(spot.enabled);
        Assert.Equal(LightType.Spot, spot.type);
        Assert.True(Vector3.Distance(new Vector3(8, 5, -3), spot.transform.position) < 0.05f, spot.transform.position.ToString());
        Assert.True(spot.transform.forward.y < -0.99f);
        Cinema.Panel("Screen");
        // The Screen section's switch turns the spotlight off at once.
        Cinema.Switch("Host spotlight");
        Assert.False(spot.enabled);
    }

    [Fact]
    public void ViewersSpotlightFollowsTheHostsAvatarNotTheirOwn()
    {
        Cinema.Reset();
        Cinema.Start(local: 2, master: 1, others: (1, "Host"));
        Cinema.Watch();
        EngineDriver.Seconds(3);
        var at = Lamp("REPOCinema_Spotlight").transform.position;
        // The expected (1, 5, 2) is 5 m above master actor 1's avatar, not above the local actor
        // 2.
        Assert.True(Vector3.Distance(new Vector3(1, 5, 2), at) < 0.05f, at.ToString());
    }

    [Fact]
    public void HostTicksAHelperWhoseCommandsItRuns()
    {
        Cinema.Reset();
        Cinema.StartAsOwner((2, "Bob"), (3, "Cleo"));
        Cinema.Panel("People");
        // The People list shows other players with a leading space and leaves out the owner.
        Assert.Contains(" Cleo", EngineDriver.ScreenTexts);
        Assert.DoesNotContain(" Owner", EngineDriver.ScreenTexts);
        // Ticking a player publishes that player's Steam ID, not the actor number, in Helpers.
        Cinema.Click(" Bob");
        Assert.Equal(new[] { "76561198000000102" }, Cinema.Published.Last().Helpers);

        // A helper command is [command byte, text, double]. Here actor 2 loads the film from 0,
        // and one frame later the host has published it as playing and logged it.
        PhotonDriver.Deliver(CinemaNetwork.HelperEvent, new object[] { (byte)CinemaShow.Cmd.Load, Cinema.Film, 0d }, 2);
        EngineDriver.Frame();
        Assert.Equal(Cinema.Film, Cinema.Net.Current.Url);
        Assert.Equal(PlaybackStatus.Playing, Cinema.Net.Current.Status);
        Assert.Contains("Helper 76561198000000102 ran Load.", Cinema.Log);
    }

    [Fact]
    public void HostRunsOnlyListedHelpersAndNeverTheirResize()
    {
        Cinema.Reset();
        Cinema.StartAsOwner((2, "Bob"), (3, "Cleo"));
        // The state is published directly with one helper and the film loaded, and its revision is
        // kept so every rejected command below can be checked against it.
        Cinema.Net.Publish(CinemaCommands.Load(CinemaCommands.SetHelpers(Cinema.Net.Current, new[] { "76561198000000102" }), Cinema.Film, CinemaNetwork.Now, 0));
        int rev = Cinema.Net.Current.Revision;
        // Delivers a helper event from the given actor and runs one frame so the host handles it.
        void From(int actor, params object[] cmd) { PhotonDriver.Deliver(CinemaNetwork.HelperEvent, cmd, actor); EngineDriver.Frame(); }

        // Actor 3 is not in Helpers, so its stop is only logged.
        From(3, (byte)CinemaShow.Cmd.Stop, "", 0d);
        Assert.Contains("Helper command from non-helper 3 ignored.", Cinema.Log);
        // Even from the listed helper, a resize, a NaN seek and a non-https load are each refused
        // without publishing.
        From(2, (byte)CinemaShow.Cmd.Resize, "", 50d);
        From(2, (byte)CinemaShow.Cmd.Seek, "", double.NaN);
        From(2, (byte)CinemaShow.Cmd.Load, "http://203.0.113.7/a.mp4", 0d);
        From(2, (byte)CinemaShow.Cmd.Seek, "", 10);          // an int where a double goes: logged, not thrown
        // None of the five commands above raised the revision.
        Assert.Equal(rev, Cinema.Net.Current.Revision);
        Assert.Contains("Load rejected: Only https:// URLs are supported.", Cinema.Log);
        Assert.Contains("Cinema extra event: System.InvalidCastException", Cinema.Log);

        Join(5, "Bob", steamOf: 2);                         // the grant follows Bob's Steam ID to his new actor
        // Pause from the new actor is accepted. A +30 seek from actor 2 then moves the paused
        // position by exactly 30, and the screen size keeps its default of 100.
        From(5, (byte)CinemaShow.Cmd.Pause, "", 0d);
        double at = Cinema.Net.Current.MediaPosition;
        From(2, (byte)CinemaShow.Cmd.Seek, "", 30d);
        Assert.Equal(PlaybackStatus.Paused, Cinema.Net.Current.Status);
        Assert.Equal(at + 30, Cinema.Net.Current.MediaPosition, 3);
        Assert.Equal(100f, Cinema.Net.Current.TvPose[4]);
    }

    [Fact]
    public void HelperPanelAndRemoteSendToTheHostUntilTheGrantEnds()
    {
        Cinema.Reset();
        Cinema.Serve(_ => Cinema.Video());
        Cinema.Start(local: 2, master: 1, others: (1, "Host"));
        // This one state object is reused: the end of the test raises its Revision and empties
        // Helpers to withdraw the grant.
        var granted = new CinemaState { Revision = 1, Helpers = new[] { Me }, Url = Cinema.Film, Status = PlaybackStatus.Playing, ReferenceTime = CinemaNetwork.Now };
        Cinema.FromHost(granted);
        // F3 opens the viewer menu; for a helper it adds the Playback section but no host-only
        // section.
        Cinema.Press(KeyCode.F3);
        Assert.Contains("<color=#FFD700>You are a host helper: you can control playback.</color>", EngineDriver.ScreenTexts);
        Assert.Contains("Playback", EngineDriver.ScreenTexts);
        Assert.DoesNotContain("Stream", EngineDriver.ScreenTexts);
        Assert.DoesNotContain("People", EngineDriver.ScreenTexts);
        Assert.DoesNotContain("Place TV in front of me", EngineDriver.ScreenTexts);

        Cinema.Type("REPOCinemaUrl", Cinema.Film);
        Cinema.Click("Load");
        Cinema.Click("Pause");
        Cinema.Click("Stop");
        Cinema.Click("-10s");
        // Each button sent one command to the master instead of changing local state. Flattened,
        // the payloads read: load (1) with the film, pause (3), stop (4) and seek (5) by -10.
        var sent = Cinema.Sent(CinemaNetwork.HelperEvent).ToList();
        Assert.All(sent, e => Assert.Equal(ReceiverGroup.MasterClient, e.Receivers));
        Assert.Equal(new object[] { (byte)1, Cinema.Film, 0d, (byte)3, "", 0d, (byte)4, "", 0d, (byte)5, "", -10d },
            sent.SelectMany(e => (object[])e.Content));
        Cinema.Press(KeyCode.F3);

        // Delete takes the remote out, and Return sends pause to the host; a helper's remote shows
        // no screen-size hint.
        Cinema.Press(KeyCode.Delete);
        Assert.True(RemoteOut);
        Cinema.Press(KeyCode.Return);
        Assert.Equal(new object[] { (byte)3, "", 0d }, LastCommand);
        Assert.Contains("Pause - sent to the host", Cinema.Screen);
        Assert.DoesNotContain("Up/Down", Cinema.Screen);
        Cinema.Press(KeyCode.UpArrow);
        // Up sends nothing from a helper: the count stays at the four panel commands plus the one
        // pause.
        Assert.Equal(5, Cinema.Sent(CinemaNetwork.HelperEvent).Count());

        granted.Revision = 2;
        granted.Helpers = Array.Empty<string>();
        // A newer state without the local ID puts the remote away, and Delete can no longer bring
        // it out.
        Cinema.FromHost(granted);
        Assert.False(RemoteOut);
        Cinema.Press(KeyCode.Delete);
        Assert.False(RemoteOut);
    }

    [Fact]
    public void HostRemotePlaysPausesSeeksAndResizes()
    {
        Cinema.Reset();
        Cinema.StartAsOwner();
        Cinema.Press(KeyCode.Delete);
        Assert.True(RemoteOut);
        // Return with nothing loaded only shows a note; the host's remote also lists the
        // screen-size keys.
        Cinema.Press(KeyCode.Return);
        Assert.Contains("Nothing is playing", Cinema.Screen);
        Assert.Contains("Up/Down: screen size", Cinema.Screen);
        Cinema.Press(KeyCode.Delete);
        Assert.False(RemoteOut);

        ShowFilm();
        Cinema.Press(KeyCode.Delete);
        Cinema.Press(KeyCode.Return);
        Assert.Equal(PlaybackStatus.Paused, Cinema.Net.Current.Status);
        double at = Cinema.Net.Current.MediaPosition;
        // Right and Left seek by +10 and -10 s, and Up grows the screen from 100 to 110.
        Cinema.Press(KeyCode.RightArrow);
        Assert.Equal(at + 10, Cinema.Net.Current.MediaPosition, 3);
        Cinema.Press(KeyCode.LeftArrow);
        Assert.Equal(at, Cinema.Net.Current.MediaPosition, 3);
        Cinema.Press(KeyCode.UpArrow);
        Assert.Equal(110f, Cinema.Net.Current.TvPose[4]);
        GameDriver.ChatActive = true;                       // keys typed into chat are not for the remote
        Cinema.Press(KeyCode.Return);
        Assert.Equal(PlaybackStatus.Paused, Cinema.Net.Current.Status);
        GameDriver.ChatActive = false;
        // With chat closed again, Return toggles pause back to playing.
        Cinema.Press(KeyCode.Return);
        Assert.Equal(PlaybackStatus.Playing, Cinema.Net.Current.Status);
        Assert.Contains("Play", Cinema.Screen);
    }

    [Fact]
    public void WelcomeAndInviteLinesForPlayersWithoutThePlugin()
    {
        Cinema.Reset();
        Cinema.StartAsOwner((2, "Bob"));
        Cinema.Panel("People");
        // Both chat toggles are turned on in the People section before the panel is closed.
        Cinema.Click(WelcomeBox);
        Cinema.Click(" Cinema invite in chat during shows");
        Cinema.Press(KeyCode.Insert);
        Join(3, "Carl");
        Join(4, "Dana");
        Join(5, "Eve", plugin: true);
        // No line by 7.9 s and one line by 8.1 s, so a welcome goes out about 8 s after the joins.
        // It names everyone due at once and skips the player who has the plugin.
        EngineDriver.Seconds(7.9f);
        Assert.Empty(GameDriver.ChatLines);
        EngineDriver.Seconds(0.2f);
        Assert.Equal(new[] { "Welcome Carl & Dana to Cinema Room" }, GameDriver.ChatLines);

        ShowFilm();
        // Once the film shows, the invite follows and counts the three players without the mod; no
        // second invite comes in the next 30 s.
        Assert.True(EngineDriver.Until(() => GameDriver.ChatLines.Count == 2, 20));
        Assert.Equal("Get REPO Cinema on Thunderstore to watch the TV!", GameDriver.ChatLines.Last());
        Assert.Contains("Chat cinema invite sent for 3 player(s) without the mod.", Cinema.Log);
        EngineDriver.Seconds(30);
        Assert.Equal(2, GameDriver.ChatLines.Count);
    }

    [Fact]
    public void ChatLinesKeepTheirGapWaitForChatAndRepeatOnlyAfterAnHourAway()
    {
        Cinema.Reset();
        Cinema.StartAsOwner();
        Cinema.Panel("People");
        Cinema.Click(WelcomeBox);
        Cinema.Press(KeyCode.Insert);
        // Chat is marked active before the joins, so a due welcome has to wait.
        GameDriver.ChatActive = true;
        Join(3, "Carl");
        EngineDriver.Seconds(3);
        Join(4, "Dana");
        EngineDriver.Seconds(6);
        Assert.Empty(GameDriver.ChatLines);                 // Carl is due, but chat is being typed in
        GameDriver.ChatActive = false;
        // The held line goes out on the first frame after chat closes.
        EngineDriver.Frame();
        Assert.Equal(new[] { "Welcome Carl to Cinema Room" }, GameDriver.ChatLines);
        EngineDriver.Seconds(5.9f);                         // Dana is due 2 s later; the gap holds her to 6
        Assert.Single(GameDriver.ChatLines);
        EngineDriver.Seconds(0.2f);
        Assert.Equal("Welcome Dana to Cinema Room", GameDriver.ChatLines.Last());

        // The player leaves and returns 60 s later under actor 6 with the same Steam ID; less than
        // an hour away, so no new welcome.
        PhotonDriver.Leave(3);
        EngineDriver.Seconds(60);
        Join(6, "Carl", steamOf: 3);                        // back under a new actor
        EngineDriver.Seconds(10);
        Assert.Equal(2, GameDriver.ChatLines.Count);
        PhotonDriver.Leave(6);
        // A 5 s step lets an hour pass quickly; finally restores the shared step so later tests
        // run at normal frame time.
        float step = EngineDriver.Step;
        try { EngineDriver.Step = 5f; EngineDriver.Seconds(3600); }
        finally { EngineDriver.Step = step; }
        // After more than an hour away, the same Steam ID is welcomed again.
        Join(7, "Carl", steamOf: 3);
        EngineDriver.Seconds(9);
        Assert.Equal(3, GameDriver.ChatLines.Count);
    }
}
