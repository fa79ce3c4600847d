/*
 * Drives the plugin through the Cinema helpers, either as a viewer (actor 2, with the host as
 * actor 1) or as the owner hosting, and checks what it produced: outbox events, the shared state,
 * the last GUI pass's texts, the log and the .cfg. Every test begins with Cinema.Reset, so the
 * engine, the room and the plugin's static state start fresh. Input arrives through key presses,
 * GUI clicks and typing, Cinema.FromHost states and PhotonDriver.Deliver events. Time moves only
 * through EngineDriver.Frame and Seconds, so vote, quiz and reaction timers are tested by stepping
 * the clock past their limits.
 */
using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using REPOCinema.Core;
using UnityEngine;
using Xunit;

namespace REPOCinema.Tests;

// The viewer menu, reactions, the film vote and the quiz.
public class AudienceTests
{
    /// <summary>
    /// Two https links that pass the vote form; LinkB also replaces the http link the vote test
    /// rejects.
    /// </summary>
    const string LinkA = "https://203.0.113.7/a.mp4", LinkB = "https://203.0.113.7/b.mp4";

    /// <summary>A viewer ("Player", actor 2) in the host's room, watching a film the host placed and loaded.</summary>
    static void Watching(params (int actor, string nick)[] more)
    {
        // Start(2, 1, ...) makes the local client actor 2 and the master actor 1, named "Host";
        // Watch then serves every request as a video and waits until the TV shows the film.
        Cinema.Reset();
        Cinema.Start(2, 1, "Level", more.Prepend((1, "Host")).ToArray());
        Cinema.Watch();
    }

    /// <summary>
    /// The contents of each outbox event with this code, in send order, so the test can compare
    /// reaction, vote and quiz bytes as arrays.
    /// </summary>
    static object[] Payloads(byte code) => Cinema.Sent(code).Select(e => e.Content).ToArray();

    [Fact]
    public void ViewerMenuSettingsLandInTheCfgAndShowTheOpenVoteQuizAndReactions()
    {
        Watching();
        // For a viewer, Insert leaves this menu closed and F3 opens it.
        Cinema.Press(KeyCode.Insert);
        Assert.DoesNotContain("<b>Sound and picture</b>", Cinema.Screen);
        Cinema.Press(KeyCode.F3);
        Assert.Contains("<b>Sound and picture</b>", Cinema.Screen);

        // The slide only takes effect on the next GUI pass, so a Frame must run before 2.5 can
        // show as 250%.
        EngineDriver.Slide(0, 2.5f);
        EngineDriver.Frame();
        Assert.Contains("250%", Cinema.Screen);
        Cinema.Click(" Cinema mode (clean, sharp picture near the TV)");
        // With cinema mode switched off, the audio gain follows the volume set above, here 2.5.
        Assert.Equal(2.5f, CinemaWorldObject.CinemaGain.Gain);
        Cinema.Click(" Countdown beeps");
        Cinema.Click(" Float in the zone in front of the screen (Space up, Ctrl down)");
        Cinema.Click(" Show other players' reactions");
        Cinema.Click(" Show emoji rain");
        // The drone's F2 cannot become the menu key; F5 can, and then the drone may take F3.
        EngineDriver.ClickGui("F2");
        EngineDriver.Frame();
        Assert.False(EngineDriver.ClickTaken);
        Cinema.Click("F5");
        // Occurrence 1 is the second F3 button drawn; the cfg check below shows that this one sets
        // the drone key.
        Cinema.Click("F3", 1);
        var cfg = Cinema.Cfg;
        // Every change made above is already in the file while the menu is still open.
        foreach (var line in new[] { "Volume = 2.5", "CinemaMode = false", "CountdownBeep = false", "FloatToScreen = false",
                     "ShowReactions = false", "ShowEmojiRain = false", "ViewerMenuKey = F5", "DroneKey = F3" })
            Assert.Contains(line, cfg);

        // Reaction buttons while the film shows; vote buttons (and no reactions) while a vote is open;
        // quiz buttons while a quiz is open, one answer only.
        Cinema.Click("GG");
        // GG goes out as reaction byte 3, the same byte that the rain test delivers to make GG
        // appear.
        Assert.Equal(new object[] { (byte)3 }, Payloads(CinemaNetwork.ReactionEvent));
        // The vote runs for 30 s from the current Photon time; FromHost stamps actor 1 as the host
        // and runs two frames.
        var vote = CinemaCommands.StartVote(Cinema.FilmState(), new[] { "Alpha", "Beta" }, PhotonNetwork.Time, 30);
        Cinema.FromHost(vote);
        Assert.DoesNotContain("GG", EngineDriver.ScreenTexts);
        // The vote button shows the tally, which stays 0 because only the host counts votes; the
        // "> " prefix marks the local pick.
        Cinema.Click("2. Beta  (0)");
        Assert.Contains("> 2. Beta  (0)", EngineDriver.ScreenTexts);
        // EndVote closes the vote before the quiz opens, so the screen offers only quiz buttons.
        var quiz = CinemaCommands.StartQuiz(CinemaCommands.EndVote(vote), "Best?", new[] { "Yes", "No" }, PhotonNetwork.Time, 20);
        Cinema.FromHost(quiz);
        Cinema.Click("1. Yes");
        // A second answer is refused: after the first answer, the quiz buttons no longer take
        // clicks.
        EngineDriver.ClickGui("2. No");
        EngineDriver.Frame();
        Assert.False(EngineDriver.ClickTaken);
        // Byte 1 is Beta's index and byte 0 is Yes; both events go only to the master, whereas
        // reactions go to All.
        Assert.Equal(new object[] { (byte)1 }, Payloads(CinemaNetwork.VoteEvent));
        Assert.Equal(new object[] { (byte)0 }, Payloads(CinemaFun.QuizEvent));
        Assert.All(Cinema.Sent(CinemaNetwork.VoteEvent).Concat(Cinema.Sent(CinemaFun.QuizEvent)),
            e => Assert.Equal(Photon.Realtime.ReceiverGroup.MasterClient, e.Receivers));

        // F5 is now the menu key, so pressing it closes the menu.
        Cinema.Press(KeyCode.F5);
        Assert.DoesNotContain("<b>Sound and picture</b>", Cinema.Screen);
    }

    [Fact]
    public void ReactionsFloatUpWithTheSendersNameAndThreeOfAKindMakeRain()
    {
        Watching((3, "Bob"));
        Cinema.Press(KeyCode.Alpha1);
        Cinema.Press(KeyCode.Keypad2);          // within the second: not sent
        // Once a second has passed, the next key is sent. Alpha1, Keypad2 and Semicolon send bytes
        // 0, 1 and 2.
        EngineDriver.Seconds(1);
        Cinema.Press(KeyCode.Keypad2);
        EngineDriver.Seconds(1);
        Cinema.Press(KeyCode.Semicolon);
        Assert.Equal(new object[] { (byte)0, (byte)1, (byte)2 }, Payloads(CinemaNetwork.ReactionEvent));
        Assert.All(Cinema.Sent(CinemaNetwork.ReactionEvent), e => Assert.Equal(Photon.Realtime.ReceiverGroup.All, e.Receivers));
        // One more frame lets the last pass draw the local player's own floating reaction under
        // the name "Player".
        EngineDriver.Frame();
        Assert.Contains("<size=22>Player</size>  <color=#4DCCFF><b>WOW</b></color>", EngineDriver.ScreenTexts);

        // Three GG within 2.5 s from the others: Bob's name floats up, then it rains GG.
        const string rain = "<color=#66FF80><b>GG</b></color>";
        // Host, Bob and Host are 0.6 s apart, so all three fall within 2.5 s.
        foreach (var from in new[] { 1, 3, 1 })
        {
            PhotonDriver.Deliver(CinemaNetwork.ReactionEvent, (byte)3, from);
            EngineDriver.Seconds(0.6f);
        }
        Assert.Contains("<size=22>Bob</size>  " + rain, EngineDriver.ScreenTexts);
        Assert.Contains(rain, EngineDriver.ScreenTexts);
        // Eight seconds later, both the rain and the floating names have left the screen.
        EngineDriver.Seconds(8);
        Assert.DoesNotContain(rain, EngineDriver.ScreenTexts);
        Assert.DoesNotContain("<size=22>Bob</size>  " + rain, EngineDriver.ScreenTexts);
    }

    [Fact]
    public void HostRunsAFilmVoteOfThosePresentAndTheWinnerLoads()
    {
        Cinema.Reset();
        Cinema.StartAsOwner((2, "Ann"), (3, "Bob"), (4, "Cy"));
        Cinema.Panel("Audience");
        // #0 to #3 are the title and link fields of the first two rows; the second link is plain
        // http.
        foreach (var (field, text) in new[] { ("#0", "Alpha"), ("#1", LinkA), ("#2", "Beta"), ("#3", "http://203.0.113.7/b.mp4") })
            EngineDriver.Type(field, text);
        // This Frame plays the four queued typings.
        EngineDriver.Frame();
        Cinema.Click("Start vote (30 s)");
        Assert.Contains("<color=#ff6060>Vote link 2: Only https:// URLs are supported.</color>", EngineDriver.ScreenTexts);
        // Link 2 mended but its title cleared: one full row is too few (the old link error goes).
        EngineDriver.Type("#2", "");
        Cinema.Type("#3", LinkB);
        Cinema.Click("Start vote (30 s)");
        Assert.Contains("<color=#ff6060>Fill in at least 2 films (name + link).</color>", EngineDriver.ScreenTexts);
        // No state is published while the form shows an error.
        Assert.Empty(Cinema.Published);
        Cinema.Type("#2", "Beta");
        Cinema.Click("Start vote (30 s)");
        Assert.Equal(new[] { "Alpha", "Beta" }, Cinema.Net.Current.VoteTitles);
        Assert.DoesNotContain("ff6060", Cinema.Screen);

        // Ann and Bob pick Beta, Cy Alpha; then Ann and Bob leave, and their votes go with them.
        foreach (var (from, pick) in new[] { (2, 1), (3, 1), (4, 0) })
            PhotonDriver.Deliver(CinemaNetwork.VoteEvent, (byte)pick, from);
        // One second gives the host time to tally and publish. The counts are indexed [Alpha,
        // Beta]: Cy's vote is one for Alpha, and Ann's and Bob's make two for Beta.
        EngineDriver.Seconds(1);
        Assert.Equal(new[] { 1, 2 }, Cinema.Published.Last().VoteCounts);
        PhotonDriver.Leave(2);
        PhotonDriver.Leave(3);
        EngineDriver.Seconds(1);
        // Once Ann and Bob have left, their votes are dropped: [1, 0].
        Assert.Equal(new[] { 1, 0 }, Cinema.Published.Last().VoteCounts);

        // 1 + 1 + 29 = 31 s after the start, which is past the 30 s limit. Alpha wins 1 to 0, its
        // link loads and the vote titles clear.
        EngineDriver.Seconds(29);
        var s = Cinema.Net.Current;
        Assert.Equal((LinkA, 0), (s.Url, s.VoteTitles.Length));
        Assert.Contains("<size=40><color=#FFD700>Winner:</color> Alpha</size>", EngineDriver.ScreenTexts);
        // The log numbers options from 1, while the state indexes them from 0.
        Assert.Contains("Vote ended: option 1 wins.", Cinema.Log);

        EngineDriver.Seconds(7);
        // The form keeps its rows, so the same two-option vote opens again.
        Cinema.Click("Start vote (30 s)");
        Assert.Equal(2, Cinema.Net.Current.VoteTitles.Length);
        Cinema.Click("Cancel vote");
        Assert.Empty(Cinema.Net.Current.VoteTitles);
        Assert.DoesNotContain("Winner", Cinema.Screen);
        // After Cancel, running past 30 s picks no winner: the URL is unchanged and the log still
        // holds only one "Vote ended" line.
        EngineDriver.Seconds(31);
        Assert.Equal(LinkA, Cinema.Net.Current.Url);
        Assert.Single(ManualLogSource.Lines, l => l.Contains("Vote ended"));
    }

    [Fact]
    public void HostAsksAQuizRevealsTheLeaderboardAndResetsScores()
    {
        Cinema.Reset();
        Cinema.StartAsOwner((2, "Ann"), (3, "Bob"));
        Cinema.Panel("Audience");
        // Fields: six vote fields, then the question (#6) and the answers (#7-#9); the toggles
        // before the answers mark the right one (only the marked one has a label).
        EngineDriver.Type("#6", "Who directed Alien?");
        // #8 stays empty, and the Cinema.Type below plays both answers in one frame.
        EngineDriver.Type("#7", "Cameron");
        Cinema.Type("#9", "Scott");
        // The marked row has no answer, so Ask fails with the error below.
        Cinema.Click("", 0);                    // marks the blank second row
        Cinema.Click("Ask");
        Assert.Contains("<color=#ff6060>Quiz: a question, 2+ answers and the correct one marked.</color>", EngineDriver.ScreenTexts);
        // The second row's toggle now has a label, so the blank toggles are rows 1 and 3, and
        // occurrence 1 is row 3, Scott.
        Cinema.Click("", 1);                    // marks Scott
        Cinema.Click("Ask");
        var s = Cinema.Net.Current;
        // QuizReveal is -1 while answers are open; the empty answer row is left out of
        // QuizAnswers.
        Assert.Equal(("Who directed Alien?", -1), (s.QuizQuestion, s.QuizReveal));
        Assert.Equal(new[] { "Cameron", "Scott" }, s.QuizAnswers);

        // Ann answers right and then changes her mind (the first answer counts); Bob answers wrong.
        foreach (var (from, pick) in new[] { (2, 1), (3, 0), (2, 0) })
            PhotonDriver.Deliver(CinemaFun.QuizEvent, (byte)pick, from);
        // After 20 s, the reveal shows index 1 (Scott). Ann's first pick was 1, so she scores;
        // Bob's wrong pick keeps him off the board.
        EngineDriver.Seconds(20);
        s = Cinema.Net.Current;
        Assert.Equal(1, s.QuizReveal);
        Assert.Equal(new[] { "Ann  1" }, s.Leaderboard);
        Assert.Contains("<color=#66FF80>[2]  Scott  (correct)</color>\n", Cinema.Screen);
        Assert.Contains("Leaderboard</color>\nAnn  1", Cinema.Screen);
        // The reveal stays up for more than 9.5 s but less than 10.5 s, and then the question
        // clears.
        EngineDriver.Seconds(9.5f);
        Assert.NotEqual("", Cinema.Net.Current.QuizQuestion);
        EngineDriver.Seconds(1);
        Assert.Equal("", Cinema.Net.Current.QuizQuestion);

        // Scores add up over quizzes until reset: after Reset scores a quiz nobody answers has no board.
        Cinema.Click("Reset scores");
        // Ask reuses the question and answers still in the form.
        Cinema.Click("Ask");
        EngineDriver.Seconds(20);
        Assert.Equal(1, Cinema.Net.Current.QuizReveal);
        Assert.Empty(Cinema.Net.Current.Leaderboard);
    }

    [Fact]
    public void NumberKeysVoteOrAnswerWhileThoseAreOpenAndReactOnlyWhenAllowed()
    {
        Watching();
        // The one-second wait after each press keeps the reaction limit from swallowing the next
        // key.
        void Press(KeyCode k) { Cinema.Press(k); EngineDriver.Seconds(1); }
        // While the game chat is active, number keys send nothing.
        GameDriver.ChatActive = true;
        Press(KeyCode.Alpha1);
        GameDriver.ChatActive = false;
        var vote = CinemaCommands.StartVote(Cinema.FilmState(), new[] { "Alpha", "Beta" }, PhotonNetwork.Time, 30);
        Cinema.FromHost(vote);
        Press(KeyCode.Alpha3);                  // no third film
        // This key sends the only vote, byte 1 (Beta), and no reaction while the vote is open.
        Press(KeyCode.RightBracket);
        var quiz = CinemaCommands.StartQuiz(CinemaCommands.EndVote(vote), "Best?", new[] { "Yes", "No" }, PhotonNetwork.Time, 5);
        Cinema.FromHost(quiz);
        // Keypad2 answers byte 1 (No); the Alpha1 after it is ignored.
        Press(KeyCode.Keypad2);
        Press(KeyCode.Alpha1);                  // one answer only
        // The reveal has an empty leaderboard; the new quiz below opens during that reveal.
        var reveal = CinemaCommands.RevealQuiz(quiz, 1, new string[0]);
        Cinema.FromHost(reveal);
        var again = CinemaCommands.StartQuiz(reveal, "Again?", new[] { "Yes", "No" }, PhotonNetwork.Time, 5);
        Cinema.FromHost(again);
        Press(KeyCode.Alpha1);                  // a new quiz during the reveal takes a new answer
        // With reactions turned off by the host, Alpha1 sends nothing.
        var noReactions = CinemaCommands.SetFeature(CinemaCommands.EndQuiz(again), CinemaFeature.Reactions, false);
        Cinema.FromHost(noReactions);
        Press(KeyCode.Alpha1);
        // The film is stopped with reactions back on, and Alpha1 still sends nothing, so no
        // reaction leaves in the whole test.
        Cinema.FromHost(CinemaCommands.Stop(CinemaCommands.SetFeature(noReactions, CinemaFeature.Reactions, true), PhotonNetwork.Time));
        Press(KeyCode.Alpha1);
        Assert.Empty(Cinema.Sent(CinemaNetwork.ReactionEvent));
        Assert.Equal(new object[] { (byte)1 }, Payloads(CinemaNetwork.VoteEvent));
        Assert.Equal(new object[] { (byte)1, (byte)0 }, Payloads(CinemaFun.QuizEvent));
    }

    [Fact]
    public void OthersReactionsKeepTheHalfSecondLimitAndTheSwitches()
    {
        Watching((3, "Bob"));
        var noRain = CinemaCommands.SetFeature(Cinema.FilmState(), CinemaFeature.EmojiRain, false);
        Cinema.FromHost(noRain);
        // Delivers one reaction from the actor, then advances the clock by the given wait.
        void From(int actor, int r, float wait) { PhotonDriver.Deliver(CinemaNetwork.ReactionEvent, (byte)r, actor); EngineDriver.Seconds(wait); }
        From(3, 2, 0.2f);
        From(3, 0, 0f);                         // Bob again within half a second: dropped
        // The Host's reaction comes from a different sender, so it shows.
        From(1, 0, 0.1f);
        var texts = EngineDriver.ScreenTexts;
        Assert.Contains("<size=22>Bob</size>  <color=#4DCCFF><b>WOW</b></color>", texts);
        Assert.DoesNotContain("<size=22>Bob</size>  <color=#FFD933><b>LOL</b></color>", texts);
        Assert.Contains("<size=22>Host</size>  <color=#FFD933><b>LOL</b></color>", texts);
        const string rain = "<color=#FFD933><b>LOL</b></color>";
        // Host, Bob and Host each send LOL within the rain window, but no rain appears because the
        // host switched emoji rain off.
        From(1, 0, 0.6f);
        From(3, 0, 0.1f);
        Assert.DoesNotContain(rain, EngineDriver.ScreenTexts);   // emoji rain is off

        // Reactions hidden on this screen, rain on: three LOL rain, and no name floats.
        Cinema.Press(KeyCode.F3);
        // Opens the viewer menu, hides other players' reactions, and closes the menu again.
        Cinema.Click(" Show other players' reactions");
        Cinema.Press(KeyCode.F3);
        Cinema.FromHost(CinemaCommands.SetFeature(noRain, CinemaFeature.EmojiRain, true));
        foreach (var actor in new[] { 1, 3, 1 }) From(actor, 0, 0.6f);
        Assert.Contains(rain, EngineDriver.ScreenTexts);
        // Hidden reactions draw no "<size=22>" name lines, yet they still count toward rain.
        Assert.DoesNotContain(EngineDriver.ScreenTexts, t => t.StartsWith("<size=22>"));
    }

    [Fact]
    public void HostTallyCountsEachPlayersLastVoteInRange()
    {
        Cinema.Reset();
        Cinema.StartAsOwner((2, "Ann"), (3, "Bob"), (4, "Cy"));
        Cinema.Panel("Audience");
        foreach (var (field, text) in new[] { ("#0", "Alpha"), ("#1", LinkA), ("#2", "Beta"), ("#3", LinkB) })
            EngineDriver.Type(field, text);
        EngineDriver.Frame();
        Cinema.Click("Start vote (30 s)");
        // Ann changes her mind, Bob names a third film that is not there.
        foreach (var (from, pick) in new[] { (2, 0), (2, 1), (3, 2), (4, 0) })
            PhotonDriver.Deliver(CinemaNetwork.VoteEvent, (byte)pick, from);
        // The tally counts each player's last vote in range: Ann's final 1 and Cy's 0 give [1, 1],
        // and Bob's 2 has no option to count toward.
        EngineDriver.Seconds(1);
        Assert.Equal(new[] { 1, 1 }, Cinema.Net.Current.VoteCounts);
    }
}
