/*
 * Tests the cinema's pure rules without any engine: the link validator's syntax, DNS and
 * content-type checks, the gate that accepts shared states, the commands that derive new states,
 * the byte format and the chat texts. Every check builds its inputs directly and asserts on the
 * returned value or on whether the same instance came back. Where a command returns the very same
 * state it was given, the tests treat that as "nothing changed", and the gate and the senders rely
 * on this.
 */
using System;
using System.Net;
using REPOCinema.Core;
using Xunit;

namespace REPOCinema.Tests;

// The rules the cinema's jobs rest on: link checks, the state gate, the commands, the wire format
// and the chat texts.
public class CoreRulesTests
{
    /// <summary>
    /// Builds a state that names its host actor and revision, the two fields the gate checks first.
    /// </summary>
    static CinemaState Hosted(int host = 1, int rev = 1) => new() { HostActor = host, Revision = rev };

    [Fact]
    public void LinkSyntaxRefusesEachKindOfBadLink()
    {
        // The resolver throws, so any DNS lookup during the syntax check would fail the test.
        // ValidateSyntax must decide from the text alone.
        var v = new CinemaUrlValidator(_ => throw new InvalidOperationException("no DNS in syntax checks"));
        string Err(string url) => v.ValidateSyntax(url).Error;
        Assert.Equal("URL is empty.", Err("  "));
        Assert.Equal("URL contains spaces or control characters.", Err("https://a.example/x y.mp4"));
        Assert.Equal("Only https:// URLs are supported.", Err("http://cdn.example.com/a.mp4"));
        Assert.Equal("URLs with embedded credentials are not allowed.", Err("https://u:p@cdn.example.com/a.mp4"));
        // Only 443 and 8443 are allowed, so 8080 fails and an https link on 8443 passes.
        Assert.Equal("Only ports 443 and 8443 are allowed.", Err("https://cdn.example.com:8080/a.mp4"));
        Assert.True(v.ValidateSyntax("https://cdn.example.com:8443/a.mp4").Ok);
        Assert.Equal("Local hostnames are not allowed.", Err("https://media.local/a.mp4"));
        Assert.Equal("Private, loopback or reserved addresses are not allowed.", Err("https://192.168.1.10/a.mp4"));
        Assert.Equal("Private, loopback or reserved addresses are not allowed.", Err("https://[fd00::1]/a.mp4"));
        Assert.Equal("Hostname must be fully qualified.", Err("https://nas/a.mp4"));
        // The page-host check matches on whole host labels, so m.youtube.com is caught but
        // myyoutube.com is not.
        Assert.StartsWith("This looks like a web page", Err("https://m.youtube.com/watch?v=1"));
        // A name that only ends in the same letters as a page host is not one.
        Assert.True(v.ValidateSyntax("https://myyoutube.com/a.mp4").Ok);
    }

    [Fact]
    public void LinkCheckNeedsEveryDnsAnswerPublic()
    {
        // A single private address among the DNS answers fails the whole link, even next to a
        // public one.
        var mixed = new CinemaUrlValidator(_ => new[] { IPAddress.Parse("8.8.8.8"), IPAddress.Parse("10.0.0.5") });
        Assert.Equal("Host resolves to a private, loopback or reserved address.", mixed.Validate("https://cdn.example.com/a.mp4").Error);
        // A lookup that throws and one that returns no addresses give the same error.
        var failing = new CinemaUrlValidator(_ => throw new System.Net.Sockets.SocketException());
        Assert.Equal("Could not resolve host.", failing.Validate("https://cdn.example.com/a.mp4").Error);
        var empty = new CinemaUrlValidator(_ => Array.Empty<IPAddress>());
        Assert.Equal("Could not resolve host.", empty.Validate("https://cdn.example.com/a.mp4").Error);
        var good = new CinemaUrlValidator(_ => new[] { IPAddress.Parse("8.8.4.4") });
        // Spaces around the link are trimmed before it is parsed.
        Assert.Equal("https://cdn.example.com/a.mp4", good.Validate(" https://cdn.example.com/a.mp4 ").Uri.AbsoluteUri);
    }

    [Fact]
    public void BlockedAddressRangesAndContentTypes()
    {
        bool Blocked(string ip) => CinemaUrlValidator.IsBlocked(IPAddress.Parse(ip));
        Assert.True(Blocked("100.64.0.1"));
        Assert.False(Blocked("100.128.0.1"));
        Assert.True(Blocked("172.31.255.255"));
        Assert.False(Blocked("172.32.0.1"));
        Assert.True(Blocked("169.254.169.254"));
        // An IPv4-mapped IPv6 address is checked as the IPv4 address inside it.
        Assert.True(Blocked("::ffff:10.1.2.3"));
        Assert.True(Blocked("224.0.0.1"));
        Assert.False(Blocked("203.0.113.7"));
        Assert.False(Blocked("2001:db8::1"));

        // Parameters after the semicolon are ignored and a missing type passes. Types are compared
        // without regard to case, and the error shows the lowercased form.
        Assert.True(CinemaUrlValidator.CheckContentType("video/mp4; codecs=avc1").Ok);
        Assert.True(CinemaUrlValidator.CheckContentType(null).Ok);
        Assert.Equal("Server returned a web page, not a video file.", CinemaUrlValidator.CheckContentType("text/html; charset=utf-8").Error);
        Assert.Equal("Unsupported content type: application/json", CinemaUrlValidator.CheckContentType("Application/JSON").Error);
    }

    [Fact]
    public void GateTakesStatesOnlyFromTheMasterNamingItself()
    {
        var gate = new CinemaStateGate();
        // A state is refused if its named host is not the sender, or if the sender is not the
        // master.
        Assert.Equal(ApplyResult.RejectedNotHost, gate.TryApply(Hosted(2), senderActor: 2, masterActor: 1, null));
        Assert.Equal(ApplyResult.RejectedNotHost, gate.TryApply(Hosted(2), senderActor: 1, masterActor: 1, null));
        Assert.Equal(ApplyResult.Accepted, gate.TryApply(Hosted(1, 5), 1, 1, null));
        // A repeated revision from the same host is stale. Only a higher one is taken.
        Assert.Equal(ApplyResult.RejectedStale, gate.TryApply(Hosted(1, 5), 1, 1, null));
        // A new host starts its own sequence at any revision.
        Assert.Equal(ApplyResult.Accepted, gate.TryApply(Hosted(3, 1), 3, 3, null));
        var mine = Hosted(3, 2);
        Assert.Equal(ApplyResult.Accepted, gate.TryApply(mine, 3, 3, null));
        // The gate keeps its own copy, so changing the state after it was accepted does not change
        // Current.
        mine.Url = "changed later";
        Assert.Equal("", gate.Current.Url);
        // Reset forgets the last revision, so revision 1 from the same host is accepted again.
        gate.Reset();
        Assert.Equal(ApplyResult.Accepted, gate.TryApply(Hosted(3, 1), 3, 3, null));
    }

    [Fact]
    public void GateRefusesOutOfRangeValuesAndMarkup()
    {
        // Each case spoils one field of an otherwise valid state and sends it to a fresh gate, so
        // the only reason for a refusal is that field.
        ApplyResult Try(Action<CinemaState> spoil)
        {
            var s = Hosted();
            spoil(s);
            return new CinemaStateGate().TryApply(s, 1, 1, null);
        }
        Assert.Equal(ApplyResult.RejectedInvalid, Try(s => s.Url = "http://cdn.example.com/a.mp4"));
        Assert.Equal(ApplyResult.RejectedInvalid, Try(s => s.MediaPosition = -1));
        Assert.Equal(ApplyResult.RejectedInvalid, Try(s => s.TvPose[1] = float.PositiveInfinity));
        Assert.Equal(ApplyResult.RejectedInvalid, Try(s => s.CountdownUntil = double.NaN));
        // TvPose[4] is the screen size, which may not pass 600. A zone size of 3 is below the
        // range.
        Assert.Equal(ApplyResult.RejectedInvalid, Try(s => s.TvPose[4] = 601));
        Assert.Equal(ApplyResult.RejectedInvalid, Try(s => s.ZoneSize = 3));
        Assert.Equal(ApplyResult.RejectedInvalid, Try(s => s.RoomName = "<b>Room</b>"));
        Assert.Equal(ApplyResult.RejectedInvalid, Try(s => s.Helpers = new[] { "7656x" }));
        Assert.Equal(ApplyResult.RejectedInvalid, Try(s => { s.VoteTitles = new[] { "A", "B" }; s.VoteCounts = new int[1]; }));
        Assert.Equal(ApplyResult.RejectedInvalid, Try(s => { s.VoteTitles = new[] { "A" }; s.VoteCounts = new[] { -1 }; }));
        Assert.Equal(ApplyResult.RejectedInvalid, Try(s => s.NowPlaying = "<color=red>x"));
        // Free text may not hold markup or run past 400 characters. A quiz reveal index must be
        // below the number of answers, so with two answers 2 is refused and 0 is accepted.
        Assert.Equal(ApplyResult.RejectedInvalid, Try(s => s.StatsText = new string('x', 401)));
        Assert.Equal(ApplyResult.RejectedInvalid, Try(s => { s.QuizAnswers = new[] { "a", "b" }; s.QuizReveal = 2; }));
        Assert.Equal(ApplyResult.Accepted, Try(s => s.QuizReveal = 0));
    }

    [Fact]
    public void TransportKeepsThePositionAcrossPauseSeekAndPlay()
    {
        // At now 100 with a 3 s start delay, playback is timed from 103, and the countdown ends at
        // the same moment.
        var loaded = CinemaCommands.Load(Hosted(), "https://cdn.example.com/a.mp4", now: 100, startDelay: 3, countdown: true);
        Assert.Equal(103, loaded.ReferenceTime);
        Assert.Equal(103, loaded.CountdownUntil);
        // Pausing at 113 stores 113 − 103 = 10 s. A second pause gives back the same instance, and
        // a paused position does not move with time.
        var paused = CinemaCommands.Pause(loaded, 113);
        Assert.Equal(10, paused.MediaPosition);
        Assert.Same(paused, CinemaCommands.Pause(paused, 120));
        Assert.Equal(10, paused.ExpectedPosition(500));
        // Playing at 200 with a 1 s lead times from 201, so at 206 the position is 10 + 5 = 15.
        var played = CinemaCommands.Play(paused, 200, 1);
        Assert.Equal(15, played.ExpectedPosition(206));
        // A seek of +45 from 15 would reach 60. It is clamped to 0.5 s before the 56 s end, giving
        // 55.5. A seek below zero stops at 0, and a duration of 0 turns the clamp off: 15 + 65 =
        // 80.
        Assert.Equal(55.5, CinemaCommands.Seek(played, 206, 45, duration: 56).MediaPosition);
        Assert.Equal(0, CinemaCommands.Seek(played, 206, -30, 56).MediaPosition);
        Assert.Equal(80, CinemaCommands.Seek(played, 206, 65, duration: 0).MediaPosition);
        // Play and Seek on a stopped state, and Play on a paused live stream, give back the same
        // instance.
        var stopped = CinemaCommands.Stop(played, 210);
        Assert.Same(stopped, CinemaCommands.Play(stopped, 211, 1));
        Assert.Same(stopped, CinemaCommands.Seek(stopped, 211, 10, 0));
        var live = CinemaCommands.Pause(played, 212);
        live.StreamLive = true;
        Assert.Same(live, CinemaCommands.Play(live, 213, 1));
    }

    [Fact]
    public void ScreenCommandsClampAndKeepTheOtherValues()
    {
        var s = Hosted();
        // 100.3 makes no change from the current size of 100. The size is clamped to between 24
        // and 600, and the original state keeps its own pose.
        Assert.Same(s, CinemaCommands.Resize(s, 100.3f));
        Assert.Equal(600, CinemaCommands.Resize(s, 900).TvPose[4]);
        Assert.Equal(24, CinemaCommands.Resize(s, 1).TvPose[4]);
        var resized = CinemaCommands.Resize(s, 150);
        Assert.Equal(100, s.TvPose[4]);
        // Moving with an x of 0 stores 0.001, and RemoveScreen sets it to exactly 0 and clears the
        // link while keeping the other pose values.
        var moved = CinemaCommands.Move(resized, 0, 0, 0, 90);
        Assert.Equal(new[] { 0.001f, 0, 0, 90, 150 }, moved.TvPose);
        Assert.Same(moved, CinemaCommands.Move(moved, float.NaN, 0, 0, 0));
        var removed = CinemaCommands.RemoveScreen(CinemaCommands.Load(moved, "https://cdn.example.com/a.mp4", 0, 3), 5);
        Assert.Equal(new[] { 0f, 0, 0, 90, 150 }, removed.TvPose);
        Assert.Equal("", removed.Url);
        // 10.2 gives back the same instance, so it counts as no change from the current zone size.
        // 80 is clamped to 60.
        Assert.Same(s, CinemaCommands.SetZone(s, 10.2f));
        Assert.Equal(60, CinemaCommands.SetZone(s, 80).ZoneSize);
    }

    [Fact]
    public void ShowCommandsFollowTheirRules()
    {
        var playing = CinemaCommands.Load(Hosted(), "https://cdn.example.com/a.mp4", 0, 0);
        // An intermission at now 30 for 5 lasts until 30 + 5 × 60 = 330 and pauses playback.
        var brk = CinemaCommands.StartIntermission(playing, 30, 5);
        Assert.Equal(PlaybackStatus.Paused, brk.Status);
        Assert.Equal(330, brk.IntermissionUntil);
        // Ending it at 100 resumes with the reference time at 102, and the end time goes back to
        // 0. Ending when no intermission is running gives back the same instance.
        var resumed = CinemaCommands.EndIntermission(brk, 100);
        Assert.Equal((PlaybackStatus.Playing, 0d, 102d), (resumed.Status, resumed.IntermissionUntil, resumed.ReferenceTime));
        var idleBreak = CinemaCommands.StartIntermission(Hosted(), 0, 1);
        Assert.Equal(0, CinemaCommands.EndIntermission(idleBreak, 10).IntermissionUntil);
        Assert.Same(resumed, CinemaCommands.EndIntermission(resumed, 10));

        // Titles are trimmed and lose their markup, null becomes empty, and a title is cut to 32
        // characters. Only the first three are kept.
        var vote = CinemaCommands.StartVote(Hosted(), new[] { " <Alien> ", null, new string('x', 40), "fourth" }, 0, 30);
        Assert.Equal(new[] { "Alien", "", new string('x', 32) }, vote.VoteTitles);
        // Counts of the wrong length, or the same as the current ones, give back the same
        // instance. In a tie the lower index wins, and with no vote the winner is -1.
        Assert.Same(vote, CinemaCommands.SetVoteCounts(vote, new[] { 1, 2 }));
        Assert.Same(vote, CinemaCommands.SetVoteCounts(vote, new[] { 0, 0, 0 }));
        Assert.Equal(1, CinemaCommands.VoteWinner(CinemaCommands.SetVoteCounts(vote, new[] { 1, 2, 2 })));
        Assert.Equal(-1, CinemaCommands.VoteWinner(Hosted()));

        var helpers = new string[10];
        Array.Fill(helpers, "1");
        // At most eight helpers are kept.
        Assert.Equal(8, CinemaCommands.SetHelpers(Hosted(), helpers).Helpers.Length);
        // Turning on a feature that is already on, or setting a now-playing text that is empty
        // after trimming and markup removal, gives back the same instance.
        Assert.Same(playing, CinemaCommands.SetFeature(playing, CinemaFeature.Quiz, true));
        Assert.Equal(CinemaFeature.All & ~CinemaFeature.Quiz, (CinemaFeature)CinemaCommands.SetFeature(playing, CinemaFeature.Quiz, false).Features);
        Assert.Same(playing, CinemaCommands.SetNowPlaying(playing, "  <>  "));

        var quiz = CinemaCommands.StartQuiz(Hosted(), "Q?", new[] { "a", "b" }, 0, 20);
        // With an argument of 7 the reveal index comes out as 1, the last answer, and the six
        // names are cut to a leaderboard of five.
        var revealed = CinemaCommands.RevealQuiz(quiz, 7, new[] { "1", "2", "3", "4", "5", "6" });
        Assert.Equal((1, 5), (revealed.QuizReveal, revealed.Leaderboard.Length));
        Assert.Equal("", CinemaCommands.EndQuiz(revealed).QuizQuestion);
        var none = Hosted();
        Assert.Same(none, CinemaCommands.EndQuiz(none));
    }

    [Fact]
    public void WireFormatRoundTripsAndRefusesOtherShapes()
    {
        // Load and StartQuiz each raise the revision by one, so 9 becomes 11. The reference time
        // is 10 plus the 3 s delay.
        var s = CinemaCommands.StartQuiz(CinemaCommands.Load(Hosted(4, 9), "https://cdn.example.com/a.mp4", 10, 3), "Q", new[] { "a", "b" }, 0, 20);
        s.Helpers = new[] { "123" };
        Assert.True(CinemaState.TryDeserialize(s.Serialize(), out var back));
        Assert.Equal((9 + 1 + 1, 4, "https://cdn.example.com/a.mp4", 13d), (back.Revision, back.HostActor, back.Url, back.ReferenceTime));
        Assert.Equal(new[] { "a", "b" }, back.QuizAnswers);
        Assert.Equal(new[] { "123" }, back.Helpers);

        var old = s.Serialize();
        // A changed first byte, a cut-off buffer, a status value of 3 and a wrong type tag are all
        // refused, not read.
        old[0] = (byte)7;
        Assert.False(CinemaState.TryDeserialize(old, out _));
        Assert.False(CinemaState.TryDeserialize(s.Serialize()[..30], out _));
        var badStatus = s.Serialize();
        badStatus[4] = (byte)3;
        Assert.False(CinemaState.TryDeserialize(badStatus, out _));
        var wrongType = s.Serialize();
        wrongType[5] = 1;   // a boxed int where a double belongs
        Assert.False(CinemaState.TryDeserialize(wrongType, out _));
    }

    [Fact]
    public void ChatWelcomeLinesFitTheChatLimit()
    {
        // A blank room name falls back to "the Room".
        Assert.Equal("Welcome to the Room", CinemaText.WelcomeLine("  "));
        Assert.Equal("Welcome Ann & Bob to Cinema Room", CinemaText.WelcomeLineFor(new[] { "Ann", "<Bob>" }, "Cinema"));
        var two = CinemaText.WelcomeLineFor(new[] { new string('a', 40), new string('b', 40) }, "Cinema");
        Assert.True(two.Length <= 50);
        // Each of two long names is cut to 12 characters: 8 + 12 + 3 + 12 + 15 = 50, exactly the
        // limit.
        Assert.Equal("Welcome " + new string('a', 12) + " & " + new string('b', 12) + " to Cinema Room", two);
        // Three or more names leave the names out, and a 32-character room name still fits: 11 +
        // 32 + 5 = 48.
        Assert.Equal("Welcome to Cinema Room", CinemaText.WelcomeLineFor(new[] { "A", "B", "C" }, "Cinema"));
        Assert.Equal("Welcome to " + new string('r', 32) + " Room", CinemaText.WelcomeLineFor(new[] { "Ann" }, new string('r', 32)));
        // Markup is removed first, then each character except spaces is wrapped in a palette
        // colour. The offset -2 picks the starting colour.
        Assert.Equal("<color=#7A5CFF>a</color> <color=#29C5FF>b</color>", CinemaText.Colorize("a <b>", CinemaText.VipPalette, -2));
    }
}
