/*
 * Holds the whole shared cinema state as plain fields, flattens it into a versioned object array
 * with Serialize, and rebuilds it with TryDeserialize, which checks only the packet's shape,
 * version and element types. Clone gives a copy that shares no arrays with the source.
 * ExpectedPosition turns the stored position and reference time into a playback position for a
 * given clock value. The limits are declared here as constants, but this class never checks them:
 * CinemaStateGate does.
 */
namespace REPOCinema.Core
{
    /// <summary>
    /// The one piece of cinema state. The host writes it into the room; clients apply it
    /// after the host check in <see cref="CinemaStateGate"/>.
    /// </summary>
    public sealed class CinemaState
    {
        /// <summary>
        /// Sent as element 0 of every packet, and TryDeserialize rejects any packet whose first
        /// element is not a byte equal to this. Fields are read back by fixed index, so any change
        /// to the field order or count has to go with a new value here.
        /// </summary>
        public const byte ProtocolVersion = 8;
        /// <summary>
        /// Screen size bounds in inches. CinemaStateGate checks them against TvPose[4].
        /// </summary>
        public const float MinInches = 24f;
        public const float MaxInches = 600f;
        public const float DefaultInches = 100f;

        /// <summary>
        /// CinemaStateGate compares this against the state it holds: while the host stays the same,
        /// a revision that is not greater than the current one is rejected as stale.
        /// </summary>
        public int Revision;
        public int HostActor;
        public string Url = "";

        public PlaybackStatus Status;
        public double MediaPosition;   // seconds into the media
        /// <summary>
        /// The clock value at which MediaPosition was correct; ExpectedPosition measures elapsed
        /// time from here.
        /// </summary>
        public double ReferenceTime;

        public bool StreamLive;

        /// <summary>
        /// Exactly five floats: TryDeserialize rejects any other length and CinemaStateGate
        /// requires every one to be finite. Index 4 is the screen size in inches and starts at
        /// DefaultInches.
        /// </summary>
        public float[] TvPose = { 0f, 0f, 0f, 0f, DefaultInches };

        /// <summary>
        /// The gate accepts a ZoneSize from 4 to 60 inclusive and rejects NaN.
        /// </summary>
        public const float MinZone = 4f, MaxZone = 60f, DefaultZone = 10f;
        public float ZoneSize = DefaultZone;

        public const int MaxRoomName = 32;
        public string RoomName = "";

        public double CountdownUntil;

        public bool DimLights;

        public bool Chairs;

        public const int MaxHelpers = 8;
        /// <summary>
        /// The gate allows at most MaxHelpers entries, each 1 to 20 characters of ASCII digits
        /// only.
        /// </summary>
        public string[] Helpers = System.Array.Empty<string>();

        public double VoteEnds;
        public const int MaxVoteOptions = 3;
        public const int MaxTitle = 32;
        public string[] VoteTitles = System.Array.Empty<string>();
        /// <summary>
        /// Parallel to VoteTitles: the gate requires both arrays to have the same length, at most
        /// MaxVoteOptions, and every count to be zero or more.
        /// </summary>
        public int[] VoteCounts = System.Array.Empty<int>();

        /// <summary>
        /// A bit set of CinemaFeature flags. All sets every flag, so every feature starts enabled.
        /// </summary>
        public int Features = (int)CinemaFeature.All;

        public const int MaxLine = 120;
        public string NowPlaying = "";

        public double IntermissionUntil;

        public string Announcement = "";
        public double AnnounceUntil;

        public string QuizQuestion = "";
        public string[] QuizAnswers = System.Array.Empty<string>();
        public double QuizEnds;
        public int QuizReveal = -1; // -1 none, else the correct answer's index

        public const int MaxBoard = 5;
        public string[] Leaderboard = System.Array.Empty<string>();

        public string StatsText = "";
        public double StatsUntil;

        public double NowPlayingShownAt;

        /// <summary>
        /// True when any bit of f is set in Features, so for a value combining several flags, one
        /// enabled flag is enough.
        /// </summary>
        public bool Has(CinemaFeature f) => (Features & (int)f) != 0;

        /// <summary>What a client that just applied this state should show right now.</summary>
        public double ExpectedPosition(double now)
        {
            // Playing: MediaPosition 10, ReferenceTime 100, now 103 gives 13; with now 80 the sum
            // is -10 and is floored to 0. In any other status the stored position is returned
            // unchanged.
            return Status == PlaybackStatus.Playing
                ? System.Math.Max(0, MediaPosition + (now - ReferenceTime))
                : MediaPosition;
        }

        public CinemaState Clone()
        {
            // MemberwiseClone copies array references, so each array is cloned again to keep the
            // two states independent. Strings are immutable and can stay shared.
            var clone = (CinemaState)MemberwiseClone();
            clone.TvPose = (float[])TvPose.Clone();
            clone.Helpers = (string[])Helpers.Clone();
            clone.VoteTitles = (string[])VoteTitles.Clone();
            clone.VoteCounts = (int[])VoteCounts.Clone();
            clone.QuizAnswers = (string[])QuizAnswers.Clone();
            clone.Leaderboard = (string[])Leaderboard.Clone();
            return clone;
        }

        /// <summary>
        /// Wire format: object[] { byte version, then the fields in order }.
        /// </summary>
        public object[] Serialize()
        {
            // The element order must match the indices TryDeserialize reads. Null strings go out
            // as empty strings, and arrays are placed in the packet by reference, not copied.
            return new object[]
            {
                ProtocolVersion,
                Revision,
                HostActor,
                Url ?? "",
                (byte)Status,
                MediaPosition,
                ReferenceTime,
                TvPose,
                StreamLive,
                ZoneSize,
                RoomName ?? "",
                CountdownUntil,
                DimLights,
                Chairs,
                Helpers,
                VoteTitles,
                VoteCounts,
                VoteEnds,
                Features,
                NowPlaying ?? "",
                IntermissionUntil,
                Announcement ?? "",
                AnnounceUntil,
                QuizQuestion ?? "",
                QuizAnswers,
                QuizEnds,
                QuizReveal,
                Leaderboard,
                StatsText ?? "",
                StatsUntil,
                NowPlayingShownAt
            };
        }

        /// <summary>Inverse of <see cref="Serialize"/>; false on a malformed or other-version packet.</summary>
        public static bool TryDeserialize(object data, out CinemaState state)
        {
            state = null;
            try
            {
                // 31 is the version byte plus the 30 fields in Serialize's order.
                var a = data as object[];
                if (a == null || a.Length < 31 || !(a[0] is byte b) || b != ProtocolVersion)
                    return false;
                var pose = a[7] as float[];
                // The received pose array is kept as is, not copied.
                if (pose == null || pose.Length != 5) return false;
                // An element of the wrong boxed type, such as an int where a byte is expected,
                // makes the unboxing throw. The catch below turns that into false.
                var status = (byte)a[4];
                // Byte values above 2 are refused before the cast to PlaybackStatus.
                if (status > 2) return false;
                state = new CinemaState
                {
                    Revision = (int)a[1],
                    HostActor = (int)a[2],
                    Url = (string)a[3] ?? "",
                    Status = (PlaybackStatus)status,
                    MediaPosition = (double)a[5],
                    ReferenceTime = (double)a[6],
                    TvPose = pose,
                    StreamLive = (bool)a[8],
                    ZoneSize = (float)a[9],
                    RoomName = (string)a[10] ?? "",
                    CountdownUntil = (double)a[11],
                    DimLights = (bool)a[12],
                    Chairs = (bool)a[13],
                    Helpers = (string[])a[14] ?? System.Array.Empty<string>(),
                    VoteTitles = (string[])a[15] ?? System.Array.Empty<string>(),
                    VoteCounts = (int[])a[16] ?? System.Array.Empty<int>(),
                    VoteEnds = (double)a[17],
                    Features = (int)a[18],
                    NowPlaying = (string)a[19] ?? "",
                    IntermissionUntil = (double)a[20],
                    Announcement = (string)a[21] ?? "",
                    AnnounceUntil = (double)a[22],
                    QuizQuestion = (string)a[23] ?? "",
                    QuizAnswers = (string[])a[24] ?? System.Array.Empty<string>(),
                    QuizEnds = (double)a[25],
                    QuizReveal = (int)a[26],
                    Leaderboard = (string[])a[27] ?? System.Array.Empty<string>(),
                    StatsText = (string)a[28] ?? "",
                    StatsUntil = (double)a[29],
                    NowPlayingShownAt = (double)a[30],
                };
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
