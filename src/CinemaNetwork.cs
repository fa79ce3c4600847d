using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using REPOCinema.Core;
using UnityEngine;

namespace REPOCinema;

/// <summary>
/// Cinema network behaviour: state sync, cinema events, room callbacks,
/// and the full reset when the lobby's master client changes.
///
/// Threading contract: Update / OnEvent / OnMasterClientSwitched run on the
/// main thread only; the gate is only touched there.
/// </summary>
public class CinemaNetwork : MonoBehaviour, IOnEventCallback, IInRoomCallbacks, IMatchmakingCallbacks
{
    /// <summary>Event: cinema state. Host broadcasts; late joiners request (178)
    /// and the master answers with its copy directly.</summary>
    public const byte StateEvent = 177;

    /// <summary>Event: a late joiner asking for the current cinema state.</summary>
    public const byte RequestStateEvent = 178;

    /// <summary>Owner-control extension channel: votes, helper, reactions.</summary>
    public const byte VoteEvent = 179;

    /// <summary>
    /// Codes from 179 through 188 all go to ExtraEvent in OnEvent; new extension codes must stay
    /// inside that range.
    /// </summary>
    public const byte HelperEvent = 180;
    public const byte ReactionEvent = 181;

    private bool _requested;
    private bool _registered;
    private float _retryAt;
    private int _lastPublished;

    /// <summary>Fires every non-state cinema event: (code, sender, payload).</summary>
    public event Action<byte, int, object> ExtraEvent;

    /// <summary>
    /// Reliable and delivered to the current master only; nothing is sent to the sender itself.
    /// </summary>
    public void SendToHost(byte code, object payload)
    {
        PhotonNetwork.RaiseEvent(code, payload,
            new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
            SendOptions.SendReliable);
    }

    /// <summary>Reliable, to everyone including self.</summary>
    public void SendToAll(byte code, object payload)
    {
        PhotonNetwork.RaiseEvent(code, payload,
            new RaiseEventOptions { Receivers = ReceiverGroup.All },
            SendOptions.SendReliable);
    }

    /// <summary>Fires whenever the applied cinema state changes.</summary>
    public event Action<CinemaState> StateChanged;

    /// <summary>Fires when a player joins the room.</summary>
    public event Action<Player> PlayerEntered;

    /// <summary>Fires on the host when a player asked for the cinema state for
    /// the first time. Payload: the player's actor number.</summary>
    public event Action<int> ModdedJoined;

    /// <summary>Authorises incoming cinema states and holds the current one.</summary>
    public readonly CinemaStateGate Gate = new();

    /// <summary>Actors that asked for the cinema state (sent RequestStateEvent);
    /// *cosmetic only, host-local, may lie* — the authority rule for owner
    /// control remains "sent by the owner".</summary>
    public readonly HashSet<int> ModdedActors = new();

    public bool Active { get; private set; }
    public bool InRoom => Active && PhotonNetwork.InRoom;
    public bool IsHost => InRoom && PhotonNetwork.IsMasterClient;

    /// <summary>Verified owner AND master: an Instance self-claim (unverified
    /// replica state) is not control entitlement.</summary>
    public bool CanControl => IsHost && CinemaIdentity.LocalIsOwner;

    /// <summary>True once an authorised owner state is in force for the room.</summary>
    public bool HostIsOwner => InRoom && Gate.Current != null;

    /// <summary>
    /// Photon's synchronised server time, so timestamps agree across clients, unlike local Unity
    /// time.
    /// </summary>
    public static double Now => PhotonNetwork.Time;

    /// <summary>
    /// -1 when there is no master client, which no real actor number matches.
    /// </summary>
    private static int MasterActor => PhotonNetwork.MasterClient?.ActorNumber ?? -1;

    /// <summary>The current state, or an empty one when none is in force.</summary>
    public CinemaState Current =>
        Gate.Current ?? new CinemaState { HostActor = Active ? MasterActor : -1 };

    private void Update()
    {
        // The cinema follows the game's NetworkManager: it switches on when one exists and off
        // when it disappears.
        bool want = NetworkManager.instance != null;
        if (want && !Active) Activate();
        else if (!want && Active) Deactivate();

        // a timed-out late-join request lets the next Update ask again
        if (_retryAt > 0f && Time.unscaledTime >= _retryAt)
        {
            _retryAt = 0f;
            _requested = false;
        }

        // Late joiner of a cinema hosted by someone else: ask the master for
        // the current state until an authenticated one shows up.
        if (InRoom && !IsHost && Gate.Current == null && !_requested)
        {
            _requested = true;
            _retryAt = Time.unscaledTime + 5f;
            PhotonNetwork.RaiseEvent(RequestStateEvent, null,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
        }
    }

    private void Activate()
    {
        Active = true;
        _requested = false;
        // Forget whatever this component instance relayed from another room;
        // the host of a new room decides the gate afresh as owner.
        _lastPublished = 0;
        Gate.Reset();
        // The callback target is added once for the component's lifetime; Deactivate leaves it in
        // place, and OnEvent and the room callbacks check Active themselves.
        if (!_registered)
        {
            PhotonNetwork.AddCallbackTarget(this);
            _registered = true;
        }
        REPOCinemaPlugin.Log.LogInfo("Cinema network active (game NetworkManager found).");
    }

    private void Deactivate()
    {
        Active = false;
        Gate.Reset();
        // An empty state tells listeners to drop whatever they were showing.
        StateChanged?.Invoke(new CinemaState());
        REPOCinemaPlugin.Log.LogInfo("Cinema network inactive.");
    }

    private void OnDestroy()
    {
        REPOCinemaPlugin.Log.LogWarning(
            "Cinema root object destroyed; the cinema is disabled until restart.");
        // Removed only if it was added, so a component that never activated unregisters nothing.
        if (_registered) PhotonNetwork.RemoveCallbackTarget(this);
    }

    private bool _loggedFirstUpdate;

    private void LateUpdate()
    {
        if (_loggedFirstUpdate)
            return;
        _loggedFirstUpdate = true;
        REPOCinemaPlugin.Log.LogInfo("Cinema components running.");
    }

    /// <summary>Host: authorises locally with this client's Steam ID and broadcasts.
    /// Other clients authorise the relay with the sender's Steam ID.
    /// The state's room name is rewritten to the configured room name.</summary>
    public void Publish(CinemaState s)
    {
        if (!CanControl) { REPOCinemaPlugin.Log.LogWarning("Publish ignored: not the owner hosting."); return; }

        // Host actor and room name are always overwritten, so a caller cannot publish on someone
        // else's behalf.
        s.HostActor = PhotonNetwork.LocalPlayer.ActorNumber;
        s.RoomName = OwnRoomName();
        // Revisions only move forward: publishing rev 3 after 5 goes out as rev 6, so receivers
        // that reject old revisions still accept it.
        if (s.Revision <= _lastPublished) s.Revision = _lastPublished + 1;
        _lastPublished = s.Revision;

        // The host passes its own state through the same gate as everyone else, so it ends up
        // holding exactly what receivers would accept.
        ApplyResult own = Gate.TryApply(s, s.HostActor, MasterActor, CinemaIdentity.LocalSteamId);
        if (own == ApplyResult.Accepted) StateChanged?.Invoke(Gate.Current);
        else REPOCinemaPlugin.Log.LogWarning(
            $"Own cinema state rev {s.Revision} not applied: {own}");

        // Others only, since the host has already applied the state locally above.
        PhotonNetwork.RaiseEvent(StateEvent, s.Serialize(), new RaiseEventOptions
        {
            Receivers = ReceiverGroup.Others
        }, SendOptions.SendReliable);
    }

    public void OnEvent(EventData e)
    {
        // The catch below logs exceptions from malformed payloads or event handlers so Photon's
        // event dispatch is not interrupted.
        if (!Active) return;
        try
        {
            if (e.Code == StateEvent)
            {
                if (!CinemaState.TryDeserialize(e.CustomData, out CinemaState s))
                {
                    REPOCinemaPlugin.Log.LogWarning("Malformed cinema state ignored.");
                    return;
                }
                string sender = CinemaIdentity.SteamIdOfActor(e.Sender);
                // Accepting or rejecting the state is left entirely to the gate, which gets the
                // sender's actor, the current master and the sender's Steam ID.
                ApplyResult r = Gate.TryApply(s, e.Sender, MasterActor, sender);
                if (r == ApplyResult.Accepted) StateChanged?.Invoke(Gate.Current);
                else REPOCinemaPlugin.Log.LogDebug(
                    $"Cinema state rev {s.Revision} from {e.Sender}: {r}");
            }
            else if (e.Code >= VoteEvent && e.Code <= 188)
            {
                ExtraEvent?.Invoke(e.Code, e.Sender, e.CustomData);
            }
            else if (e.Code == RequestStateEvent)
            {
                // Set semantics: ModdedJoined fires only on an actor's first request, even if it
                // retries.
                if (ModdedActors.Add(e.Sender))
                    ModdedJoined?.Invoke(e.Sender);
                // Only the owner who is also master answers, so a non-owner master never hands out
                // a state.
                if (CanControl)
                    SendStateTo(e.Sender);
            }
        }
        catch (Exception ex)
        {
            REPOCinemaPlugin.Log.LogError("Cinema OnEvent: " + ex);
        }
    }

    private void SendStateTo(int actor)
    {
        // Sends a clone, or an empty state naming this host when none is in force, so the joiner
        // gets an answer either way.
        CinemaState s = Gate.Current?.Clone() ?? new CinemaState {
            HostActor = PhotonNetwork.LocalPlayer.ActorNumber, RoomName = OwnRoomName()
        };
        // Sent to that one actor only, so the other players do not apply it again.
        PhotonNetwork.RaiseEvent(StateEvent, s.Serialize(),
            new RaiseEventOptions { TargetActors = new[] { actor } }, SendOptions.SendReliable);
    }

    /// <summary>Owner's room name, sanitised: angle brackets stripped (commands
    /// reply with markup) and clamped to 32 chars.</summary>
    private static string OwnRoomName()
    {
        string r = (REPOCinemaPlugin.RoomName.Value ?? "")
            .Replace("<", "").Replace(">", "").Trim();
        // 32 is a count of UTF-16 code units; a cut can split a surrogate pair.
        return r.Length <= CinemaState.MaxRoomName ? r : r.Substring(0, CinemaState.MaxRoomName);
    }

    /// <summary>
    /// The shared cinema state dies with its host: when the master client
    /// changes, the gate is reset and an empty state naming the new master
    /// is announced, so an old state's HostActor cannot resurrect it.
    /// </summary>
    public void OnMasterClientSwitched(Player newMaster)
    {
        if (!Active) return;
        try
        {
            REPOCinemaPlugin.Log.LogInfo(
                $"Master switched to {newMaster.ActorNumber}; resetting cinema.");
            // The reset clears the gate, so the new master starts with no state in force until
            // someone publishes.
            Gate.Reset();
            StateChanged?.Invoke(new CinemaState { HostActor = newMaster.ActorNumber });
        }
        catch (Exception e) { REPOCinemaPlugin.Log.LogError("Cinema OnMasterClientSwitched: " + e); }
    }

    /// <summary>We (re)joined a room: the old room's state is meaningless.</summary>
    public void OnJoinedRoom()
    {
        // Runs even when not Active, so a room joined before activation also starts clean.
        _requested = false;
        Gate.Reset();
        ModdedActors.Clear();
    }

    /// <summary>Left the room, or it failed: a stale last state must not
    /// resurrect the cinema on the next master switch.</summary>
    public void OnLeftRoom()
    {
        if (!Active) return;
        try
        {
            Gate.Reset();
            StateChanged?.Invoke(new CinemaState());
        }
        catch (Exception e) { REPOCinemaPlugin.Log.LogError("Cinema OnLeftRoom: " + e); }
    }

    // --- Player joins/leaves and unused room callbacks ---
    public void OnPlayerEnteredRoom(Player newPlayer) { if (Active) PlayerEntered?.Invoke(newPlayer); }
    public void OnPlayerLeftRoom(Player otherPlayer)
    {
        // Cleared even when inactive so the set does not keep departed actors.
        ModdedActors.Remove(otherPlayer.ActorNumber);
        if (Active) PlayerLeft?.Invoke(otherPlayer);
    }

    /// <summary>Fires when a player leaves the room.</summary>
    public event Action<Player> PlayerLeft;

    public void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
    public void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
    public void OnFriendListUpdate(List<FriendInfo> friendList) { }
    public void OnCreatedRoom() { }
    public void OnCreateRoomFailed(short returnCode, string message) { }
    public void OnJoinRoomFailed(short returnCode, string message) { }
    public void OnJoinRandomFailed(short returnCode, string message) { }
}
