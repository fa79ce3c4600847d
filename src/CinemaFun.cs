/*
 * Runs a shared cinema session's audience extras every frame: reaction statistics, a quiz, emoji
 * rain, a spotlight and an on-screen overlay. Update reads the synced CinemaState from
 * Net.Gate.Current and passes it through the same five steps in fixed order. Host-only parts,
 * guarded by Net.CanControl, collect incoming reactions and quiz answers from Net.ExtraEvent and
 * publish results as commands. OnGUI on every client then draws whatever that state holds.
 * CinemaIdentity supplies Steam IDs and the chat-typing flag by reading private game fields
 * through Harmony field references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using REPOCinema.Core;
using UnityEngine;

namespace REPOCinema
{
    // Event layer: audience stats (host aggregated, published as one line), quiz,
    // emoji rain, spotlight.
    public class CinemaFun : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned before Start runs, because Start and every Update dereference Net and
        /// Playback without null checks.
        /// </summary>
        public CinemaNetwork Net;
        public CinemaPlayback Playback;

        /// <summary>
        /// Event code for a quiz answer sent to the host, whose payload is the single-byte answer
        /// index.
        /// </summary>
        public const byte QuizEvent = 182;

        /// <summary>
        /// Holds last frame's showing flag, so TrackShow can see when a show starts and when it
        /// ends.
        /// </summary>
        bool _wasShowing;
        string _lastTitle = "";
        double _lastShownAt;
        float _bannerUntil;
        float _showStart;
        /// <summary>
        /// Per-show host statistics, cleared when a show starts: actors present, counts per
        /// reaction byte 0..3, and reactions per sender.
        /// </summary>
        readonly HashSet<int> _viewersSeen = new HashSet<int>();
        readonly int[] _reactionCounts = new int[4];
        readonly Dictionary<int, int> _reactionsBy = new Dictionary<int, int>();

        /// <summary>
        /// Host-only map of actor number to answer index, cleared by StartQuiz.
        /// </summary>
        readonly Dictionary<int, byte> _answers = new Dictionary<int, byte>();
        /// <summary>
        /// Keyed by nickname and kept across quizzes until ResetScores.
        /// </summary>
        readonly Dictionary<string, int> _scores = new Dictionary<string, int>();
        /// <summary>
        /// -1 means no correct answer is set, or no local answer has been given.
        /// </summary>
        int _quizCorrect = -1;
        int _myAnswer = -1;
        /// <summary>
        /// Deadline of the quiz the local answer was given in, so a newer quiz can be told apart
        /// from it.
        /// </summary>
        double _myAnswerEnds;
        double _revealedAt;

        /// <summary>
        /// One timestamp list per reaction type, holding only the last 2.5 s of reactions.
        /// </summary>
        readonly List<float>[] _recent = { new List<float>(), new List<float>(), new List<float>(), new List<float>() };
        int _rainType = -1;
        float _rainUntil;
        float _rainCooldown;
        /// <summary>
        /// x is a screen-width fraction, speed is screen heights per second, and born is the spawn
        /// time.
        /// </summary>
        readonly List<(float x, float speed, float born)> _drops = new List<(float, float, float)>();

        Light _spot;

        /// <summary>
        /// Set on every UpdateQuiz, so other classes can read it statically.
        /// </summary>
        public static bool QuizActive { get; private set; }

        void Start()
        {
            Net.ExtraEvent += OnExtra;
        }

        void Update()
        {
            // The state may be null, and each step below handles that on its own.
            var s = Net.Gate.Current;
            var showing = Playback.ContentShowing;

            TrackShow(s, showing);
            UpdateIntermissionHost(s);
            UpdateQuiz(s);
            UpdateRain();
            UpdateSpotlight(s, showing);
        }

        /// <summary>
        /// Network time while the session is active, otherwise 0.
        /// </summary>
        double Now => Net.Active ? CinemaNetwork.Now : 0.0;

        // ── Events in and out ──────────────────────────────────────────────
        void OnExtra(byte code, int sender, object data)
        {
            try
            {
                // Every client feeds rain, but CountReaction counts only on the host.
                if (code == CinemaNetwork.ReactionEvent && data is byte r)
                {
                    CountReaction(sender, r);
                    FeedRain(r);
                }
                else if (code == QuizEvent && Net.CanControl && data is byte a && !_answers.ContainsKey(sender))
                {
                    // Only the host records answers, and the ContainsKey check makes a repeat
                    // answer from the same actor a no-op.
                    _answers[sender] = a; // first answer counts, no changing your mind
                }
            }
            catch (Exception e) { REPOCinemaPlugin.Log.LogError("Cinema fun event: " + e); }
        }

        // ── Reaction stats (host) + banner for now-playing ─────────────────
        void TrackShow(CinemaState s, bool showing)
        {
            // Clearing the flag makes the next non-null showing frame count as a fresh start.
            if (s == null) { _wasShowing = false; return; }

            // A rebroadcast (same title, new shownAt) still counts as "showing started now".
            bool shownAtNew = s.NowPlayingShownAt > 0 && s.NowPlayingShownAt != _lastShownAt && Now - s.NowPlayingShownAt < 10;
            // Example: shownAt 100 differs from the stored value and Now is 105, under 10 s later,
            // so the banner runs until 5 s from now. A new title or a show start does the same.
            if (s.Has(CinemaFeature.NowPlaying) && s.NowPlaying.Length > 0 && (shownAtNew || (showing && (!_wasShowing || s.NowPlaying != _lastTitle))))
                _bannerUntil = Time.unscaledTime + 5f;
            // Stored on every frame, so the same title and shownAt do not retrigger the banner.
            _lastTitle = s.NowPlaying;
            _lastShownAt = s.NowPlayingShownAt;

            if (Net.CanControl)
            {
                // A show start resets all host statistics.
                if (showing && !_wasShowing)
                {
                    _showStart = Time.unscaledTime;
                    _viewersSeen.Clear();
                    Array.Clear(_reactionCounts, 0, 4);
                    _reactionsBy.Clear();
                }
                // Viewers are everyone else who was present on any showing frame. The host itself
                // is not counted.
                if (showing)
                    foreach (var p in PhotonNetwork.PlayerListOthers) _viewersSeen.Add(p.ActorNumber);

                // Summary on the way down, but only if something actually ran this long.
                if (!showing && _wasShowing && s.Has(CinemaFeature.Stats) && Time.unscaledTime - _showStart >= 60f)
                    PublishStats();
            }
            // Updated last, so every edge check above compared against the previous frame.
            _wasShowing = showing;
        }

        void CountReaction(int sender, byte r)
        {
            // The r < 4 check keeps the index inside _reactionCounts.
            if (!Net.CanControl || r >= 4) return;
            _reactionCounts[r]++;
            _reactionsBy[sender] = _reactionsBy.TryGetValue(sender, out var c) ? c + 1 : 1;
        }

        public void PublishStats()
        {
            if (!Net.CanControl) return;
            // Math.Round rounds halves to even, so 90 s gives 1.5, which becomes 2, and 150 s
            // gives 2.5, which also becomes 2.
            var minutes = (int)System.Math.Round((Time.unscaledTime - _showStart) / 60f);
            // Counts viewers whose actor number is in Net.ModdedActors.
            var modded = _viewersSeen.Count(a => Net.ModdedActors.Contains(a));
            var line = $"Show stats  |  {minutes} min  |  Viewers: {_viewersSeen.Count} ({modded} with the mod)  |  Reactions: " +
                       $"LOL {_reactionCounts[0]}, Heart {_reactionCounts[1]}, WOW {_reactionCounts[2]}, GG {_reactionCounts[3]}";
            if (_reactionsBy.Count > 0)
            {
                // On a tie, the first entry in the dictionary's enumeration wins.
                var top = _reactionsBy.OrderByDescending(kv => kv.Value).First();
                // Shows "?" when the top reactor is no longer in the room.
                line += $"  |  Top reactor: {PhotonNetwork.CurrentRoom?.GetPlayer(top.Key)?.NickName ?? "?"} ({top.Value})";
            }
            Net.Publish(CinemaCommands.ShowStats(Net.Current, line, Now, 12));
        }

        // ── Host ends its own intermission ─────────────────────────────────
        void UpdateIntermissionHost(CinemaState s)
        {
            // The host acts only once a set intermission deadline has passed, and then publishes
            // the end command.
            if (!Net.CanControl || s == null || s.IntermissionUntil <= 0
                || Now < s.IntermissionUntil) return;
            Net.Publish(CinemaCommands.EndIntermission(Net.Current, Now));
        }

        // ── Quiz (host) + answering (everyone) ─────────────────────────────
        public void StartQuiz(string question, string[] answers, int correct, int seconds)
        {
            if (!Net.CanControl) return;
            // Old answers are dropped, but scores carry over.
            _answers.Clear();
            // The correct index stays local to the host and is not part of the published quiz
            // command.
            _quizCorrect = correct;
            _myAnswer = -1;
            Net.Publish(CinemaCommands.StartQuiz(Net.Current, question, answers, Now, seconds));
        }

        void UpdateQuiz(CinemaState s)
        {
            // A quiz counts as active when the feature is on and the question is non-empty.
            QuizActive = s != null && s.Has(CinemaFeature.Quiz) && s.QuizQuestion.Length > 0;
            // Clearing the local answer outside a quiz lets the next quiz be answered.
            if (!QuizActive) { _myAnswer = -1; return; }
            // An answer belongs to the quiz it was given in: a new quiz asked while the last one's
            // reveal still shows has another deadline and takes a new answer.
            if (s.QuizEnds != _myAnswerEnds) _myAnswer = -1;

            // Keys are read only while the quiz is open, no answer is given yet, and neither the
            // panel nor chat has focus.
            if (s.QuizReveal < 0 && Now < s.QuizEnds && _myAnswer < 0 && !CinemaController.PanelOpen && !CinemaIdentity.ChatActive)
                for (int i = 0; i < s.QuizAnswers.Length; i++)
                    if (CinemaShow.AudienceKeyDown(i)) { Answer(i); break; }

            // Everything below is host-only scoring and lifecycle.
            if (!Net.CanControl) return;

            // Once the deadline passes unrevealed, each matching answer scores a point. Example:
            // answers {3:1, 5:2} with correct 1 add one point to actor 3's nickname.
            if (s.QuizReveal < 0 && Now >= s.QuizEnds)
            {
                foreach (var kv in _answers)
                    if (kv.Value == _quizCorrect)
                    {
                        // Falls back to "player" plus the actor number when the player has left.
                        var nick = PhotonNetwork.CurrentRoom?.GetPlayer(kv.Key)?.NickName ?? ("player" + kv.Key);
                        _scores[nick] = _scores.TryGetValue(nick, out int c) ? c + 1 : 1;
                    }
                // The top MaxBoard entries are formatted as "name  score", highest first.
                var board = _scores.OrderByDescending(kv => kv.Value).Take(CinemaState.MaxBoard).Select(kv => $"{kv.Key}  {kv.Value}").ToArray();
                Net.Publish(CinemaCommands.RevealQuiz(Net.Current, _quizCorrect, board));
                // Marks the reveal time for the 10 s display timer below.
                _revealedAt = Now;
            }
            else if (s.QuizReveal >= 0 && Now - _revealedAt > 10)
            {
                // The reveal stays up for 10 s after _revealedAt before the quiz is ended.
                Net.Publish(CinemaCommands.EndQuiz(Net.Current));
            }
        }

        /// <summary>
        /// Scores persist across quizzes until this is called.
        /// </summary>
        public void ResetScores() { _scores.Clear(); }
        /// <summary>
        /// QuizActive is false when the state is null, so the short-circuit keeps Gate.Current from
        /// being dereferenced then.
        /// </summary>
        public bool QuizOpen => QuizActive && Net.Gate.Current.QuizReveal < 0 && Now < Net.Gate.Current.QuizEnds;
        public int MyAnswer => _myAnswer;

        public void Answer(int i)
        {
            var s = Net.Gate.Current;
            // Rejects answers after the deadline or reveal, repeat answers, and out-of-range
            // indices.
            if (!QuizOpen || _myAnswer >= 0 || i < 0 || i >= s.QuizAnswers.Length) return;
            _myAnswer = i;
            // Ties the answer to this quiz's deadline, so UpdateQuiz can clear it when a new quiz
            // arrives.
            _myAnswerEnds = s.QuizEnds;
            // The byte sent here arrives at the host's OnExtra as the QuizEvent payload.
            Net.SendToHost(QuizEvent, (byte)i);
        }

        // ── Emoji rain: three of the same within 2.5s earns three and a half seconds of rain
        void FeedRain(byte r)
        {
            var s = Net.Gate.Current;
            if (r >= 4 || s == null || !s.Has(CinemaFeature.EmojiRain)) return;
            // Example: reactions of one type at 0, 1 and 2 s fill the window to 3, so rain runs
            // until 5.5 s and the cooldown lasts until 9.5 s.
            var q = _recent[r];
            q.Add(Time.unscaledTime);
            // Pruning happens after adding, so the current reaction always counts.
            q.RemoveAll(t => Time.unscaledTime - t > 2.5f);
            if (q.Count >= 3 && Time.unscaledTime >= _rainCooldown)
            {
                _rainType = r; _rainUntil = Time.unscaledTime + 3.5f; _rainCooldown = _rainUntil + 4f;
                // When the cooldown blocks rain, the list is not cleared and keeps counting within
                // its window.
                q.Clear();
            }
        }

        void UpdateRain()
        {
            // While rain lasts, two drops spawn per frame.
            if (Time.unscaledTime < _rainUntil)
                for (int i = 0; i < 2; i++)
                    _drops.Add((UnityEngine.Random.value, UnityEngine.Random.Range(0.25f, 0.55f), Time.unscaledTime));
            // A drop is removed once it has fallen 1.1 screen heights. At speed 0.25 that takes
            // 4.4 s.
            _drops.RemoveAll(d => (Time.unscaledTime - d.born) * d.speed > 1.1f);
        }

        // ── Spotlight on whoever is the host right now ──
        void UpdateSpotlight(CinemaState s, bool showing)
        {
            // Finds the master client's avatar through its Steam ID. It is null when the spotlight
            // feature is off, nothing is showing, or the lookup fails.
            var host = s != null && s.Has(CinemaFeature.Spotlight) && showing
                ? SemiFunc.PlayerGetFromSteamID(CinemaIdentity.SteamIdOfActor(PhotonNetwork.MasterClient?.ActorNumber ?? -1))
                : null;
            // The light is disabled rather than destroyed, so it can be reused.
            if (host == null) { if (_spot) _spot.enabled = false; return; }
            if (!_spot)
            {
                var go = new GameObject("REPOCinema_Spotlight");
                // The light survives scene loads, so OnDestroy removes it explicitly.
                DontDestroyOnLoad(go);
                go.hideFlags = HideFlags.HideAndDontSave;
                _spot = go.AddComponent<Light>();
                _spot.type = LightType.Spot;
                _spot.spotAngle = 38; _spot.range = 14; _spot.intensity = 6;
                _spot.color = new Color(1f, 0.93f, 0.75f);
                _spot.shadows = LightShadows.None;
            }
            _spot.enabled = true;
            var p = host.transform.position;
            // Eases toward a point 5 units above the host instead of snapping to it.
            _spot.transform.position = Vector3.Lerp(_spot.transform.position, p + Vector3.up * 5f, Time.deltaTime * 6f);
            // Re-aimed each frame from its current eased position toward the host.
            _spot.transform.rotation = Quaternion.LookRotation(p - _spot.transform.position);
        }

        // ── OnGUI event layer (banner, intermission, quiz, rain) ───────────
        GUIStyle _title, _body, _box;

        void OnGUI()
        {
            var s = Net.Gate.Current;
            // Nothing is drawn without state or an active session.
            if (s == null || !Net.Active) return;
            // Styles are built lazily here because GUI.skin is only usable inside OnGUI.
            if (_title == null)
            {
                _title = new GUIStyle(GUI.skin.label) { fontSize = 44, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true };
                _body = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter, richText = true, wordWrap = true };
                _box = new GUIStyle(GUI.skin.box) { fontSize = 20, alignment = TextAnchor.UpperCenter, richText = true, wordWrap = true,
                    padding = new RectOffset(12, 12, 10, 10) };
            }
            float w = Screen.width, h = Screen.height;
            double now = Now;

            // Rain (behind the text boxes)
            if (_drops.Count > 0 && REPOCinemaPlugin.ShowEmojiRain.Value)
            {
                // Math.Max maps the initial -1 to index 0.
                string label = new[] { "LOL", "<3", "WOW", "GG" }[Math.Max(0, _rainType)];
                string colour = new[] { "FFD933", "FF4D73", "4DCCFF", "66FF80" }[Math.Max(0, _rainType)];
                foreach (var d in _drops)
                    GUI.Label(new Rect(d.x * w - 60f, (Time.unscaledTime - d.born) * d.speed * h - 40f, 120, 50),
                        "<color=#" + colour + "><b>" + label + "</b></color>", _title);
            }

            // Now-playing banner (fades out over its 5s)
            if (Time.unscaledTime < _bannerUntil)
            {
                // Fades in over the first 0.5 s and out over the last 0.5 s. Example: 4.8 s left
                // means 0.2 s elapsed, giving 0.2/0.5 = 0.4.
                float fade = Mathf.Clamp01(Mathf.Min(5f - (_bannerUntil - Time.unscaledTime), _bannerUntil - Time.unscaledTime) / 0.5f);
                // Saves GUI.color so the tint can be restored after the banner.
                var bg = GUI.color;
                GUI.color = new Color(0, 0, 0, 0.85f * fade);
                GUI.DrawTexture(new Rect(0, 0, w, h * 0.12f), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(0, h * 0.88f, w, h * 0.12f), Texture2D.whiteTexture);
                GUI.color = new Color(1, 1, 1, fade);
                GUI.Label(new Rect(0, h * 0.70f, w, 40), "<size=20><color=#FFD700>N O W   P L A Y I N G</color></size>", _title);
                GUI.Label(new Rect(0, h * 0.74f, w, 70), s.NowPlaying, _title);
                GUI.color = bg;
            }

            // Intermission
            if (s.Has(CinemaFeature.Intermission) && s.IntermissionUntil > now)
            {
                // Example: 125.7 s left shows as 2:05.
                var secs = s.IntermissionUntil - now;
                GUI.Box(new Rect(w / 2 - 230, h * 0.12f, 460, 110), "", _box);
                GUI.Label(new Rect(w / 2 - 230, h * 0.12f + 8, 460, 50), "<color=#FFD700>INTERMISSION</color>", _title);
                GUI.Label(new Rect(w / 2 - 230, h * 0.12f + 60, 460, 40),
                    $"The film continues in {(int)secs / 60}:{(int)secs % 60:00}", _body);
            }

            // One-line announcement
            if (s.Has(CinemaFeature.Announcements) && s.AnnounceUntil > now && s.Announcement.Length > 0)
                GUI.Box(new Rect(w / 2 - 320, h * 0.30f, 640, 90),
                    "<size=16><color=#FFD700>ANNOUNCEMENT</color></size>\n<size=26>" + s.Announcement + "</size>", _box);

            // Quiz
            if (QuizActive)
            {
                // The countdown is shown only while answers are still accepted.
                bool open = s.QuizReveal < 0 && now < s.QuizEnds;
                var lines = "<color=#FFD700><b>QUIZ</b></color>" + (open ? $"  ({Math.Ceiling(s.QuizEnds - now):0}s)" : "") + "\n" +
                            "<size=24>" + s.QuizQuestion + "</size>\n";
                for (int i = 0; i < s.QuizAnswers.Length; i++)
                {
                    // The revealed answer shows green, ahead of the local pick in gold. All other
                    // answers are white.
                    var col = s.QuizReveal == i ? "<color=#66FF80>" : (i == _myAnswer ? "<color=#FFD700>" : "<color=#FFFFFF>");
                    lines += $"{col}[{i + 1}]  {s.QuizAnswers[i]}{(s.QuizReveal == i ? "  (correct)" : "")}</color>\n";
                }
                if (s.QuizReveal >= 0 && s.Leaderboard.Length > 0)
                    lines += "\n<color=#FFD700>Leaderboard</color>\n" + string.Join("\n", s.Leaderboard);
                // The box height is estimated from the header, the question and the answers, plus
                // the leaderboard once revealed.
                int rows = 3 + s.QuizAnswers.Length + (s.QuizReveal >= 0 ? s.Leaderboard.Length + 2 : 0);
                GUI.Box(new Rect(30, h * 0.25f, 420, 30 * rows + 20), lines, _box);
            }

            // Stats
            if (s.Has(CinemaFeature.Stats) && s.StatsUntil > now && s.StatsText.Length > 0)
                GUI.Box(new Rect(w / 2 - 300, h * 0.62f, 600, 170), s.StatsText.Replace("  |  ", "\n"), _box);
        }

        /// <summary>
        /// Needed because the spotlight object outlives scene loads.
        /// </summary>
        void OnDestroy() { if (_spot) Destroy(_spot.gameObject); }
    }

    // Local player identity and chat state, read from private game fields.
    internal static class CinemaIdentity
    {
        /// <summary>
        /// False when ChatManager has no instance.
        /// </summary>
        public static bool ChatActive =>
            ChatManager.instance != null && ChatActiveRef(ChatManager.instance);

        public static string LocalSteamId
        {
            get
            {
                // The first non-zero Steam ID is cached. While none is available this returns null
                // and tries again on the next call.
                if (_local != null) return _local;
                // A failing or absent Steam client is swallowed here.
                try { var id = Steamworks.SteamClient.SteamId.Value; if (id != 0) _local = id.ToString(); } catch (Exception) { }
                return _local;
            }
        }

        /// <summary>
        /// Delegates the owner check to CinemaOwner with the possibly null local ID.
        /// </summary>
        public static bool LocalIsOwner => CinemaOwner.Is(LocalSteamId);

        static string _local;
        /// <summary>
        /// Harmony field references read private fields on game objects without reflection on each
        /// call.
        /// </summary>
        static readonly HarmonyLib.AccessTools.FieldRef<PlayerAvatar, string> SteamIdRef =
            HarmonyLib.AccessTools.FieldRefAccess<PlayerAvatar, string>("steamID");
        static readonly HarmonyLib.AccessTools.FieldRef<ChatManager, bool> ChatActiveRef =
            HarmonyLib.AccessTools.FieldRefAccess<ChatManager, bool>("chatActive");

        public static string SteamIdOfActor(int actor)
        {
            // The local actor is resolved from the Steam client, not from an avatar.
            if (PhotonNetwork.LocalPlayer != null && actor == PhotonNetwork.LocalPlayer.ActorNumber) return LocalSteamId;
            try
            {
                // Matches an avatar by the actor that owns its PhotonView.
                foreach (var p in SemiFunc.PlayerGetAll())
                    if (p != null && p.photonView != null && p.photonView.OwnerActorNr == actor) return SteamIdRef(p);
            }
            catch (Exception) { }
            // Returns null when no avatar matches or the lookup throws.
            return null;
        }
    }
}
