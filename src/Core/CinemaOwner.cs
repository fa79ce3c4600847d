namespace REPOCinema.Core
{
    /// <summary>The owner's Steam ID, referenced wherever ownership is checked.</summary>
    public static class CinemaOwner
    {
        public const string OwnerSteamId = "76561190000000001";

        /// <summary>
        /// This is an exact string match, and a null ID never matches.
        /// </summary>
        public static bool Is(string steamId) => steamId == OwnerSteamId;
    }
}
