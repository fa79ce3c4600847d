using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace REPOCinema
{
    /// <summary>
    /// Special guests: the owner's SpecialGuests list, and the title this player's welcome ticket
    /// shows, taken from the host's VIP list on other PCs.
    /// </summary>
    public class CinemaWelcome : MonoBehaviour
    {
        public CinemaNetwork Net;
        private static string _hostTitle = "";

        /// <summary>The local player's VIP title, empty when none.</summary>
        public static string MyTitle =>
            CinemaIdentity.LocalIsOwner
                ? (Guests().TryGetValue(CinemaIdentity.LocalSteamId, out string own) ? own : "")
                : _hostTitle;

        /// <summary>SpecialGuests read as Steam ID to title; malformed parts are skipped.</summary>
        public static Dictionary<string, string> Guests()
        {
            var book = new Dictionary<string, string>();
            foreach (string part in (REPOCinemaPlugin.SpecialGuests?.Value ?? "").Split(';'))
            {
                string[] f = part.Split('=');
                if (f.Length != 2 || f[0].Trim().Length == 0 || f[1].Trim().Length == 0) continue;
                book[f[0].Trim()] = f[1].Trim();
            }
            return book;
        }

        private void Start()
        {
            Net.ExtraEvent += OnExtra;
        }

        // The host's list holds "name|title" rows; the row with this player's name gives the title.
        private void OnExtra(byte code, int sender, object data)
        {
            if (code != CinemaLobbyRoom.VipEvent || !Net.HostIsOwner || PhotonNetwork.MasterClient == null ||
                sender != PhotonNetwork.MasterClient.ActorNumber) return;
            string rows = data is object[] pack && pack.Length > 0 ? pack[0] as string : data as string;
            string me = CinemaLobbyRoom.Clean(PhotonNetwork.LocalPlayer?.NickName).Replace("|", "");
            _hostTitle = "";
            foreach (string row in (rows ?? "").Split('\n'))
            {
                string[] f = row.Split('|');
                if (f.Length == 2 && f[0].Length > 0 && CinemaLobbyRoom.Clean(f[0]) == me) _hostTitle = CinemaLobbyRoom.Clean(f[1]);
            }
        }
    }
}
