/*
 * Drives the cinema's show features end to end through the Cinema, EngineDriver and PhotonDriver
 * helpers. A host clicks panel controls and the tests read the states it publishes from
 * Cinema.Published. A viewer receives states through Cinema.FromHost, and the tests read what it
 * draws from Cinema.Screen and EngineDriver.ScreenTexts. Time moves only through
 * EngineDriver.Seconds, Frames and Until, so each timed overlay is checked just before and just
 * after its deadline. Every test begins with Host, HostLoads or Viewer, all of which call
 * Cinema.Reset, so no state carries over between tests.
 */
using System.Linq;
using Photon.Pun;
using REPOCinema.Core;
using UnityEngine;
using Xunit;

namespace REPOCinema.Tests;

// The show: now playing, feature switches, countdown, intermission, announcements, stats and the
// overlays every screen draws from the shared state.
public class ShowTests
{
    /// <summary>
    /// Exact rich-text markup of the now-playing banner, matched verbatim in Cinema.Screen, so any
    /// change to the banner's size or colour tags has to be made here as well.
    /// </summary>
    const string Banner = "<size=20><color=#FFD700>N O W   P L A Y I N G</color></size>";

    /// <summary>
    /// Enumerable.Last throws on an empty sequence, so Last is read only after an action that
    /// publishes a state.
    /// </summary>
    static CinemaState Last => Cinema.Published.Last();

    [Fact]
    public void NowPlayingSavesClearsAndShowsTheBanner()
    {
        Host("Playback");
        // The padded input checks that Save trims the title, so the published title is exactly
        // "Alien".
        Cinema.Type("#0", "  Alien ");
        Cinema.Click("Save");
        Assert.Equal("Alien", Last.NowPlaying);
        Assert.Contains("Saved", Cinema.Screen);
        // Clear sets the title to the empty string, not null, and no banner may be drawn for an
        // empty title.
        Cinema.Click("Clear");
        Assert.Equal("", Last.NowPlaying);
        Assert.DoesNotContain(Banner, Cinema.Screen);

        Cinema.Type("#2", "Alien");
        // Show title now sets the title and stamps NowPlayingShownAt, which starts the banner's
        // timer; the banner appears only once the next frame has been drawn.
        Cinema.Click("Show title now");
        Assert.Equal("Alien", Last.NowPlaying);
        Assert.True(Last.NowPlayingShownAt > 0);
        EngineDriver.Frame();
        Assert.Contains(Banner, Cinema.Screen);
        Assert.Contains("Alien", EngineDriver.ScreenTexts);
        // The banner lasts five seconds: it is still shown at 4.9 s and has gone by 5.1 s.
        EngineDriver.Seconds(4.9f);
        Assert.Contains(Banner, Cinema.Screen);
        EngineDriver.Seconds(0.2f);
        Assert.DoesNotContain(Banner, Cinema.Screen);
    }

    [Fact]
    public void FeatureSwitchesPublishTheSetAndViewersHonourIt()
    {
        Host("Playback");
        // Each Switch toggles its feature, and after every switch in all four sections has been
        // toggled Features is 0, so the set started with all of them on.
        foreach (var (section, labels) in new[] {
                     ("Playback", new[] { "Now playing" }),
                     ("Show", new[] { "Countdown", "Intermission", "Announcements", "Show stats" }),
                     ("Audience", new[] { "Reactions", "Emoji rain", "Film vote", "Quiz" }),
                     ("Screen", new[] { "Host spotlight" }) })
        {
            Cinema.Panel(section);
            foreach (var label in labels) Cinema.Switch(label);
        }
        Assert.Equal(0, Last.Features);
        Cinema.Panel("Audience");
        Cinema.Switch("Quiz");
        // Features is a bit set: with only Quiz toggled back on, it equals the integer value of
        // the Quiz flag alone.
        Assert.Equal((int)CinemaFeature.Quiz, Last.Features);

        Viewer();
        // The viewer receives a state with every overlay running but Features cleared, so each
        // overlay has to be suppressed by the feature set alone and not by missing data.
        var s = Busy(CinemaNetwork.Now);
        s.Features = 0;
        Cinema.FromHost(s);
        EngineDriver.Frame();
        foreach (var overlay in new[] { "N O W", "INTERMISSION", "ANNOUNCEMENT", "QUIZ", "Show stats", "Vote for the next film", "The show starts soon" })
            Assert.DoesNotContain(overlay, Cinema.Screen);
        // Reaction index 0 is LOL, as the stats test shows; with reactions off, three of them plus
        // a press of key 1 draw nothing and send no vote, reaction or quiz answer.
        for (int i = 0; i < 3; i++) PhotonDriver.Deliver(CinemaNetwork.ReactionEvent, (byte)0, 1);
        Cinema.Press(KeyCode.Alpha1);
        EngineDriver.Frames(2);
        Assert.DoesNotContain("<color=#FFD933><b>LOL</b></color>", EngineDriver.ScreenTexts);
        // The host spotlight is the Light named REPOCinema_Spotlight, and it must stay disabled
        // while its feature is off.
        Assert.DoesNotContain(Object.FindObjectsOfType<Light>(), l => l.name == "REPOCinema_Spotlight" && l.enabled);
        Assert.DoesNotContain(PhotonDriver.Outbox, e => e.Code is CinemaNetwork.VoteEvent or CinemaNetwork.ReactionEvent or CinemaFun.QuizEvent);
    }

    [Fact]
    public void CountdownBeepsOnEverySecondAndPlaybackStartsAsItEnds()
    {
        var loaded = HostLoads();
        // With the countdown on, loading sets ReferenceTime equal to CountdownUntil, ten seconds
        // ahead on the network clock; the range 9.9 to 10 allows for the time the load itself
        // takes.
        Assert.Equal(loaded.ReferenceTime, loaded.CountdownUntil);
        Assert.InRange(loaded.CountdownUntil - CinemaNetwork.Now, 9.9, 10);
        Assert.Contains("<color=#FFD700>10</color>", Cinema.Screen);
        Assert.Contains("The show starts soon", Cinema.Screen);

        // Exactly one AudioSource plays one-shots, and its OneShots list records each clip played,
        // so the list's length is the beep count.
        var beeps = Object.FindObjectsOfType<AudioSource>().Single(a => a.OneShots.Count > 0).OneShots;
        // Until steps the engine until the condition holds and returns false if it never does
        // within the limit given.
        Assert.True(EngineDriver.Until(() => Cinema.Playback.Status == "Playing", 30));
        Assert.True(CinemaNetwork.Now >= loaded.ReferenceTime);
        // A 10 s countdown beeps once per second, 10 beeps in all; beeps[0] and beeps[8] are the
        // same clip, while the last one, beeps[9], is a different clip.
        Assert.Equal(10, beeps.Count);
        Assert.NotSame(beeps[0], beeps[9]);
        Assert.Same(beeps[0], beeps[8]);
        Assert.DoesNotContain("The show starts soon", Cinema.Screen);
    }

    [Fact]
    public void IntermissionPausesShowsTheTimerAndResumes()
    {
        HostLoads();
        Assert.True(EngineDriver.Until(() => Cinema.Playback.Status == "Playing", 30));
        Cinema.Panel("Show");
        // Start break pauses playback and sets IntermissionUntil 300 s after ReferenceTime, a
        // five-minute default that the overlay already shows as 4:59.
        Cinema.Click("Start break");
        Assert.Equal(PlaybackStatus.Paused, Last.Status);
        Assert.Equal(300, Last.IntermissionUntil - Last.ReferenceTime, 3);
        Assert.Equal("Paused", Cinema.Playback.Status);
        Assert.Contains("INTERMISSION", Cinema.Screen);
        Assert.Contains("The film continues in 4:59", Cinema.Screen);
        Cinema.Click("End break now");
        // Ending early resumes playback and sets IntermissionUntil back to 0, which hides the
        // overlay.
        Assert.Equal((PlaybackStatus.Playing, 0d), (Last.Status, Last.IntermissionUntil));
        Assert.DoesNotContain("INTERMISSION", Cinema.Screen);

        // Slider index 1 on the Show panel sets the break to one minute; when that minute runs out
        // the host resumes on its own, with IntermissionUntil back at 0, and the panel offers
        // Start break again.
        EngineDriver.Slide(1, 1);
        Cinema.Click("Start break");
        Assert.Contains("1 min", Cinema.Screen);
        Assert.Equal(PlaybackStatus.Paused, Last.Status);
        EngineDriver.Seconds(60);
        Assert.Equal((PlaybackStatus.Playing, 0d), (Last.Status, Last.IntermissionUntil));
        Assert.True(EngineDriver.Until(() => Cinema.Playback.Status == "Playing", 4));
        Assert.Contains("Start break", Cinema.Screen);
    }

    [Fact]
    public void AnnouncementShowsForEightSecondsAndBlankIsNotSent()
    {
        Host("Show");
        // A blank announcement is rejected before anything is published, so Published stays empty.
        Cinema.Type("#0", "   ");
        Cinema.Click("Send");
        Assert.Empty(Cinema.Published);
        // The < and > characters are removed, turning "Popcorn <now>" into "Popcorn now", so the
        // text cannot add rich-text tags to the overlay.
        Cinema.Type("#0", "Popcorn <now>");
        Cinema.Click("Send");
        Assert.Equal("Popcorn now", Last.Announcement);
        // AnnounceUntil is eight seconds past the network clock, compared to one decimal place;
        // the overlay is still up at 7.8 s and gone at 8.0 s.
        Assert.Equal(8, Last.AnnounceUntil - CinemaNetwork.Now, 1);
        Assert.Contains("<size=26>Popcorn now</size>", Cinema.Screen);
        EngineDriver.Seconds(7.8f);
        Assert.Contains("ANNOUNCEMENT", Cinema.Screen);
        EngineDriver.Seconds(0.2f);
        Assert.DoesNotContain("ANNOUNCEMENT", Cinema.Screen);
    }

    [Fact]
    public void StatsLineOnRequestAndAfterAShowOfAMinute()
    {
        HostLoads();
        // A state request from actor 2 marks that actor as running the mod, which is why the stats
        // report "1 with the mod".
        PhotonDriver.Deliver(CinemaNetwork.RequestStateEvent, null, 2);
        Assert.True(EngineDriver.Until(() => Cinema.Playback.Status == "Playing", 30));
        // Actor 2 reacts LOL, LOL, then GG (indices 0, 0 and 3), giving LOL 2 and GG 1 and a top
        // reactor with 3 reactions.
        for (int i = 0; i < 3; i++) PhotonDriver.Deliver(CinemaNetwork.ReactionEvent, (byte)(i == 2 ? 3 : 0), 2);
        Cinema.Panel("Show");
        Cinema.Click("Show stats now");
        const string line = "Viewers: 1 (1 with the mod)  |  Reactions: LOL 2, Heart 0, WOW 0, GG 1  |  Top reactor: Ann (3)";
        // The published stats text joins its parts with spaced pipes, whereas the overlay puts
        // each part on its own line; the show time is counted in whole minutes, 0 here.
        Assert.Equal("Show stats  |  0 min  |  " + line, Last.StatsText);
        Assert.Contains("Show stats\n0 min\nViewers", Cinema.Screen);
        var count = Cinema.Published.Count;

        // Once the show has run past a minute, Stop publishes two states, and the last of them
        // carries the stats line, now reading 1 min.
        EngineDriver.Seconds(61);
        Cinema.Panel("Playback");
        Cinema.Click("Stop");
        Assert.Equal("Show stats  |  1 min  |  " + line, Last.StatsText);
        Assert.Equal(count + 2, Cinema.Published.Count);
    }

    [Fact]
    public void ViewerDrawsEveryOverlayFromTheSharedState()
    {
        Viewer();
        var s = Busy(CinemaNetwork.Now);
        Cinema.FromHost(s);
        EngineDriver.Frame();
        var screen = Cinema.Screen;
        // Each expected string traces back to Busy: the two-minute intermission reads 1:59, the
        // countdown set to now + 5 shows 5, and the parts of the stats text are drawn on separate
        // lines.
        foreach (var overlay in new[] { Banner, "INTERMISSION", "The film continues in 1:59", "Popcorn", "Year?", "[1]  1979",
                     "Show stats\n3 min", "Vote for the next film", "[1 / [] Alien  -  0 vote(s)", ">5<", "The show starts soon" })
            Assert.Contains(overlay, screen);
        // Key 1 answers both the vote and the quiz, so a single press sends both a VoteEvent and a
        // QuizEvent.
        Cinema.Press(KeyCode.Alpha1);
        Assert.Contains(PhotonDriver.Outbox, e => e.Code == CinemaNetwork.VoteEvent);
        Assert.Contains(PhotonDriver.Outbox, e => e.Code == CinemaFun.QuizEvent);

        // Revealing answer index 1 marks the second choice, 1986, as correct and draws the
        // leaderboard rows that are passed in.
        s = CinemaCommands.RevealQuiz(s, 1, new[] { "Ann  1" });
        Cinema.FromHost(s);
        Assert.Contains("[2]  1986  (correct)", Cinema.Screen);
        Assert.Contains("Leaderboard</color>\nAnn  1", Cinema.Screen);
        // Heat receives 2 votes against 1 for Alien, so EndVote names Heat as the winner.
        var tallied = CinemaCommands.SetVoteCounts(s, new[] { 1, 2 });
        tallied.VoteEnds = CinemaNetwork.Now;                  // the poll's deadline passes
        Cinema.FromHost(tallied);
        Cinema.FromHost(CinemaCommands.EndVote(tallied));
        Assert.Contains("<color=#FFD700>Winner:</color> Heat", Cinema.Screen);
        // Nine seconds outlasts both the five-second banner and the eight-second announcement, and
        // by then the winner line and the countdown have cleared as well.
        EngineDriver.Seconds(9);
        foreach (var gone in new[] { Banner, "Popcorn", "Winner", "The show starts soon" })
            Assert.DoesNotContain(gone, Cinema.Screen);
    }

    [Fact]
    public void BannerComesWithTheShowButNotForAnOldShowingOrWhenOff()
    {
        // With no film playing, a title shown ten seconds earlier raises no banner.
        Viewer(film: false);
        double now = CinemaNetwork.Now;
        var s = CinemaCommands.ShowTitle(new CinemaState { Revision = 1 }, "Alien", now - 10);
        Cinema.FromHost(s);
        Assert.DoesNotContain(Banner, Cinema.Screen);
        // Move places the TV before Load starts the film at the current time, and the banner then
        // appears for this showing even though the title was set earlier.
        s = CinemaCommands.Load(CinemaCommands.Move(s, 0, 0, 4, 180), Cinema.Film, now, 0);
        Cinema.FromHost(s);
        Assert.True(EngineDriver.Until(() => Cinema.Screen.Contains(Banner), 30));
        Assert.Contains("Alien", EngineDriver.ScreenTexts);
        EngineDriver.Seconds(5.1f);
        Assert.DoesNotContain(Banner, Cinema.Screen);
        // Changing NowPlaying while the film runs shows the new title at once.
        s = CinemaCommands.SetNowPlaying(s, "Heat");
        Cinema.FromHost(s);
        Assert.Contains("Heat", EngineDriver.ScreenTexts);
        EngineDriver.Seconds(5.1f);
        // With the NowPlaying feature off, even a fresh ShowTitle draws no banner.
        s = CinemaCommands.SetFeature(s, CinemaFeature.NowPlaying, false);
        Cinema.FromHost(CinemaCommands.ShowTitle(s, "Heat", CinemaNetwork.Now));
        Assert.DoesNotContain(Banner, Cinema.Screen);
    }

    [Fact]
    public void CountdownFollowsItsSliderSwitchAndTheViewersBeepSetting()
    {
        Host("Show");
        // Slider index 0 on the Show panel is the countdown length; its value reaches the config
        // file after two frames.
        EngineDriver.Slide(0, 3);
        EngineDriver.Frames(2);
        Assert.Contains("CountdownSeconds = 3", Cinema.Cfg);
        // With the countdown off, Load leaves CountdownUntil at 0 but still starts the film 3 s
        // ahead through ReferenceTime, and no countdown overlay is drawn.
        Cinema.Switch("Countdown");
        Cinema.Panel("Playback");
        Cinema.Type("REPOCinemaUrl", Cinema.Film);
        Cinema.Click("Load");
        Assert.Equal(0, Last.CountdownUntil);
        Assert.Equal(3, Last.ReferenceTime - CinemaNetwork.Now, 0.1);
        Assert.DoesNotContain("The show starts soon", Cinema.Screen);
        Cinema.Panel("Show");
        Cinema.Switch("Countdown");
        Cinema.Panel("Playback");
        // This second Load reuses the URL still in the field and, with the countdown back on, sets
        // CountdownUntil 3 s ahead.
        Cinema.Click("Load");
        Assert.Equal(3, Last.CountdownUntil - CinemaNetwork.Now, 0.1);

        Viewer();
        var s = Cinema.Net.Current;
        // The first pass beeps 3 times. Between the passes, F3 opens the viewer's settings and the
        // beep option is turned off, so the second countdown adds no beeps and the count stays at
        // the first pass's 3.
        for (int pass = 0; pass < 2; pass++)
        {
            s = s.Clone();
            // The revision is raised on each clone so that the viewer accepts the state as newer
            // than the one it already holds.
            s.Revision++;
            s.CountdownUntil = CinemaNetwork.Now + 3;
            Cinema.FromHost(s);
            Assert.Contains("The show starts soon", Cinema.Screen);
            EngineDriver.Seconds(3);
            Assert.Equal(3, Object.FindObjectsOfType<AudioSource>().Single(a => a.OneShots.Count > 0).OneShots.Count);
            Cinema.Press(KeyCode.F3);
            if (pass == 0) Cinema.Click(" Countdown beeps");
        }
        Assert.Contains("CountdownBeep = false", Cinema.Cfg);
    }

    [Fact]
    public void StatsCountOneShowAndStayQuietForShortShowsOrWhenOff()
    {
        HostLoads();
        Assert.True(EngineDriver.Until(() => Cinema.Playback.Status == "Playing", 30));
        PhotonDriver.Deliver(CinemaNetwork.ReactionEvent, (byte)1, 2);
        Cinema.Click("Stop");
        // A show stopped within its first minute publishes no stats at all.
        Assert.DoesNotContain(Cinema.Published, p => p.StatsText.Length > 0);
        Cinema.Type("REPOCinemaUrl", Cinema.Film);
        Cinema.Click("Load");
        Assert.True(EngineDriver.Until(() => Cinema.Playback.ContentShowing, 30));
        Cinema.Panel("Show");
        Cinema.Click("Show stats now");
        // Stats cover only the new show: the earlier Heart reaction no longer counts, no request
        // has marked anyone as modded, and with no reactions there is no top-reactor part.
        Assert.Equal("Show stats  |  0 min  |  Viewers: 1 (0 with the mod)  |  Reactions: LOL 0, Heart 0, WOW 0, GG 0", Last.StatsText);
        Assert.Single(Cinema.Published, p => p.StatsText.Length > 0);

        // With Show stats off, a show longer than a minute ends without stats: Stop publishes a
        // single state, with an empty Url.
        Cinema.Switch("Show stats");
        EngineDriver.Seconds(61);
        Cinema.Panel("Playback");
        var count = Cinema.Published.Count;
        Cinema.Click("Stop");
        Assert.Equal(("", count + 1), (Last.Url, Cinema.Published.Count));
    }

    /// <summary>The owner hosts with Ann in the room, a film on the web server, and the panel open on a section.</summary>
    static void Host(string section)
    {
        Cinema.Reset();
        Cinema.StartAsOwner((2, "Ann"));
        Cinema.Serve(_ => Cinema.Video());
        Cinema.Panel(section);
    }

    /// <summary>The owner hosts and loads the film from the panel (countdown on: 10 s).</summary>
    static CinemaState HostLoads()
    {
        Host("Playback");
        Cinema.LoadLink(Cinema.Film);
        return Last;
    }

    /// <summary>A viewer (actor 2) of the owner's show, with a film playing on its TV when film is set.</summary>
    static void Viewer(bool film = true)
    {
        Cinema.Reset();
        Cinema.Serve(_ => Cinema.Video());
        Cinema.Start(local: 2, master: 1, others: (1, "Host"));
        if (film) Cinema.Watch();
    }

    /// <summary>The viewer's state with every overlay running.</summary>
    static CinemaState Busy(double now)
    {
        // Each command returns a new state built from the one before, so the calls chain; the
        // intermission's 2 is in minutes, as the 1:59 display shows, and the other durations are
        // in seconds from now.
        var s = CinemaCommands.ShowTitle(Cinema.Net.Current, "Alien", now);
        s = CinemaCommands.StartIntermission(s, now, 2);
        s = CinemaCommands.Announce(s, "Popcorn", now, 8);
        s = CinemaCommands.StartQuiz(s, "Year?", new[] { "1979", "1986" }, now, 20);
        s = CinemaCommands.ShowStats(s, "Show stats  |  3 min", now, 12);
        s = CinemaCommands.StartVote(s, new[] { "Alien", "Heat" }, now, 30);
        s.CountdownUntil = now + 5;
        return s;
    }
}
