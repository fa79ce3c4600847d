// Stand-in for the networking client (Photon.Pun): the driver of the in-process room. Room changes fire their
// callbacks at once; events (raised ones that come back to the sender, and delivered ones) reach the callback
// targets at the start of the next frame, through EngineDriver.BeforeFrame.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>Driver: one event given to PhotonNetwork.RaiseEvent, as it went out.</summary>
    public class SentEvent
    {
        public byte Code;
        public object Content;
        public ReceiverGroup Receivers;
        public int[] TargetActors;
        public bool Reliable;
    }

    /// <summary>Driver: plays the server's and the other players' part of the room.</summary>
    public static class PhotonDriver
    {
        internal static Room CurrentRoom;
        internal static int LocalActor;
        static readonly List<object> Targets = new List<object>();
        static readonly List<EventData> Queue = new List<EventData>();

        /// <summary>Driver: every RaiseEvent made in a room, oldest first.</summary>
        public static List<SentEvent> Outbox { get; } = new List<SentEvent>();

        /// <summary>Driver: no room, no queued events, empty outbox, no callback targets.</summary>
        public static void Reset()
        {
            Hook();
            CurrentRoom = null;
            LocalActor = 0;
            lock (Queue) Queue.Clear();
            lock (Outbox) Outbox.Clear();
            lock (Targets) Targets.Clear();
        }

        /// <summary>Driver: the local client is in the room named name with these players; fires OnJoinedRoom.</summary>
        public static void CreateRoom(string name, int localActor, string localNick, int masterActor, params (int actor, string nick)[] others)
        {
            Hook();
            var room = new Room(name) { MasterActor = masterActor };
            room.Players[localActor] = new Player(localActor, localNick);
            foreach ((int actor, string nick) in others) room.Players[actor] = new Player(actor, nick);
            if (!room.Players.ContainsKey(masterActor)) throw new ArgumentException("The master " + masterActor + " is not in the room.");
            lock (Queue) Queue.Clear();
            CurrentRoom = room;
            LocalActor = localActor;
            Call<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
        }

        /// <summary>Driver: another player joins; fires OnPlayerEnteredRoom.</summary>
        public static void Join(int actor, string nick)
        {
            Room room = Need();
            var p = new Player(actor, nick);
            room.Players[actor] = p;
            Call<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(p));
        }

        /// <summary>Driver: another player leaves (no automatic master switch); fires OnPlayerLeftRoom.</summary>
        public static void Leave(int actor)
        {
            Room room = Need();
            if (actor == LocalActor) { LeaveRoom(); return; }
            if (!room.Players.TryGetValue(actor, out Player p)) return;
            room.Players.Remove(actor);
            Call<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(p));
        }

        /// <summary>Driver: the master client changes; fires OnMasterClientSwitched.</summary>
        public static void SwitchMaster(int actor)
        {
            Room room = Need();
            Player p = room.GetPlayer(actor) ?? throw new ArgumentException("Actor " + actor + " is not in the room.");
            room.MasterActor = actor;
            Call<IInRoomCallbacks>(t => t.OnMasterClientSwitched(p));
        }

        /// <summary>Driver: the local client leaves the room; fires OnLeftRoom.</summary>
        public static void LeaveRoom()
        {
            Hook();
            CurrentRoom = null;
            lock (Queue) Queue.Clear();
            Call<IMatchmakingCallbacks>(t => t.OnLeftRoom());
        }

        /// <summary>Driver: an event from sender reaches the local client at the start of the next frame.</summary>
        public static void Deliver(byte code, object content, int sender)
        {
            Hook();
            lock (Queue) Queue.Add(new EventData(code, Copy(content), sender));
        }

        internal static bool Raise(byte code, object content, RaiseEventOptions options, SendOptions send)
        {
            Hook();
            Room room = CurrentRoom;
            if (room == null) return false;
            int[] targets = (int[])options.TargetActors?.Clone();
            lock (Outbox)
                Outbox.Add(new SentEvent { Code = code, Content = Copy(content), Receivers = options.Receivers, TargetActors = targets, Reliable = send.Reliability });
            bool self = targets != null
                ? Array.IndexOf(targets, LocalActor) >= 0
                : options.Receivers == ReceiverGroup.All || options.Receivers == ReceiverGroup.MasterClient && room.MasterActor == LocalActor;
            if (self) lock (Queue) Queue.Add(new EventData(code, Copy(content), LocalActor));
            return true;
        }

        internal static void AddTarget(object target)
        {
            lock (Targets) if (target != null && !Targets.Contains(target)) Targets.Add(target);
        }

        internal static void RemoveTarget(object target)
        {
            lock (Targets) Targets.Remove(target);
        }

        static Room Need()
        {
            Hook();
            return CurrentRoom ?? throw new InvalidOperationException("Not in a room.");
        }

        // Subscribes the frame hook once, however often it is called.
        static void Hook()
        {
            EngineDriver.BeforeFrame -= Pump;
            EngineDriver.BeforeFrame += Pump;
        }

        // Frame stage 2: hands over the events queued before this frame; events raised meanwhile wait a frame.
        static void Pump()
        {
            EventData[] due;
            lock (Queue)
            {
                due = Queue.ToArray();
                Queue.Clear();
            }
            foreach (EventData e in due)
                if (CurrentRoom != null) Call<IOnEventCallback>(t => t.OnEvent(e));
        }

        static void Call<T>(Action<T> call)
        {
            object[] targets;
            lock (Targets) targets = Targets.ToArray();
            foreach (object o in targets)
            {
                if (!(o is T t)) continue;
                try { call(t); }
                catch (Exception e) { Console.Error.WriteLine("Photon callback " + typeof(T).Name + " on " + o.GetType().Name + ": " + e); }
            }
        }

        // As the wire would: arrays and hashtables arrive as new objects, element by element.
        static object Copy(object o)
        {
            switch (o)
            {
                case Array a when a.Rank == 1:
                    var c = (Array)a.Clone();
                    if (!a.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < c.Length; i++) c.SetValue(Copy(a.GetValue(i)), i);
                    return c;
                case System.Collections.Hashtable h:
                    var copy = new Hashtable();
                    foreach (System.Collections.DictionaryEntry kv in h) copy[Copy(kv.Key)] = Copy(kv.Value);
                    return copy;
                default:
                    return o;
            }
        }
    }
}
