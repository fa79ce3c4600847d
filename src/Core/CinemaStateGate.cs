/*
 * Decides whether a received CinemaState may replace the one this client holds. TryApply first
 * requires both the sender and the named host to be the room's master. It then checks URL syntax,
 * finite numbers, ranges, array sizes and text, and finally staleness, returning at the first
 * failure; only a state that passes every step is stored, as a clone. Reset clears the stored
 * state, so the next valid state is accepted whatever its revision.
 */
namespace REPOCinema.Core
{
    public sealed class CinemaStateGate
    {
        private readonly CinemaUrlValidator _validator = new CinemaUrlValidator(null);

        public CinemaState Current { get; private set; }

        /// <summary>
        /// Clients only act on state sent by the room's Photon master and naming the master as host,
        /// with numbers in range, a finite pose and no markup in texts.
        /// </summary>
        public ApplyResult TryApply(CinemaState incoming, int senderActor, int masterActor, string senderSteamId)
        {
            if (incoming == null) return ApplyResult.RejectedInvalid;
            if (senderActor != masterActor || incoming.HostActor != masterActor)
                return ApplyResult.RejectedNotHost;
            // An empty URL skips syntax validation and is accepted.
            if (incoming.Url.Length > 0 && !_validator.ValidateSyntax(incoming.Url).Ok)
                return ApplyResult.RejectedInvalid;
            // Infinite positions pass this check but are refused by the finiteness loop below.
            if (double.IsNaN(incoming.MediaPosition) || incoming.MediaPosition < 0)
                return ApplyResult.RejectedInvalid;
            foreach (var p in incoming.TvPose)
                if (!float.IsFinite(p)) return ApplyResult.RejectedInvalid;
            foreach (var t in new[] { incoming.MediaPosition, incoming.ReferenceTime,
                incoming.CountdownUntil, incoming.VoteEnds, incoming.NowPlayingShownAt,
                incoming.IntermissionUntil, incoming.AnnounceUntil, incoming.QuizEnds,
                incoming.StatsUntil })
                if (!double.IsFinite(t)) return ApplyResult.RejectedInvalid;
            var inches = incoming.TvPose[4];
            if (float.IsNaN(inches) || inches < CinemaState.MinInches || inches > CinemaState.MaxInches)
                return ApplyResult.RejectedInvalid;
            if (float.IsNaN(incoming.ZoneSize) || incoming.ZoneSize < CinemaState.MinZone
                || incoming.ZoneSize > CinemaState.MaxZone) return ApplyResult.RejectedInvalid;
            if (incoming.RoomName.Length > CinemaState.MaxRoomName
                || incoming.RoomName.IndexOfAny(new[] { '<', '>' }) >= 0) return ApplyResult.RejectedInvalid;
            if (incoming.Helpers.Length > CinemaState.MaxHelpers) return ApplyResult.RejectedInvalid;
            // Each helper must be 1 to 20 characters, all ASCII digits.
            foreach (var h in incoming.Helpers)
                if (string.IsNullOrEmpty(h) || h.Length > 20 || !IsDigits(h)) return ApplyResult.RejectedInvalid;
            if (incoming.VoteTitles.Length > CinemaState.MaxVoteOptions
                || incoming.VoteCounts.Length != incoming.VoteTitles.Length) return ApplyResult.RejectedInvalid;
            foreach (var t in incoming.VoteTitles)
                if (t == null || t.Length > CinemaState.MaxTitle || t.IndexOfAny(new[] { '<', '>' }) >= 0)
                    return ApplyResult.RejectedInvalid;
            foreach (var c in incoming.VoteCounts)
                if (c < 0) return ApplyResult.RejectedInvalid;
            // Text fields default to MaxLine (120) characters, StatsText gets 400, and none may
            // contain '<' or '>'.
            if (!SafeText(incoming.NowPlaying) || !SafeText(incoming.Announcement) || !SafeText(incoming.QuizQuestion) || !SafeText(incoming.StatsText, 400)) return ApplyResult.RejectedInvalid;
            if (incoming.QuizAnswers.Length > CinemaState.MaxVoteOptions
                || incoming.Leaderboard.Length > CinemaState.MaxBoard) return ApplyResult.RejectedInvalid;
            foreach (var s in incoming.QuizAnswers) if (!SafeText(s, 32)) return ApplyResult.RejectedInvalid;
            foreach (var l in incoming.Leaderboard) if (!SafeText(l, 64)) return ApplyResult.RejectedInvalid;
            // With 3 answers, QuizReveal may be -1 to 2. With no answers, Math.Max(1, 0) lets -1
            // or 0 through.
            if (incoming.QuizReveal < -1 || incoming.QuizReveal >= System.Math.Max(1, incoming.QuizAnswers.Length))
                return ApplyResult.RejectedInvalid;
            // Example: Current is host 1 at revision 7. Incoming host 1 at revision 7 is stale and
            // revision 8 is accepted. A state naming host 2 is accepted at any revision, because
            // the revision check only applies while the host is unchanged.
            if (Current != null && Current.HostActor == incoming.HostActor
                && incoming.Revision <= Current.Revision)
                return ApplyResult.RejectedStale;
            // Storing a clone keeps the caller's later edits to incoming out of Current.
            Current = incoming.Clone();
            return ApplyResult.Accepted;
        }

        public void Reset() => Current = null;

        /// <summary>
        /// Null fails, as does any string longer than max or containing an angle bracket.
        /// </summary>
        private static bool SafeText(string s, int max = CinemaState.MaxLine)
            => s != null && s.Length <= max && s.IndexOfAny(new[] { '<', '>' }) < 0;

        private static bool IsDigits(string s)
        {
            foreach (var c in s)
                if (c < '0' || c > '9') return false;
            return true;
        }
    }
}
