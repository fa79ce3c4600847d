/*
 * Covers how a viewer gets and keeps the host's state over Photon. A late joiner asks the master
 * and repeats the request until it is answered. It accepts states only from the current master and
 * only with a newer revision, and it drops everything when the master changes or it leaves the
 * room. Further tests check which player answers a request and how a live-stream state is shown.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using REPOCinema.Core;
using UnityEngine;
using Xunit;

namespace REPOCinema.Tests;

public class SyncTests
{
    /// <summary>
    /// The first three TvPose values are the TV's position, as the (0, 0, 5) check below shows.
    /// </summary>
    static CinemaState Placed(int rev) => new() { Revision = rev, TvPose = new[] { 0f, 0f, 5f, 180f, 100f } };

    [Fact]
    public void LateJoinerAsksTheMasterAndAppliesOnlyItsStates()
    {
        Cinema.Reset();
        Cinema.Start(2, 1, "Level", (1, "Host"), (3, "Other"));
        // Start joins as actor 2 with actor 1 as master, so the request goes to the master client
        // only.
        var ask = Cinema.Sent(CinemaNetwork.RequestStateEvent).Single();
        Assert.Equal(ReceiverGroup.MasterClient, ask.Receivers);
        EngineDriver.Seconds(6);                                // unanswered: asked again
        Assert.Equal(2, Cinema.Sent(CinemaNetwork.RequestStateEvent).Count());

        // Another player's state is refused; the master's is applied and builds the TV.
        var foreign = Placed(4);
        // Neither the state's HostActor nor its sender, actor 3, is the master, so the state is
        // dropped and Gate.Current stays null.
        foreign.HostActor = 3;
        PhotonDriver.Deliver(CinemaNetwork.StateEvent, foreign.Serialize(), 3);
        EngineDriver.Frames(2);
        Assert.Null(Cinema.Net.Gate.Current);
        Cinema.FromHost(Placed(5));
        Assert.Equal(5, Cinema.Net.Gate.Current.Revision);
        Assert.Equal(new Vector3(0, 0, 5), Cinema.Find<CinemaWorldObject>().transform.position);
        // An older revision from the same host is stale.
        Cinema.FromHost(new CinemaState { Revision = 4 });
        Assert.Equal(5, Cinema.Net.Gate.Current.Revision);
        Assert.NotNull(Cinema.Find<CinemaWorldObject>());
        EngineDriver.Seconds(6);                                // answered: no more asking
        Assert.Equal(2, Cinema.Sent(CinemaNetwork.RequestStateEvent).Count());

        // A new master resets the cinema on every client.
        PhotonDriver.SwitchMaster(3);
        EngineDriver.Frame();
        Assert.Null(Cinema.Net.Gate.Current);
        Assert.Null(Cinema.Find<CinemaWorldObject>());
        Cinema.FromHost(Placed(1), master: 3);
        Assert.NotNull(Cinema.Find<CinemaWorldObject>());
        // Leaving the room clears it too.
        PhotonDriver.LeaveRoom();
        EngineDriver.Frame();
        Assert.Null(Cinema.Net.Gate.Current);
        Assert.Null(Cinema.Find<CinemaWorldObject>());
    }

    [Fact]
    public void OnlyTheOwnerHostingAnswersAStateRequest()
    {
        Cinema.Reset();
        Cinema.Start(1, 1, "Level", (2, "Guest"));
        // Actor 1 is master but not the hosting owner, so it sends no answer, though the request
        // still records actor 2 as modded.
        PhotonDriver.Deliver(CinemaNetwork.RequestStateEvent, null, 2);
        EngineDriver.Frames(2);
        Assert.Empty(Cinema.Sent(CinemaNetwork.StateEvent));
        Assert.Contains(2, Cinema.Net.ModdedActors);

        Cinema.Reset();
        Cinema.StartAsOwner((2, "Guest"));
        // After Home, the owner answers only the requesting actor, with its current revision and a
        // TV placed 4 units out.
        Cinema.Press(KeyCode.Home);
        PhotonDriver.Deliver(CinemaNetwork.RequestStateEvent, null, 2);
        EngineDriver.Frames(2);
        var answer = Cinema.Sent(CinemaNetwork.StateEvent).Last();
        Assert.Equal(new[] { 2 }, answer.TargetActors);
        Assert.True(CinemaState.TryDeserialize(answer.Content, out var s));
        Assert.Equal(Cinema.Net.Current.Revision, s.Revision);
        Assert.Equal(4f, s.TvPose[2], tolerance: 0.001f);
    }

    [Fact]
    public void LiveStreamStateShowsThatThisVersionCannotShowIt()
    {
        Cinema.Reset();
        Cinema.Start(2, 1, "Level", (1, "Host"));
        var live = Placed(1);
        live.StreamLive = true;
        Cinema.FromHost(live);
        // A live-stream state is reported as Live with nothing on screen, and the next ordinary
        // state sets the TV's status back to Stopped.
        Assert.Equal("Live", Cinema.Playback.Status);
        Assert.False(Cinema.Playback.ContentShowing);
        Assert.Equal("This version cannot show live streams.", Cinema.Find<CinemaWorldObject>().StatusText.text);
        Cinema.FromHost(Placed(2));
        Assert.Equal("Stopped", Cinema.Find<CinemaWorldObject>().StatusText.text);
    }
}
