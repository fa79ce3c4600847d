// Stand-in for the networking client (Photon.Pun): the network facade over the in-process room, and network views.
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Room CurrentRoom => PhotonDriver.CurrentRoom;
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterActor == PhotonDriver.LocalActor;
        public static Player LocalPlayer => CurrentRoom?.GetPlayer(PhotonDriver.LocalActor);
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterActor);
        public static Player[] PlayerList => CurrentRoom?.List ?? new Player[0];
        public static Player[] PlayerListOthers => PlayerList.Where(p => p.ActorNumber != PhotonDriver.LocalActor).ToArray();
        /// <summary>
        /// Engine time plus 1000 seconds, the same for every client in the process, where Photon
        /// gives the server's time.
        /// </summary>
        public static double Time => 1000.0 + UnityEngine.Time.unscaledTime;

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
            PhotonDriver.Raise(eventCode, eventContent, raiseEventOptions ?? new RaiseEventOptions(), sendOptions);

        public static void AddCallbackTarget(object target) => PhotonDriver.AddTarget(target);
        public static void RemoveCallbackTarget(object target) => PhotonDriver.RemoveTarget(target);
    }

    public class PhotonView : MonoBehaviour
    {
        /// <summary>Driver: the actor that owns this view (the setter is the driver's).</summary>
        public int OwnerActorNr { get; set; }

        public new Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
        public bool IsMine => PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.ActorNumber == OwnerActorNr;
    }
}
