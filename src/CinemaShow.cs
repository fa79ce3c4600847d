/*
 * Runs the live show layer on top of a shared CinemaState. Each frame, Update reads the gated
 * state once and passes it through countdown beeps, light dimming, poll input and tallying, winner
 * tracking, reactions and the handheld remote. Playback commands go through Command, which applies
 * them directly when the local player controls the room or otherwise forwards them to the host as
 * a HelperEvent. The host re-checks the sender against the helper list in OnExtra before calling
 * Apply, which builds the next state with CinemaCommands and publishes it only if it changed.
 * Votes and reactions travel as single-byte events, and OnGUI draws the overlay from the same
 * state.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using REPOCinema.Core;

namespace REPOCinema
{
    /// <summary>
    /// Live event effects: a shared countdown when the host starts the show,
    /// dimming nearby lights while the screen plays, polls for the next film,
    /// audience reactions and a handheld remote.
    /// </summary>
    public class CinemaShow : MonoBehaviour
    {
        public CinemaNetwork Net;
        public CinemaPlayback Playback;

        private AudioSource _beep;
        private int _lastBeep = -1;
        private GUIStyle _bigStyle;
        private GUIStyle _smallStyle;

        // dim lights
        private float _nextLightScan;
        private float _nextLightList;
        private Light[] _lights;
        private readonly Dictionary<Light, float> _dimmed = new Dictionary<Light, float>();
        private const float DimFactor = 0.15f;

        // polls
        private readonly Dictionary<int, byte> _votes = new Dictionary<int, byte>();
        private readonly List<string> _voteUrls = new List<string>();
        private int _myVote = -1;            // your own pick (for the highlight)
        private float _nextTally;
        private string _winner;
        private float _winnerUntil;
        private string[] _lastTitles = new string[0];
        private int[] _lastCounts = new int[0];
        private double _lastVoteEnds;

        // reactions
        private readonly Dictionary<int, float> _lastFrom = new Dictionary<int, float>();
        private float _nextReaction;
        // floating reactions: [text, spawnUnityTime, xFraction]
        private readonly List<(string text, float at, float x)> _floating = new List<(string, float, float)>();
        private GUIStyle _reactStyle;
        private static readonly string[] ReactionText = { "LOL", "<3", "WOW", "GG" };
        private static readonly string[] ReactionHex = { "FFD933", "FF4D73", "4DCCFF", "66FF80" };
        private static readonly KeyCode[] RowKeys = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4 };
        private static readonly KeyCode[] PadKeys = { KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad4 };

        // beep clips cached by frequency
        private static readonly Dictionary<float, AudioClip> Tones = new Dictionary<float, AudioClip>();

        void Start()
        {
            // Subscribes to the non-state events (reactions, votes, helper commands); Net must be
            // assigned before Start runs, since it is dereferenced here.
            Net.ExtraEvent += OnExtra;
        }

        void Update()
        {
            // One snapshot is taken per frame so every step sees the same state; it may be null,
            // and each step below handles that.
            var s = Net.Gate.Current;
            UpdateCountdownBeep(s);
            UpdateLights(s);
            UpdateVoteKeysAndHost(s);
            TrackVoteResult(s);
            UpdateReactions();
            UpdateRemote();
        }

        // ---------- control authority (host, or a granted helper) ----------

        public enum Cmd : byte { Load = 1, Play, Pause, Stop, Seek, Resize }

        public bool IsHelper
        {
            get
            {
                // The owner is excluded, so this is true only for a non-owner whose Steam id is in
                // the current Helpers array; outside a room it is false.
                if (!Net.InRoom || CinemaIdentity.LocalIsOwner) return false;
                var current = Net.Gate.Current;
                return current != null && Array.IndexOf(current.Helpers, CinemaIdentity.LocalSteamId) >= 0;
            }
        }

        public bool CanCommand => Net.CanControl || IsHelper;

        /// <summary>Run a command: applied locally when you have authority, otherwise
        /// sent to the host, who applies it only if you are on the helper list.</summary>
        public void Command(Cmd cmd, string url = "", double value = 0)
        {
            // With authority the command is applied here. A helper's command goes to the host as
            // [cmd byte, url, value], the exact three-element shape OnExtra checks before casting;
            // anyone else's press does nothing.
            if (Net.CanControl) { Apply(cmd, url, value); return; }
            if (IsHelper) Net.SendToHost(CinemaNetwork.HelperEvent, new object[] { (byte)cmd, url ?? "", value });
        }

        /// <summary>Apply a host command locally (used for local presses and for
        /// commands received from a valid helper).</summary>
        private void Apply(Cmd cmd, string url, double value)
        {
            // Non-finite values are rejected before any case uses them, so a helper's Seek or
            // Resize payload cannot put NaN into the published state.
            if (double.IsNaN(value) || double.IsInfinity(value)) return;
            // Net.Current is used here rather than the Gate snapshot; next starts equal to s, so a
            // case that produces no change leads to no publish.
            var s = Net.Current;
            double now = CinemaNetwork.Now;
            var next = s;
            switch (cmd)
            {
                case Cmd.Load:
                    // Only syntax is checked, since the validator is built with null; the
                    // normalised absolute URI is what gets published.
                    var check = new CinemaUrlValidator(null).ValidateSyntax(url);
                    if (!check.Ok) { REPOCinemaPlugin.Log.LogWarning("Load rejected: " + check.Error); return; }
                    // With the Countdown feature and a positive CountdownSeconds, the load waits
                    // that many seconds and is flagged as counted down; otherwise StartDelay is
                    // used and the flag is false. For example, CountdownSeconds 10 gives a 10 s
                    // delay with the countdown on, while 0 falls back to StartDelay.
                    int cd = s.Has(CinemaFeature.Countdown) ? REPOCinemaPlugin.CountdownSeconds.Value : 0;
                    next = CinemaCommands.Load(s, check.Uri.AbsoluteUri, now, cd > 0 ? cd : REPOCinemaPlugin.StartDelay.Value, cd > 0);
                    break;
                case Cmd.Play: next = CinemaCommands.Play(s, now, 1d); break;
                case Cmd.Pause: next = CinemaCommands.Pause(s, now); break;
                // Stop also halts the local stream at once, besides publishing the stopped state.
                case Cmd.Stop: next = CinemaCommands.Stop(s, now); Playback.Stream?.StopAll(); break;
                case Cmd.Seek: next = CinemaCommands.Seek(s, now, value, Playback.Duration); break;
                // Resize treats value as a delta on element 4 of TvPose: the remote sends +10 or
                // -10, so a value of 100 becomes 110 or 90.
                case Cmd.Resize: next = CinemaCommands.Resize(s, s.TvPose[4] + (float)value); break;
            }
            if (next != s) Net.Publish(next);
        }

        // ---------- extra events from the audience ----------

        void OnExtra(byte code, int sender, object data)
        {
            // Everything here comes from other players, so any cast or lookup failure is caught
            // and logged instead of escaping the network callback.
            try
            {
                if (code == CinemaNetwork.ReactionEvent && data is byte r) { ShowReaction(sender, r); return; }

                // Only the host keeps votes, keyed by actor number; a later vote from the same
                // actor replaces the earlier one, so each actor counts once.
                if (code == CinemaNetwork.VoteEvent && Net.CanControl && data is byte v) { _votes[sender] = v; return; }

                // a helper-controller's remote command
                if (code == CinemaNetwork.HelperEvent && Net.CanControl && data is object[] hc && hc.Length == 3)
                {
                    // The host checks authority again against its own Current state; an actor with
                    // no Steam id or one missing from Helpers is refused.
                    string steam = CinemaIdentity.SteamIdOfActor(sender);
                    var helpers = Net.Current.Helpers;
                    if (steam == null || Array.IndexOf(helpers, steam) < 0)
                    {
                        REPOCinemaPlugin.Log.LogWarning($"Helper command from non-helper {sender} ignored.");
                        return;
                    }
                    // hc[0] must be a boxed byte and hc[2] a boxed double, or the unboxing casts
                    // throw and the catch below logs it.
                    var cmd = (Cmd)(byte)hc[0];
                    if (cmd == Cmd.Resize) return;                 // helpers ride the show, not the scenery
                    // Apply repeats the URL syntax and finite-value checks on the helper's
                    // payload.
                    Apply(cmd, hc[1] as string, (double)hc[2]);
                    REPOCinemaPlugin.Log.LogInfo($"Helper {steam} ran {cmd}.");
                }
            }
            catch (Exception ex) { REPOCinemaPlugin.Log.LogError("Cinema extra event: " + ex); }
        }

        // ---------- countdown beeps ----------

        private double CountdownLeft(CinemaState s)
        {
            // Returns zero with no state, no deadline set, or an inactive network; the result is
            // negative once the deadline has passed.
            if (s == null || s.CountdownUntil <= 0 || !Net.Active) return 0;
            return s.CountdownUntil - CinemaNetwork.Now;
        }

        private void UpdateCountdownBeep(CinemaState s)
        {
            double left = CountdownLeft(s);
            // Beeps happen only inside the final 60 seconds; outside that window _lastBeep resets,
            // so a new countdown beeps from its first second.
            if (left <= 0 || left > 60) { _lastBeep = -1; return; }
            // Ceiling turns remaining time into the shown second: 3.4 s left gives 3, and one beep
            // fires each time that number changes.
            int whole = (int)Math.Ceiling(left);
            if (whole == _lastBeep) return;
            _lastBeep = whole;
            // The source is created lazily, non-spatial so it sounds the same anywhere, and routed
            // through the game's master sound group when one exists.
            if (_beep == null)
            {
                _beep = gameObject.AddComponent<AudioSource>();
                _beep.spatialBlend = 0f;
                _beep.playOnAwake = false;
                if (AudioManager.instance != null) _beep.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            }
            // The last second gets a higher, longer tone: 1320 Hz for 0.35 s versus 880 Hz for
            // 0.12 s.
            if (REPOCinemaPlugin.CountdownBeep.Value)
                _beep.PlayOneShot(Tone(whole <= 1 ? 1320 : 880, whole <= 1 ? 0.35f : 0.12f), 0.5f);
        }

        private static AudioClip Tone(float hz, float seconds)
        {
            // Clips are cached statically under hz*10+seconds, so 880 Hz for 0.12 s is stored as
            // 8800.12 and is built once.
            float key = hz * 10 + seconds;
            if (Tones.TryGetValue(key, out var clip)) return clip;
            int rate = AudioSettings.outputSampleRate;
            // At a 48000 Hz output rate, 0.12 s gives 5760 mono samples.
            int samples = (int)(rate * seconds);
            var data = new float[samples];
            // Each sample is a sine at hz times a fade ramp that stays at 1 until the last 30 ms
            // and then falls toward 0, so the clip ends without a click; at 48000 Hz the ramp
            // covers the final 1440 samples.
            for (int i = 0; i < samples; i++)
                data[i] = Mathf.Sin(2f * Mathf.PI * hz * i / rate) * Mathf.Clamp01((samples - i) / (rate * 0.03f));
            clip = AudioClip.Create("REPOCinemaBeep", samples, 1, rate, false);
            clip.SetData(data, 0);
            return Tones[key] = clip;
        }

        // ---------- dim the lights ----------

        private void UpdateLights(CinemaState s)
        {
            // Dimming needs DimLights, Playing status, visible content and a known TV transform.
            // Losing any of these restores the lights and drops the cached list, so the next
            // dimming rescans the scene.
            bool dim = s != null && s.DimLights && s.Status == PlaybackStatus.Playing && Playback.ContentShowing && Playback.TvTransform != null;
            if (!dim) { RestoreLights(); _lights = null; return; }
            // Lights are checked every 0.5 s, and the scene-wide FindObjectsOfType list is
            // refreshed only every 15 s.
            if (Time.unscaledTime < _nextLightScan) return;
            _nextLightScan = Time.unscaledTime + 0.5f;
            if (_lights == null || Time.unscaledTime >= _nextLightList)
            {
                _lights = FindObjectsOfType<Light>();
                _nextLightList = Time.unscaledTime + 15f;
            }
            Vector3 tv = Playback.TvTransform.position;
            // Lights within ZoneSize plus 25 units of the TV are affected, compared by squared
            // distance: a ZoneSize of 15 gives a 40-unit radius checked against 1600.
            float range = s.ZoneSize + 25f;
            foreach (var l in _lights)
            {
                // Destroyed, disabled and directional lights are skipped, as are lights carried by
                // a player avatar or under a root whose name starts with REPOCinema, such as the
                // remote.
                if (l == null || !l.enabled || l.type == LightType.Directional) continue;
                if (l.GetComponentInParent<PlayerAvatar>() != null || l.transform.root.name.StartsWith("REPOCinema")) continue;
                if ((l.transform.position - tv).sqrMagnitude > range * range) continue;
                // dim again only if the game has since raised it
                if (_dimmed.TryGetValue(l, out float original) && l.intensity <= original * DimFactor + 0.01f) continue;
                // The current intensity is saved as the original before scaling, so a light the
                // game raised again is dimmed from its new level and later restored to it; for
                // example, 2.0 is stored and becomes 0.3.
                _dimmed[l] = l.intensity;
                l.intensity *= DimFactor;
            }
        }

        private void RestoreLights()
        {
            if (_dimmed.Count == 0) return;
            // Destroyed lights are skipped, the rest go back to their saved intensity, and the map
            // is emptied so the next dimming stores fresh originals.
            foreach (var kv in _dimmed)
                if (kv.Key != null) kv.Key.intensity = kv.Value;
            _dimmed.Clear();
        }

        // ---------- polls ----------

        private bool VoteActive(CinemaState s) =>
            s != null && s.Has(CinemaFeature.Vote) && s.VoteTitles.Length > 0 && Net.Active && s.VoteEnds > CinemaNetwork.Now;

        /// <summary>Host opens a poll over this spot's queued films.</summary>
        public void StartVote(string[] titles, string[] urls)
        {
            // Only the controller opens a poll. Old votes are dropped and the URLs are kept
            // locally in title order, because the winner index is looked up in this list when the
            // poll ends.
            if (!Net.CanControl) return;
            _votes.Clear();
            _voteUrls.Clear();
            _voteUrls.AddRange(urls);
            Net.Publish(CinemaCommands.StartVote(Net.Current, titles, CinemaNetwork.Now, REPOCinemaPlugin.VoteSeconds.Value));
        }

        public bool VoteOpen => VoteActive(Net.Gate.Current);
        public int MyVote => _myVote;
        private void UpdateVoteKeysAndHost(CinemaState s)
        {
            // With no poll running, the local pick is cleared; otherwise the audience key for an
            // option index casts a vote, unless a panel or chat has focus.
            if (!VoteActive(s)) _myVote = -1;
            else if (!Typing)
                for (int i = 0; i < s.VoteTitles.Length; i++)
                    if (AudienceKeyDown(i)) Vote(i);

            // Everything below is host-only bookkeeping.
            if (!Net.CanControl || s == null || s.VoteTitles.Length == 0) return;

            // keep counts in sync with who is still here
            if (Time.unscaledTime >= _nextTally)
            {
                // Every 0.5 s the counts are rebuilt from scratch out of the vote map, skipping
                // out-of-range options and actors no longer in the room, so the votes of players
                // who left drop out.
                _nextTally = Time.unscaledTime + 0.5f;
                int[] counts = new int[s.VoteTitles.Length];
                foreach (var kv in _votes)
                    if (kv.Value < counts.Length && PhotonNetwork.CurrentRoom?.GetPlayer(kv.Key) != null) counts[kv.Value]++;
                // The counts are published only when they changed the state.
                var withCounts = CinemaCommands.SetVoteCounts(Net.Current, counts);
                if (withCounts != Net.Current) Net.Publish(withCounts);
            }

            // At the deadline the host picks the winner from the published counts, ends the poll
            // and loads the winner's URL through Apply, so the film follows the normal load and
            // countdown rules.
            if (CinemaNetwork.Now >= s.VoteEnds)
            {
                int win = CinemaCommands.VoteWinner(Net.Current);
                // A winner index outside the stored URLs, such as -1, loads nothing.
                string url = win >= 0 && win < _voteUrls.Count ? _voteUrls[win] : null;
                REPOCinemaPlugin.Log.LogInfo($"Vote ended: option {win + 1} wins.");
                Net.Publish(CinemaCommands.EndVote(Net.Current));
                if (!string.IsNullOrEmpty(url)) Apply(Cmd.Load, url, 0);
                _votes.Clear();
            }
        }

        private void TrackVoteResult(CinemaState s)
        {
            var titles = s?.VoteTitles ?? new string[0];
            // The poll has just ended when titles go from present to empty at or after its deadline
            // (a cancelled poll ends before it and shows no banner); the last counts seen pick the
            // banner winner, ties going to the earliest option.
            if (titles.Length == 0 && _lastTitles.Length > 0 && _lastCounts.Length == _lastTitles.Length
                && CinemaNetwork.Now >= _lastVoteEnds)
            {
                // Option 0 starts as the winner and only a strictly larger count replaces it, so
                // counts [2,3,3] pick option 1.
                int win = 0;
                for (int i = 1; i < _lastCounts.Length; i++) if (_lastCounts[i] > _lastCounts[win]) win = i;
                _winner = _lastTitles[win];
                _winnerUntil = Time.unscaledTime + 6f;
            }
            // This frame's poll is remembered on every client, not only the host, for the next
            // frame's comparison.
            _lastTitles = titles;
            _lastCounts = s?.VoteCounts ?? new int[0];
            _lastVoteEnds = s?.VoteEnds ?? 0;
        }

        // ---------- reactions ----------

        public bool CanReact => Net.InRoom && (Net.Gate.Current?.Has(CinemaFeature.Reactions) ?? false)
            && !VoteActive(Net.Gate.Current) && !CinemaFun.QuizActive && Playback.ContentShowing;

        public void React(int i)
        {
            if (!CanReact || i < 0 || i >= ReactionText.Length) return;
            // One reaction per second per local player; a blocked press does not push the window
            // back.
            if (Time.unscaledTime < _nextReaction) return;
            _nextReaction = Time.unscaledTime + 1f;
            Net.SendToAll(CinemaNetwork.ReactionEvent, (byte)i);
            REPOCinemaPlugin.Log.LogInfo("Reaction sent: " + ReactionText[i]);
        }

        private void UpdateReactions()
        {
            // Only the first pressed key in a frame sends. The same keys cast votes, but CanReact
            // is false during a poll, so a press does one or the other.
            if (!Typing)
                for (int i = 0; i < ReactionText.Length; i++)
                    if (AudienceKeyDown(i)) { React(i); break; }
            // Floating reactions expire after 3 seconds, matching the fade in DrawReactions.
            _floating.RemoveAll(f => Time.unscaledTime - f.at > 3f);
        }

        public void Vote(int i)
        {
            var s = Net.Gate.Current;
            if (!VoteActive(s) || i < 0 || i >= s.VoteTitles.Length) return;
            _myVote = i;                                 // show the pick right away
            // The host records the vote in OnExtra, where a repeat overwrites the earlier pick.
            Net.SendToHost(CinemaNetwork.VoteEvent, (byte)i);
        }

        private void ShowReaction(int sender, byte r)
        {
            // Out-of-range codes, and reactions arriving while no content is visible, are dropped.
            if (r >= ReactionText.Length || !Playback.ContentShowing) return;
            // Each sender can have at most one reaction shown per 0.5 s.
            if (_lastFrom.TryGetValue(sender, out float last) && Time.unscaledTime - last < 0.5f) return;
            _lastFrom[sender] = Time.unscaledTime;

            string name = PhotonNetwork.CurrentRoom?.GetPlayer(sender)?.NickName ?? "?";
            // Nicknames are cut to 16 characters and stripped of angle brackets, so they cannot
            // add rich-text tags to the label.
            if (name.Length > 16) name = name.Substring(0, 16);
            name = name.Replace("<", "").Replace(">", "");

            _floating.Add(($"<size=22>{name}</size>  <color=#{ReactionHex[r]}><b>{ReactionText[r]}</b></color>",
                Time.unscaledTime, UnityEngine.Random.Range(0.25f, 0.75f)));
            // At most 12 floating reactions are kept, and the oldest is removed first.
            if (_floating.Count > 12) _floating.RemoveAt(0);
            REPOCinemaPlugin.Log.LogInfo("Reaction from " + name + ": " + ReactionText[r]);
        }

        private void DrawReactions()
        {
            if (_floating.Count == 0 || !REPOCinemaPlugin.ShowReactions.Value) return;
            if (_reactStyle == null)
                _reactStyle = new GUIStyle(GUI.skin.label)
                    { fontSize = 40, alignment = TextAnchor.MiddleCenter, richText = true };

            float w = Screen.width, h = Screen.height;
            var oldColor = GUI.color;
            foreach (var f in _floating)
            {
                float age = Time.unscaledTime - f.at;
                float alpha = Mathf.Clamp01(3f - age);                    // visible ~2s, fading the last 1s
                GUI.color = new Color(1f, 1f, 1f, alpha);
                // Each label is centred on its random horizontal fraction and rises 15% of the
                // screen height per second from 80%: after 2 s on a 1080-pixel screen its top is
                // at 864 - 324 = 540.
                GUI.Label(new Rect(w * f.x - 200f, h * 0.8f - age * h * 0.15f, 400f, 60f), f.text, _reactStyle);
            }
            // GUI.color is restored so the rest of the overlay is not faded.
            GUI.color = oldColor;
        }

        // ---------- remote control ----------

        private GameObject _remote;
        private float _remoteMsgUntil;
        private string _remoteMsg = "";

        private void UpdateRemote()
        {
            if (!CanCommand)
            {
                // Losing authority removes the remote at once, with the materials built for it.
                if (_remote != null) { foreach (var r in _remote.GetComponentsInChildren<Renderer>()) Destroy(r.sharedMaterial); Destroy(_remote); }
                return;
            }

            if (!Typing && Input.GetKeyDown(REPOCinemaPlugin.RemoteKey.Value))
            {
                // The toggle key either puts the remote away, destroying the material each part
                // was given, or builds a new one.
                if (_remote != null) { foreach (var r in _remote.GetComponentsInChildren<Renderer>()) Destroy(r.sharedMaterial); Destroy(_remote); _remote = null; }
                else BuildRemote();
            }

            if (_remote == null || Typing) return;
            var s = Net.Gate.Current;
            bool enter = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            int seek = Input.GetKeyDown(KeyCode.LeftArrow) ? -10 : Input.GetKeyDown(KeyCode.RightArrow) ? 10 : 0;
            // Without Enter or a seek arrow, only the size keys are checked.
            if (!enter && seek == 0) { RemoteSizeKeys(); return; }

            // Transport keys need a loaded film that is not a live stream.
            if (s == null || s.StreamLive || s.Url.Length == 0)
            {
                RemoteSay(s != null && s.StreamLive ? "Live stream: the remote controls films only" : "Nothing is playing");
                return;
            }

            if (enter)
            {
                // Enter toggles from the current status: Playing sends Pause, and any other status
                // sends Play.
                bool playing = s.Status == PlaybackStatus.Playing;
                Command(playing ? Cmd.Pause : Cmd.Play);
                // A helper is told the press went to the host, since it only takes effect once the
                // host applies it.
                RemoteSay((playing ? "Pause" : "Play") + (Net.CanControl ? "" : " - sent to the host"));
            }
            if (seek != 0)
            {
                Command(Cmd.Seek, "", seek);
                RemoteSay((seek > 0 ? "+10s" : "-10s") + (Net.CanControl ? "" : " - sent to the host"));
            }
        }

        private void RemoteSay(string msg) { _remoteMsg = msg; _remoteMsgUntil = Time.unscaledTime + 2.5f; }

        private void RemoteSizeKeys()
        {
            // Only the controller has size keys; the host also ignores a Resize sent by a helper.
            if (Net.CanControl && Input.GetKeyDown(KeyCode.UpArrow)) Command(Cmd.Resize, "", 10);
            if (Net.CanControl && Input.GetKeyDown(KeyCode.DownArrow)) Command(Cmd.Resize, "", -10);
        }

        private void BuildRemote()
        {
            var cam = Camera.main;
            if (cam == null) return;
            _remote = new GameObject("REPOCinema_Remote");
            // The remote is parented to the main camera so it stays in the lower right of view;
            // nothing is built without a main camera.
            _remote.transform.SetParent(cam.transform, false);
            _remote.transform.localPosition = new Vector3(0.28f, -0.22f, 0.5f);
            _remote.transform.localRotation = Quaternion.Euler(-60f, -10f, 0f);

            // The body and each button get a new material of their own, which the put-away code
            // destroys together with the object.
            var body = new Material(Shader.Find("Standard")) { color = new Color(0.08f, 0.08f, 0.09f) };
            RemotePart(new Vector3(0f, 0.000f, 0.000f), new Vector3(0.05f, 0.012f, 0.16f), body);          // plastic body
            RemotePart(new Vector3(0f, 0.008f, 0.05f), new Vector3(0.016f, 0.006f, 0.016f), Lit(new Color(1f, 0.15f, 0.15f)));
            RemotePart(new Vector3(0f, 0.008f, 0.01f), new Vector3(0.022f, 0.006f, 0.022f), Lit(new Color(0.2f, 1f, 0.3f)));
            RemotePart(new Vector3(-0.014f, 0.008f, -0.03f), new Vector3(0.012f, 0.006f, 0.012f), Lit(Color.white));
            RemotePart(new Vector3(0.014f, 0.008f, -0.03f), new Vector3(0.012f, 0.006f, 0.012f), Lit(Color.white));
            foreach (var r in _remote.GetComponentsInChildren<Renderer>())
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        private static Material Lit(Color c)
        {
            // Buttons try the UI shader first so their colours are not shaded by scene lighting,
            // and fall back to Standard.
            return new Material(Shader.Find("UI/Default") ?? Shader.Find("Standard")) { color = c };
        }

        private void RemotePart(Vector3 pos, Vector3 scale, Material m)
        {
            var b = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The collider is removed so the held cubes have no physics presence.
            Destroy(b.GetComponent<Collider>());
            b.transform.SetParent(_remote.transform, false);
            b.transform.localPosition = pos;
            b.transform.localScale = scale;
            b.GetComponent<Renderer>().sharedMaterial = m;
        }

        // ---------- overlay ----------

        void OnGUI()
        {
            var s = Net.Gate.Current;
            // Styles are built on the first OnGUI call, because GUI.skin can only be used inside
            // OnGUI.
            if (_bigStyle == null)
            {
                _bigStyle = new GUIStyle(GUI.skin.label)
                    { fontSize = 96, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, richText = true };
                _smallStyle = new GUIStyle(GUI.skin.box)
                    { fontSize = 18, alignment = TextAnchor.UpperLeft, richText = true, wordWrap = true };
            }

            float w = Screen.width, h = Screen.height;

            DrawReactions();

            // winner banner
            if (Time.unscaledTime < _winnerUntil && _winner != null)
                GUI.Label(new Rect(0, h * 0.18f, w, 80), $"<size=40><color=#FFD700>Winner:</color> {_winner}</size>", _bigStyle);

            // countdown
            double left = CountdownLeft(s);
            // The big number appears only during the last 60 seconds, and only when the Countdown
            // feature is on.
            if (left > 0 && left <= 60 && s.Has(CinemaFeature.Countdown))
            {
                GUI.Label(new Rect(0, h * 0.30f, w, 120), $"<color=#FFD700>{Math.Ceiling(left):0}</color>", _bigStyle);
                GUI.Label(new Rect(0, h * 0.30f + 100, w, 40), "<size=22>The show starts soon</size>", _bigStyle);
            }

            // poll
            if (VoteActive(s))
            {
                // Remaining seconds are rounded up, so 4.2 s reads 5s.
                string txt = $"<b>Vote for the next film</b>  ({Math.Ceiling(s.VoteEnds - CinemaNetwork.Now):0}s)\n";
                for (int i = 0; i < s.VoteTitles.Length; i++)
                    txt += $"{(i == _myVote ? "<color=#FFD700>" : "")}[{KeyLabel(i)}] {s.VoteTitles[i]}  -  {s.VoteCounts[i]} vote(s){(i == _myVote ? "</color>" : "")}\n";
                // The box grows 26 pixels per option, so three options make it 118 pixels tall.
                GUI.Box(new Rect(w - 440, 140, 420, 40 + 26 * s.VoteTitles.Length), txt, _smallStyle);
            }

            // remote: with the remote in your hand, the corner doubles as its panel
            if (_remote != null)
                GUI.Box(new Rect(w - 340, h - 170, 320, 140), (Time.unscaledTime < _remoteMsgUntil ? "<color=#FFD700>" + _remoteMsg + "</color>\n" : "")
                    + "<b>Remote</b>\nEnter: play/pause\nLeft/Right: -10s / +10s" + (Net.CanControl ? "\nUp/Down: screen size" : "") + $"\n{REPOCinemaPlugin.RemoteKey.Value}: put away", _smallStyle);
        }

        /// <summary>
        /// An open configuration panel or active chat suppresses vote, reaction and remote keys.
        /// </summary>
        private static bool Typing => CinemaController.PanelOpen || CinemaIdentity.ChatActive;

        /// <summary>Main keyboard number row, keypad, or the configured key for that row.</summary>
        internal static bool AudienceKeyDown(int i)
        {
            // The number row and keypad always count; the configured key is an extra and is
            // ignored when set to None.
            if (Input.GetKeyDown(RowKeys[i]) || Input.GetKeyDown(PadKeys[i])) return true;
            var k = REPOCinemaPlugin.AudienceKeys(i);
            return k != KeyCode.None && Input.GetKeyDown(k);
        }

        private static string KeyLabel(int i)
        {
            var k = REPOCinemaPlugin.AudienceKeys(i);
            // Bracket, semicolon and quote keys are shown as their characters, and other keys by
            // enum name, so option 0 with LeftBracket reads "1 / [".
            string alt = k == KeyCode.LeftBracket ? "[" : k == KeyCode.RightBracket ? "]"
                : k == KeyCode.Semicolon ? ";" : k == KeyCode.Quote ? "'" : k.ToString();
            return $"{i + 1} / {alt}";
        }

        /// <summary>
        /// Destroying the component restores any dimmed lights so they are not left dark.
        /// </summary>
        void OnDestroy() => RestoreLights();
    }
}
