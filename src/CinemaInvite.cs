using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Photon.Pun;
using UnityEngine;

namespace REPOCinema
{
    // Chat announcements: a public welcome for everyone walking in, and while a show
    // is on, an invite to any player without the mod. Both go through the game's own
    // ChatManager.ForceSendMessage — plain chat everyone sees, no protocol.
    //
    // Players known to have the mod are never asked. Anyone else gets each line
    // once, and again only after having been away for an hour.
    public class CinemaInvite : MonoBehaviour
    {
        public CinemaNetwork Net;
        public CinemaPlayback Playback;

        /// <summary>
        /// All delays are unscaled seconds measured on the host.
        /// </summary>
        const float WelcomeDelay = 8f;   // let them land and see the cinema
        const float InviteDelay = 25f;   // an arrival's invite waits a little longer
        const float StartGrace = 10f;    // after a show starts, wait before inviting
        const float MinGap = 6f;         // never two lines back to back
        const float RepeatAfterLeft = 3600f;

        readonly Dictionary<int, string> _actorIds = new Dictionary<int, string>();
        readonly Dictionary<string, float> _leftAt = new Dictionary<string, float>();

        readonly Dictionary<int, float> _welcomeDue = new Dictionary<int, float>();
        readonly Dictionary<int, float> _inviteDue = new Dictionary<int, float>();
        readonly Dictionary<string, float> _welcomed = new Dictionary<string, float>();
        readonly Dictionary<string, float> _invited = new Dictionary<string, float>();

        float _showSince = -1f;
        bool _announcedThisShow;
        float _lastLine = -999f;

        void Start()
        {
            Net.PlayerEntered += p =>
            {
                _welcomeDue[p.ActorNumber] = Time.unscaledTime + WelcomeDelay;
                _inviteDue[p.ActorNumber] = Time.unscaledTime + InviteDelay;
            };
            Net.PlayerLeft += p =>
            {
                // The leave time is stored by Steam id, so a return under a new actor number is
                // still matched.
                if (_actorIds.TryGetValue(p.ActorNumber, out var id)) _leftAt[id] = Time.unscaledTime;
                _actorIds.Remove(p.ActorNumber);
            };
        }

        bool Due(Dictionary<string, float> sent, string id) =>
            !sent.TryGetValue(id, out var t) ||
            (_leftAt.TryGetValue(id, out var left) && left > t && Time.unscaledTime - left >= RepeatAfterLeft);

        void Update()
        {
            if (!Net.CanControl)
            {
                // Only the host greets; queues are dropped so a later host does not send stale
                // entries.
                _welcomeDue.Clear();
                _inviteDue.Clear();
                return;
            }
            // At least six seconds between any two lines, and nothing while chat is busy or
            // outside the main state.
            if (Time.unscaledTime - _lastLine < MinGap || !ChatReady()) return;

            // Welcome first; an arrival's greeting goes ahead of any invite.
            if (REPOCinemaPlugin.WelcomeEnabled.Value &&
                TryLine(_welcomeDue, _welcomed,
                    names => REPOCinema.Core.CinemaText.WelcomeLineFor(names, REPOCinemaPlugin.RoomName.Value, 50),
                    "welcome"))
                return;
            // With welcome turned off, pending welcomes are dropped instead of piling up.
            if (!REPOCinemaPlugin.WelcomeEnabled.Value) _welcomeDue.Clear();

            if (!REPOCinemaPlugin.ChatInvite.Value) { _inviteDue.Clear(); return; }

            if (!Playback.ContentShowing)
            {
                _showSince = -1f;
                _announcedThisShow = false;
                // Invites are only sent during a show; those pending when it stops are discarded.
                _inviteDue.Clear();
                return;
            }
            if (_showSince < 0f) _showSince = Time.unscaledTime;
            if (!_announcedThisShow && Time.unscaledTime - _showSince > StartGrace)
            {
                _announcedThisShow = true;
                // Everyone present without a pending invite is queued for one now.
                foreach (var p in PhotonNetwork.PlayerListOthers)
                    if (!_inviteDue.ContainsKey(p.ActorNumber)) _inviteDue[p.ActorNumber] = 0f;
            }

            TryLine(_inviteDue, _invited, _ => REPOCinemaPlugin.InviteMessage.Value, "cinema invite");
        }

        // Sends one line for everyone currently due, removes them from the queue,
        // and builds the text from their names via makeLine. False when nobody in
        // the queue actually needs a line.
        bool TryLine(Dictionary<int, float> due, Dictionary<string, float> done,
                     Func<List<string>, string> makeLine, string what)
        {
            List<string> ids = null;
            var names = new List<string>();
            List<int> handled = null;
            foreach (var kv in due)
            {
                // Entries not yet due stay queued; every due entry is removed even when skipped.
                if (Time.unscaledTime < kv.Value) continue;
                (handled ?? (handled = new List<int>())).Add(kv.Key); // seen, whatever the outcome
                // No longer in the room — dropped from the queue.
                if (PhotonNetwork.CurrentRoom?.GetPlayer(kv.Key) == null) continue;

                // Players known to have the mod are never asked.
                if (Net.ModdedActors.Contains(kv.Key)) continue;

                // Players without a known Steam id fall back to an actor-based key, which does not
                // survive a rejoin.
                var id = CinemaIdentity.SteamIdOfActor(kv.Key) ?? ("actor" + kv.Key);
                _actorIds[kv.Key] = id;
                if (!Due(done, id)) continue;

                (ids ?? (ids = new List<string>())).Add(id);
                names.Add(PhotonNetwork.CurrentRoom.GetPlayer(kv.Key).NickName);
            }
            if (handled != null) foreach (var h in handled) due.Remove(h);
            if (ids == null) return false;

            // Marked as sent before the send call, so a failing send is not retried for the same
            // players.
            foreach (var id in ids) done[id] = Time.unscaledTime;
            _lastLine = Time.unscaledTime;

            // Lines are cut to 50 characters before sending.
            var line = makeLine(names) ?? "";
            if (line.Length > 50) line = line.Substring(0, 50);
            ChatManager.instance.ForceSendMessage(line);
            REPOCinemaPlugin.Log.LogInfo($"Chat {what} sent for {ids.Count} player(s) without the mod.");
            return true;
        }

        // Never while someone is typing, and only in the game's main state.
        static bool ChatReady() =>
            ChatManager.instance != null && !CinemaIdentity.ChatActive &&
            GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main;
    }
}
