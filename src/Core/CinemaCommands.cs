namespace REPOCinema.Core;

using System;

/// <summary>
/// Every command takes the current state and returns either the same instance (refused or no
/// change) or a clone with Revision one higher, so reference equality is the whole rejection
/// signal.
/// </summary>
public static class CinemaCommands
{
    // On success returns a NEW state with Revision+1. Caller compares by
    // reference to detect rejection: `if (result == s) // host refused`.
    public static CinemaState Load(CinemaState s, string url, double now, double startDelay, bool countdown = false)
    {
        var n = Next(s);
        n.Url = url;
        n.Status = PlaybackStatus.Playing;
        n.MediaPosition = 0;
        // Playback is anchored in the future by startDelay so every peer has time to buffer before
        // the shared clock reaches position zero.
        n.ReferenceTime = now + startDelay;
        // With countdown the overlay ends exactly when playback starts; 0 means no countdown.
        n.CountdownUntil = countdown ? n.ReferenceTime : 0;
        n.StreamLive = false;
        return n;
    }

    public static CinemaState Play(CinemaState s, double now, double startDelay)
    {
        // During a live stream the status stays Stopped, so play is refused
        // there - end the stream first.
        if (s.Url.Length == 0 || s.Status == PlaybackStatus.Playing || s.StreamLive) return s;
        var n = Next(s);
        n.Status = PlaybackStatus.Playing;
        // MediaPosition is kept, so playback resumes from where Pause froze it.
        n.ReferenceTime = now + startDelay;
        return n;
    }

    public static CinemaState Pause(CinemaState s, double now)
    {
        if (s.Status != PlaybackStatus.Playing) return s;
        var n = Next(s);
        // Freeze the position from the old anchor before the status changes, or the elapsed play
        // time would be lost.
        n.MediaPosition = s.ExpectedPosition(now);
        n.Status = PlaybackStatus.Paused;
        n.ReferenceTime = now;
        return n;
    }

    public static CinemaState Stop(CinemaState s, double now)
    {
        // Stop is never refused; even an already stopped state gets a new revision.
        var n = Next(s);
        n.Url = "";
        n.Status = PlaybackStatus.Stopped;
        n.MediaPosition = 0;
        n.ReferenceTime = now;
        n.StreamLive = false;
        return n;
    }

    public static CinemaState StartStream(CinemaState s, double now, double countdownSeconds = 0)
    {
        if (s.StreamLive) return s;
        // Stop clears Url and StreamLive first, so a stream never runs alongside a loaded video.
        var n = Stop(s, now);
        n.StreamLive = true;
        n.CountdownUntil = countdownSeconds > 0 ? now + countdownSeconds : 0;
        return n;
    }

    public static CinemaState SetDim(CinemaState s, bool on)
    {
        if (s.DimLights == on) return s;
        var n = Next(s);
        n.DimLights = on;
        return n;
    }

    public static CinemaState SetChairs(CinemaState s, bool on)
    {
        if (s.Chairs == on) return s;
        var n = Next(s);
        n.Chairs = on;
        return n;
    }

    public static CinemaState SetHelpers(CinemaState s, string[] steamIds)
    {
        var n = Next(s);
        // At most 8 helpers are kept; the array is always copied so later changes to the caller's
        // array do not reach the state.
        n.Helpers = steamIds.Length > CinemaState.MaxHelpers ? steamIds[..CinemaState.MaxHelpers] : (string[])steamIds.Clone();
        return n;
    }

    public static CinemaState StartVote(CinemaState s, string[] titles, double now, double seconds)
    {
        var n = Next(s);
        // Extra titles past three are dropped; fewer than three gives a shorter vote.
        var count = Math.Min(titles.Length, CinemaState.MaxVoteOptions);
        n.VoteTitles = new string[count];
        for (var i = 0; i < count; i++)
        {
            // Titles are cleaned like Clean with a cap of 32, and null becomes an empty title.
            var t = (titles[i] ?? "").Replace("<", "").Replace(">", "").Trim();
            n.VoteTitles[i] = t.Length > CinemaState.MaxTitle ? t[..CinemaState.MaxTitle] : t;
        }
        n.VoteCounts = new int[count];
        n.VoteEnds = now + seconds;
        return n;
    }

    // Broadcast tally. Identical counts = no change (same as SetDim).
    public static CinemaState SetVoteCounts(CinemaState s, int[] counts)
    {
        // A tally of the wrong length is refused so VoteCounts always lines up with VoteTitles.
        if (counts.Length != s.VoteTitles.Length) return s;
        var same = true;
        for (var i = 0; i < counts.Length; i++) if (counts[i] != s.VoteCounts[i]) same = false;
        if (same) return s;
        var n = Next(s);
        n.VoteCounts = (int[])counts.Clone();
        return n;
    }

    public static CinemaState EndVote(CinemaState s)
    {
        if (s.VoteTitles.Length == 0) return s;
        var n = Next(s);
        n.VoteTitles = new string[0];
        n.VoteCounts = new int[0];
        n.VoteEnds = 0;
        return n;
    }

    // Minimal sanitiser for all host-typed text: strips angle brackets,
    // trims, and caps the result at max characters.
    public static string Clean(string text, int max = CinemaState.MaxLine)
    {
        var t = (text ?? "").Replace("<", "").Replace(">", "").Trim();
        return t.Length > max ? t[..max] : t;
    }

    // Feature toggles. Re-setting the same value is a no-op which keeps the
    // revision honest.
    public static CinemaState SetFeature(CinemaState s, CinemaFeature f, bool on)
    {
        if (s.Has(f) == on) return s;
        var n = Next(s);
        // Sets or clears just the flag bits of f, leaving every other feature as it was.
        n.Features = on ? s.Features | (int)f : s.Features & ~(int)f;
        return n;
    }

    public static CinemaState SetNowPlaying(CinemaState s, string title)
    {
        var t = Clean(title, 64);
        // Comparing the cleaned text means a title that only differs in brackets or outer spaces
        // is a no-op.
        if (t == s.NowPlaying) return s;
        var n = Next(s);
        n.NowPlaying = t;
        return n;
    }

    // Explicitly show (not an idle re-set): also stamps the show time.
    public static CinemaState ShowTitle(CinemaState s, string title, double now)
    {
        // Unlike SetNowPlaying this always makes a revision, so the same title can be shown again.
        var n = Next(s);
        n.NowPlaying = Clean(title, 64);
        n.NowPlayingShownAt = now;
        return n;
    }

    public static CinemaState StartIntermission(CinemaState s, double now, double minutes)
    {
        // A playing state is paused first so the film stops for the break; any other state only
        // gets a new revision.
        var n = s.Status == PlaybackStatus.Playing ? Pause(s, now) : Next(s);
        if (ReferenceEquals(n, s)) n = Next(s); // Pause returned s unchanged
        // minutes is converted to seconds; 10 minutes at now=100 ends at 700.
        n.IntermissionUntil = now + minutes * 60;
        return n;
    }

    public static CinemaState EndIntermission(CinemaState s, double now)
    {
        if (s.IntermissionUntil <= 0) return s;
        // Resume with the link control's 2s buffer. The elapsed pause time
        // is covered by Play, which continues from MediaPosition.
        var n = Play(s, now, 2);
        // Play refuses when nothing is loaded or a stream is live; the intermission must still be
        // cleared then.
        if (ReferenceEquals(n, s)) n = Next(s);
        n.IntermissionUntil = 0;
        return n;
    }

    // ---- Engagement -------------------------------------------------------

    // Replaces the ticker outright.
    public static CinemaState Announce(CinemaState s, string text, double now, double seconds)
    {
        var n = Next(s);
        n.Announcement = Clean(text, CinemaState.MaxLine);
        n.AnnounceUntil = now + seconds;
        return n;
    }

    public static CinemaState StartQuiz(CinemaState s, string question, string[] answers, double now, double seconds)
    {
        var v = Next(s);
        v.QuizQuestion = Clean(question, CinemaState.MaxLine);
        var n = Math.Min(answers.Length, CinemaState.MaxVoteOptions);
        v.QuizAnswers = new string[n];
        for (var i = 0; i < n; i++) v.QuizAnswers[i] = Clean(answers[i], 32);
        v.QuizEnds = now + seconds;
        v.QuizReveal = -1;
        return v;
    }

    public static CinemaState RevealQuiz(CinemaState s, int correct, string[] leaderboard)
    {
        var v = Next(s);
        // The reveal index is clamped to -1 up to the last answer; with no answers it is always
        // -1.
        v.QuizReveal = Math.Max(-1, Math.Min(correct, s.QuizAnswers.Length - 1));
        // Only the top five leaderboard lines are kept, each capped at 64 characters.
        var n = Math.Min(leaderboard.Length, CinemaState.MaxBoard);
        v.Leaderboard = new string[n];
        for (var i = 0; i < n; i++) v.Leaderboard[i] = Clean(leaderboard[i], 64);
        return v;
    }

    public static CinemaState EndQuiz(CinemaState s)
    {
        // With no question there is no quiz to end, so no revision is spent.
        if (s.QuizQuestion.Length == 0) return s;
        var v = Next(s);
        v.QuizQuestion = ""; v.QuizAnswers = new string[0]; v.QuizEnds = 0; v.QuizReveal = -1;
        return v;
    }

    public static CinemaState ShowStats(CinemaState s, string text, double now, double seconds)
    {
        var n = Next(s);
        n.StatsText = Clean(text, 400);
        n.StatsUntil = now + seconds;
        return n;
    }

    // Most-voted index; first-highest breaks ties; -1 if there are no
    // choices.
    public static int VoteWinner(CinemaState s)
    {
        var best = -1;
        for (var i = 0; i < s.VoteCounts.Length; i++)
            if (best < 0 || s.VoteCounts[i] > s.VoteCounts[best]) best = i;
        return best;
    }

    public static CinemaState Seek(CinemaState s, double now, double delta, double duration)
    {
        if (s.Url.Length == 0) return s;
        // Re-anchor exactly like Pause: the expected position IS the
        // target, duration-clamped.
        var n = Next(s);
        var target = s.ExpectedPosition(now) + delta;
        // The half-second margin keeps a seek near the end from landing on the last frame; a
        // duration of 0 or less means unknown and skips the cap.
        if (duration > 0) target = Math.Min(target, duration - 0.5);
        // Applied after the duration cap, so a backward seek past the start or a duration under
        // 0.5 gives 0.
        n.MediaPosition = Math.Max(0, target);
        n.ReferenceTime = now;
        return n;
    }

    // Resize just the screen quad; a change under half an inch is a no-op.
    public static CinemaState Resize(CinemaState s, float inches)
    {
        // The size is clamped to 24..600 before comparing, so out-of-range requests at the limit
        // are no-ops.
        inches = Math.Max(CinemaState.MinInches, Math.Min(CinemaState.MaxInches, inches));
        if (Math.Abs(s.TvPose[4] - inches) < 0.5f) return s;
        var n = Next(s);
        // TvPose is written in place on the clone; this is only safe if Clone copies the array.
        n.TvPose[4] = inches;
        return n;
    }

    public static CinemaState RemoveScreen(CinemaState s, double now)
    {
        var n = Stop(s, now);
        // Stop runs first, so removing the screen also ends any video or stream.
        n.TvPose[0] = n.TvPose[1] = n.TvPose[2] = 0; // origin = removed sentinel
        return n;
    }

    // TvPose carries the screen geometry (x,y,z,yaw) AND size (index 4);
    // Move sets the geometry and keeps the current size.
    public static CinemaState Move(CinemaState s, float x, float y, float z, float yaw)
    {
        // The origin is the removed-sentinel; exact zero maps to an
        // imperceptible nudge.
        if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || float.IsNaN(yaw)) return s; // NaN corrupts every peer
        // Nudging x keeps a real placement at the origin from reading as a removed screen.
        if (x == 0 && y == 0 && z == 0) x = 0.001f;
        var n = Next(s);
        // A new array is built so the previous state's pose is not changed.
        n.TvPose = new[] { x, y, z, yaw, s.TvPose[4] };
        return n;
    }

    public static CinemaState SetZone(CinemaState s, float metres)
    {
        // Zone is clamped to 4..60 metres; changes under a quarter metre are ignored.
        metres = Math.Max(CinemaState.MinZone, Math.Min(CinemaState.MaxZone, metres));
        if (Math.Abs(s.ZoneSize - metres) < 0.25f) return s;
        var n = Next(s);
        n.ZoneSize = metres;
        return n;
    }

    private static CinemaState Next(CinemaState s)
    {
        var n = s.Clone();
        n.Revision = s.Revision + 1;
        return n;
    }
}
