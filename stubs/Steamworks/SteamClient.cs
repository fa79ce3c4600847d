// Stand-in for the Steam client (Steamworks): the signed-in user's id and name, set by the driver.
namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;
    }

    public static class SteamClient
    {
        public static string Name => SteamDriver.UserName;
        public static SteamId SteamId => new SteamId { Value = SteamDriver.UserId };
    }

    /// <summary>Driver: plays the Steam client's part (who is signed in).</summary>
    public static class SteamDriver
    {
        const ulong DefaultId = 76561198000000042;
        internal static ulong UserId = DefaultId;
        internal static string UserName = "Player";

        /// <summary>Driver: back to the default user 76561198000000042 "Player".</summary>
        public static void Reset() => SetUser(DefaultId, "Player");

        /// <summary>Driver: signs in another user (only a test's or a run's own call does this).</summary>
        public static void SetUser(ulong id, string name)
        {
            UserId = id;
            UserName = name;
        }
    }
}
