// Stand-in for the networking client (Photon.Realtime): players, the room, event options and callback interfaces.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        internal Player(int actor, string nick)
        {
            ActorNumber = actor;
            NickName = nick;
        }

        public int ActorNumber { get; }
        /// <summary>
        /// Read-only in this stub; Photon's Player.NickName has a setter that renames the local
        /// player in the room.
        /// </summary>
        public string NickName { get; }
    }

    public class Room
    {
        internal readonly SortedDictionary<int, Player> Players = new SortedDictionary<int, Player>();
        internal int MasterActor;

        internal Room(string name) => Name = name;

        public string Name { get; }

        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = MasterActor;
            return Players.TryGetValue(id, out Player p) ? p : null;
        }

        internal Player[] List => Players.Values.ToArray();
    }

    public enum ReceiverGroup
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class FriendInfo { }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }
}
