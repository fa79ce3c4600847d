/*
 * Checks loading a video link and keeping the TV in step with the shared state. Covered are the
 * link check (HEAD or ranged GET, with redirects), the countdown start, the transport buttons,
 * drift correction, and teardown on stop or a scene load. Cinema.Serve sets how the HTTP side
 * answers and returns the requests it saw. Settle waits for the player to reach Starting or Error.
 * Tests compare the published reference time and media position with Player.time.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using REPOCinema.Core;
using UnityEngine;
using UnityEngine.Video;
using Xunit;

namespace REPOCinema.Tests;

public class PlaybackTests
{
    /// <summary>
    /// Becomes null once playback stops or the scene changes, and several tests assert exactly
    /// that.
    /// </summary>
    static VideoPlayer Player => Cinema.Find<VideoPlayer>();

    /// <summary>
    /// Returns "ok" when the status starts with Starting, the error text on Error, or "timeout", so
    /// a failed assertion shows the reason.
    /// </summary>
    static string Settle() =>
        EngineDriver.Until(() => Cinema.Playback.Status == "Error" || Cinema.Playback.Status.StartsWith("Starting"), 10)
            ? Cinema.Playback.Status == "Error" ? Cinema.Playback.Error : "ok" : "timeout";

    [Fact]
    public void LoadedLinkIsCheckedPlacedPublishedAndPlayedInSync()
    {
        Cinema.Reset();
        // Collects every request served; used later to show the link was checked with one HEAD.
        var seen = Cinema.Serve(_ => Cinema.Video());
        Cinema.StartAsOwner();
        Cinema.Panel("Playback");
        Cinema.Type("REPOCinemaUrl", Cinema.Film);
        // Load is clicked on the GUI directly, and one frame lets the host publish the state.
        EngineDriver.ClickGui("Load");
        EngineDriver.Frame();

        var s = Cinema.Published.Last();
        Assert.Equal(Cinema.Film, s.Url);
        Assert.Equal(PlaybackStatus.Playing, s.Status);
        Assert.Equal(new[] { 0f, 0.1f, 4f, 0f }, s.TvPose[..4].Select(v => (float)System.Math.Round(v, 3)));
        // The countdown is on by default: playback is anchored at its end.
        Assert.Equal(s.ReferenceTime, s.CountdownUntil);
        // The reference time is about 10 s ahead of now: the default countdown.
        Assert.Equal(10, s.ReferenceTime - CinemaNetwork.Now, tolerance: 0.1);
        Assert.NotNull(Cinema.Find<CinemaWorldObject>());

        // States for the same link that come while it is checked and prepared leave the load going.
        for (int i = 0; i < 30 && !Cinema.Playback.ContentShowing; i++)
        {
            // A state that changes only the title keeps the same link, and it must not restart the
            // load.
            Cinema.Net.Publish(CinemaCommands.ShowTitle(Cinema.Net.Current, "", CinemaNetwork.Now));
            EngineDriver.Frame();
        }
        Assert.Equal("ok", Settle());
        // A single request shows that none of those states restarted the check.
        Assert.Equal(HttpMethod.Head, seen.Single().Method);
        EngineDriver.Frames(2);
        // Before the countdown ends, the player is prepared but held at time 0.
        Assert.False(Player.isPlaying);
        Assert.Equal(0, Player.time);
        // From 2 s past the anchor, the player's time should equal now minus the reference time.
        EngineDriver.Until(() => CinemaNetwork.Now >= s.ReferenceTime + 2, 15);
        Assert.Equal("Playing", Cinema.Playback.Status);
        Assert.True(Player.isPlaying);
        // In sync within the drift the TV lets pass.
        Assert.Equal(CinemaNetwork.Now - s.ReferenceTime, Player.time, tolerance: 0.75);
    }

    [Fact]
    public void BadLinksShowTheirErrorAndPublishNothing()
    {
        Cinema.Reset();
        Cinema.StartAsOwner();
        // A web-page link is refused in the panel before any state is published or TV placed.
        Cinema.LoadLink("https://youtu.be/abc");
        Assert.Contains("<color=#ff6060>This looks like a web page", Cinema.Screen);
        Assert.Empty(Cinema.Published);
        Assert.Null(Cinema.Find<CinemaWorldObject>());
    }

    [Fact]
    public void PreflightWalksRedirectsAndChecksEachAnswer()
    {
        Cinema.Reset();
        var seen = Cinema.Serve(r =>
        {
            // Each path sets one server answer: a redirect, a redirect to a private address, a
            // redirect to itself, a Found with no Location, a refused HEAD, 403, 404, an HTML
            // page, or a thrown network error. Any other path gets the video.
            var path = r.RequestUri.AbsolutePath;
            if (path == "/moved.mp4") return Redirect("/film.mp4");
            if (path == "/private.mp4") return Redirect("https://10.0.0.2/x.mp4");
            if (path == "/loop.mp4") return Redirect("/loop.mp4");
            if (path == "/nowhere.mp4") return new HttpResponseMessage(HttpStatusCode.Found);
            if (path == "/nohead.mp4" && r.Method == HttpMethod.Head) return new HttpResponseMessage(HttpStatusCode.MethodNotAllowed);
            if (path == "/secret.mp4") return new HttpResponseMessage(HttpStatusCode.Forbidden);
            if (path == "/gone.mp4") return new HttpResponseMessage(HttpStatusCode.NotFound);
            if (path == "/page.mp4") return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html/>", null, "text/html") };
            if (path == "/down.mp4") throw new HttpRequestException("connection refused");
            return Cinema.Video();
        });
        Cinema.StartAsOwner();
        // Loads the path on the fixed https host and returns Settle's result.
        string Try(string path) { Cinema.LoadLink("https://203.0.113.7" + path); return Settle(); }

        // A relative redirect to the video path is followed to success.
        Assert.Equal("ok", Try("/moved.mp4"));
        Assert.Equal("Private, loopback or reserved addresses are not allowed.", Try("/private.mp4"));
        Assert.Equal("Too many redirects.", Try("/loop.mp4"));
        Assert.Equal("Bad redirect.", Try("/nowhere.mp4"));
        // When HEAD gets 405, the check still succeeds with a GET for the first byte only, as its
        // Range header shows.
        Assert.Equal("ok", Try("/nohead.mp4"));
        Assert.Equal("bytes=0-0", seen.Last().Headers.Range.ToString());
        Assert.Equal("Access denied by server (HTTP 403).", Try("/secret.mp4"));
        Assert.Equal("Server returned HTTP 404.", Try("/gone.mp4"));
        Assert.Equal("Server returned a web page, not a video file.", Try("/page.mp4"));
        Assert.StartsWith("Network error: ", Try("/down.mp4"));
        // The error shows in the panel and on the TV.
        EngineDriver.Frame();
        Assert.Contains("<color=#ff6060>Network error: ", Cinema.Screen);
        // The TV's own status text reads Error too.
        Assert.Equal("Error", Cinema.Find<CinemaWorldObject>().StatusText.text);
    }

    static HttpResponseMessage Redirect(string to)
    {
        // A 302 Found whose Location may be relative, which leaves resolving it to the code under
        // test.
        var r = new HttpResponseMessage(HttpStatusCode.Found);
        r.Headers.Location = new System.Uri(to, System.UriKind.RelativeOrAbsolute);
        return r;
    }

    [Fact]
    public void TransportButtonsMoveTheSharedPositionAndTheTvFollows()
    {
        Cinema.Reset();
        Cinema.Serve(_ => Cinema.Video());
        Cinema.StartAsOwner();
        Cinema.LoadLink(Cinema.Film);
        var start = Cinema.Published.Last().ReferenceTime;
        // Waits until 20 s past the anchor, so the pause lands near position 20.
        EngineDriver.Until(() => CinemaNetwork.Now >= start + 20, 40);

        Cinema.Click("Pause");
        var paused = Cinema.Published.Last();
        Assert.Equal(PlaybackStatus.Paused, paused.Status);
        Assert.Equal(20, paused.MediaPosition, tolerance: 0.1);
        Assert.False(Player.isPlaying);
        // On the paused position, +30 then -10 are published exactly (+30, then +20 overall), and
        // the paused player matches within two frames.
        Cinema.Click("+30s");
        Assert.Equal(paused.MediaPosition + 30, Cinema.Published.Last().MediaPosition, tolerance: 0.001);
        Cinema.Click("-10s");
        Assert.Equal(paused.MediaPosition + 20, Cinema.Published.Last().MediaPosition, tolerance: 0.001);
        EngineDriver.Frames(2);
        Assert.Equal(paused.MediaPosition + 20, Player.time, tolerance: 0.001);

        // Play publishes a new anchor, and the player is running 3 s after it.
        Cinema.Click("Play");
        var playing = Cinema.Published.Last();
        Assert.Equal(PlaybackStatus.Playing, playing.Status);
        EngineDriver.Until(() => CinemaNetwork.Now >= playing.ReferenceTime + 3, 10);
        Assert.True(Player.isPlaying);
        // Drift over 0.75 s is corrected within a second; smaller drift is left alone.
        var before = Player.time;
        // 0.5 s ahead is under the 0.75 s allowance and is kept, so the player runs on to before +
        // 0.5 + 1.1. 2 s ahead is over it and is pulled back to the expected position.
        Player.time += 0.5;
        EngineDriver.Seconds(1.1f);
        Assert.Equal(before + 0.5 + 1.1, Player.time, tolerance: 0.05);
        Player.time += 2;
        EngineDriver.Seconds(1.1f);
        Assert.Equal(playing.ExpectedPosition(CinemaNetwork.Now), Player.time, tolerance: 0.1);

        // Stop publishes an empty URL, destroys the player and hides the content.
        Cinema.Click("Stop");
        Assert.Equal("", Cinema.Published.Last().Url);
        Assert.Equal("Stopped", Cinema.Playback.Status);
        Assert.Null(Player);
        Assert.False(Cinema.Playback.ContentShowing);
    }

    [Fact]
    public void SceneLoadRemovesTheTvAndStopsPlayback()
    {
        Cinema.Reset();
        Cinema.Serve(_ => Cinema.Video());
        Cinema.StartAsOwner();
        Cinema.LoadLink(Cinema.Film);
        Assert.Equal("ok", Settle());
        // Loading another scene removes the TV and the player without any command.
        EngineDriver.LoadScene("Level2");
        EngineDriver.Frame();
        Assert.Null(Cinema.Find<CinemaWorldObject>());
        Assert.Null(Player);
        Assert.False(Cinema.Playback.ContentShowing);
    }
}
