/*
 * Drives the cinema's camera features through a scripted engine: key presses, held keys, scroll
 * and focus changes go in through EngineDriver and Cinema, and each test reads back the drone
 * camera, the on-screen HUD text, the render fields and the sent network events. Each test starts
 * from Cinema.Reset so no drone, feed or setting carries over. The helpers at the top wrap the
 * steps the tests repeat: finding the drone, flying it for a set time, joining as a viewer,
 * showing or stopping a film, and reading the game's render size by reflection.
 */
using System.Linq;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using REPOCinema.Core;
using UnityEngine;
using Xunit;

namespace REPOCinema.Tests;

// The drone camera and its feed, floating in front of the screen, cinema mode and the background cap.
public class CameraTests
{
    /// <summary>
    /// Looked up by name on every read, so it turns null as soon as the drone object is destroyed,
    /// which the tests use to check that the drone has closed.
    /// </summary>
    static Camera Drone => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.name == "REPOCinema_Drone");
    static Camera Main => Camera.main;
    static Vector3 At => Drone.transform.position;

    /// <summary>Holds the keys for the given seconds, then lets things settle.</summary>
    static void Hold(float seconds, params KeyCode[] keys)
    {
        // Every key is held for the same span, so a pair like W with Shift moves at the combined
        // rate for the whole time.
        foreach (var k in keys) EngineDriver.Hold(k, true);
        EngineDriver.Seconds(seconds);
        foreach (var k in keys) EngineDriver.Hold(k, false);
        // The 15 extra frames let any smoothing finish, so a later position read takes in the
        // whole move.
        EngineDriver.Frames(15);
    }

    /// <summary>How far the drone goes for the keys held.</summary>
    static Vector3 Fly(float seconds, params KeyCode[] keys)
    {
        // The start position is read before the keys go down, so the result is the movement caused
        // by this hold alone.
        var from = At;
        Hold(seconds, keys);
        return At - from;
    }

    /// <summary>A player joining the owner's lobby (the welcome room off, so the player stays in the level).</summary>
    static void StartViewer(string cfg = "", params (int, string)[] more)
    {
        // The welcome room is turned off ahead of any extra settings text, so a caller's cfg can
        // add sections but still starts from that line.
        Cinema.Settings("[WelcomeRoom]\nEnabled = false\n" + cfg);
        // Host is always added as actor 1 ahead of any extra players, so a Showing call with a
        // state has a master to send it.
        Cinema.Start(2, 1, others: more.Prepend((1, "Host")).ToArray());
    }

    /// <summary>
    /// With no state it starts a film facing yaw 0. With a state, usually a Stop, it delivers that
    /// state from the host and waits until the content is gone.
    /// </summary>
    static void Showing(CinemaState s = null)
    {
        if (s == null) Cinema.Watch(yaw: 0);
        else
        {
            Cinema.FromHost(s);
            Assert.True(EngineDriver.Until(() => !Cinema.Playback.ContentShowing, 60));
        }
        EngineDriver.Frame();
    }

    /// <summary>The game's render size and post-processing weight.</summary>
    static (float, float, float) Render()
    {
        // The original width and height are private float fields of RenderTextureMain, so they are
        // read by reflection. A wrong name would give a null field and throw.
        float Get(string f) => (float)RenderField(f).GetValue(RenderTextureMain.instance);
        return (Get("textureWidthOriginal"), Get("textureHeightOriginal"), PostProcessing.Instance.volume.weight);
    }

    static FieldInfo RenderField(string name) => typeof(RenderTextureMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);

    [Fact]
    public void DroneKeyFliesAFreeCameraAndEscapeGivesTheGameCameraBack()
    {
        Cinema.Reset();
        Cinema.Start();
        // The game's mask is set before the drone opens, so the test can check that the drone
        // saves it and gives it back when it closes.
        Main.cullingMask = 0x3f;
        Cinema.Press(KeyCode.F2);
        Assert.Equal(0, Main.cullingMask);
        Assert.Equal(0x1f, Drone.cullingMask);
        Assert.Equal(Main.transform.position, At);
        Assert.Contains("<b>DRONE</b>   speed 4.0   zoom 60°   smooth 2", Cinema.Screen);

        // Three presses of the left bracket lower smoothing from the default 2 to 0, so the
        // distances below follow the speed exactly, with no easing.
        Cinema.Press(KeyCode.LeftBracket);
        Cinema.Press(KeyCode.LeftBracket);
        Cinema.Press(KeyCode.LeftBracket);
        Assert.Contains("smooth 0", Cinema.Screen);
        var w = Fly(0.5f, KeyCode.W);
        // At speed 4.0 for 0.5 s the drone covers 2 m, with a 0.1 m margin for frame timing.
        Assert.InRange(w.z, 1.9f, 2.1f);
        Assert.Equal(0f, w.x + w.y, 3);
        Assert.InRange(Fly(0.5f, KeyCode.D).x, 1.9f, 2.1f);
        Assert.InRange(Fly(0.5f, KeyCode.A).x, -2.1f, -1.9f);
        Assert.InRange(Fly(0.5f, KeyCode.S).z, -2.1f, -1.9f);
        Assert.InRange(Fly(0.5f, KeyCode.Space).y, 1.9f, 2.1f);
        Assert.InRange(Fly(0.5f, KeyCode.LeftControl).y, -2.1f, -1.9f);
        // With Shift the speed is tripled: 4 × 3 × 0.5 s = 6 m. With Alt it falls to a quarter: 4
        // × 0.25 × 0.5 s = 0.5 m.
        Assert.InRange(Fly(0.5f, KeyCode.W, KeyCode.LeftShift).z, 5.8f, 6.2f);
        Assert.InRange(Fly(0.5f, KeyCode.W, KeyCode.LeftAlt).z, 0.45f, 0.55f);
        // One scroll notch without the right mouse button raises the speed from 4.0 to 5.0, so
        // half a second now covers 2.5 m.
        EngineDriver.Scroll(1);
        EngineDriver.Frame();
        Assert.Contains("speed 5.0", Cinema.Screen);
        Assert.InRange(Fly(0.5f, KeyCode.W).z, 2.4f, 2.6f);

        // With the right mouse button held, scrolling zooms instead: two notches take the field of
        // view from 60° to 52°, 4° for each notch.
        EngineDriver.HoldMouse(1, true);
        EngineDriver.Scroll(2);
        EngineDriver.Frames(10);
        EngineDriver.HoldMouse(1, false);
        Assert.Equal(52f, Drone.fieldOfView, 1);
        Assert.Contains("speed 5.0   zoom 52°", Cinema.Screen);
        // Q rolls at 30°/s, so 1 s gives 30°. Half a second of E rolls back 15°. R then resets
        // both roll and zoom.
        Fly(1f, KeyCode.Q);
        Assert.Equal(30f, Drone.transform.eulerAngles.z, 0);
        Fly(0.5f, KeyCode.E);
        Assert.Equal(15f, Drone.transform.eulerAngles.z, 0);
        Cinema.Press(KeyCode.R);
        EngineDriver.Frames(10);
        Assert.Equal(0f, Drone.transform.eulerAngles.z, 1);
        Assert.Equal(60f, Drone.fieldOfView, 1);
        Cinema.Press(KeyCode.RightBracket);
        Assert.Contains("smooth 1", Cinema.Screen);

        // H hides the HUD and shows it again while the drone stays active. Escape then destroys
        // the drone and puts the saved mask back.
        Cinema.Press(KeyCode.H);
        Assert.DoesNotContain("DRONE", Cinema.Screen);
        Cinema.Press(KeyCode.H);
        Assert.Contains("DRONE", Cinema.Screen);
        Cinema.Press(KeyCode.Escape);
        Assert.Null(Drone);
        Assert.Equal(0x3f, Main.cullingMask);
        Assert.DoesNotContain("DRONE", Cinema.Screen);
    }

    [Fact]
    public void DronePathOrbitAndFollowFlyTheCameraThemselves()
    {
        Cinema.Reset();
        Cinema.Start(others: new[] { (2, "Bob"), (3, "Eve") });
        Cinema.Press(KeyCode.F2);
        // Pressing P with no recorded path plays nothing.
        Cinema.Press(KeyCode.P);
        Assert.DoesNotContain("playing path", Cinema.Screen);
        // K starts and stops recording. The flight in between gives the two points, from start to
        // end.
        Cinema.Press(KeyCode.K);
        var start = At;
        Fly(1f, KeyCode.W);
        var end = At;
        Cinema.Press(KeyCode.K);
        // With the path lasting 9 s, at 4.5 s the drone is at the midpoint in z. By 9.1 s it has
        // reached the end and stays there.
        Cinema.Press(KeyCode.Comma);
        Assert.Contains("path 2 pts / 9s", Cinema.Screen);
        Cinema.Press(KeyCode.P);
        Assert.Contains("playing path", Cinema.Screen);
        Assert.True(Vector3.Distance(At, start) < 0.01f);
        EngineDriver.Seconds(4.5f);
        Assert.Equal((start.z + end.z) / 2, At.z, 1);
        EngineDriver.Seconds(4.6f);
        Assert.True(Vector3.Distance(end, At) < 0.01f);
        Assert.Contains("path 2 pts / 9s", Cinema.Screen);
        // After Period and L the path has no points and the HUD shows a 12 s length.
        Cinema.Press(KeyCode.Period);
        Cinema.Press(KeyCode.L);
        Assert.Contains("path 0 pts / 12s", Cinema.Screen);

        Cinema.Press(KeyCode.O);
        // The orbit centre is taken 8 m along the drone's forward at the moment O is pressed,
        // matching the 8.0 m radius shown.
        var focus = At + Drone.transform.forward * 8f;
        EngineDriver.Seconds(8f);
        Assert.Contains("<b>DRONE · ORBIT</b>   12°/s   radius 8.0 m", Cinema.Screen);
        // At 12°/s for 8 s the drone sweeps 96°, so on an 8 m radius it sits about 7.96 m to the
        // side of where it started, past the -7 bound.
        Assert.Equal(8f, Vector3.Distance(new Vector3(At.x, 0, At.z), new Vector3(focus.x, 0, focus.z)), 0);
        Assert.True(At.x < -7f);
        Cinema.Press(KeyCode.O);
        Assert.Contains("<b>DRONE</b>   speed", Cinema.Screen);

        // F follows the first other player, Bob, at 3.5 m. N steps to Eve and then to the local
        // player.
        Cinema.Press(KeyCode.F);
        EngineDriver.Seconds(5f);
        Assert.Contains("<b>DRONE · FOLLOW</b>   Bob   3.5 m", Cinema.Screen);
        Assert.True(Vector3.Distance(new Vector3(2f, 2.2f, -1.5f), At) < 0.5f);
        Cinema.Press(KeyCode.N);
        EngineDriver.Seconds(5f);
        Assert.Contains("FOLLOW</b>   Eve", Cinema.Screen);
        Assert.Equal(3f, At.x, 1);
        Cinema.Press(KeyCode.N);
        Assert.Contains("FOLLOW</b>   Player", Cinema.Screen);
        Cinema.Press(KeyCode.F);
        Assert.Contains("<b>DRONE</b>   speed", Cinema.Screen);
    }

    [Fact]
    public void OwnerFlyingSendsItsPoseToTheOthersTwentyTimesASecond()
    {
        Cinema.Reset();
        Cinema.StartAsOwner((2, "Bob"));
        Cinema.Press(KeyCode.F2);
        // Flying first moves the drone off its start, so the last pose sent carries values that
        // differ from the defaults.
        Fly(0.5f, KeyCode.D, KeyCode.Space);
        PhotonDriver.Outbox.Clear();
        EngineDriver.Seconds(1f);
        var sent = Cinema.Sent(CinemaDrone.PoseEvent).ToList();
        // At 20 poses per second, 1 s allows up to 20 sends. The lower bound of 16 leaves room for
        // frame timing.
        Assert.InRange(sent.Count, 16, 20);
        Assert.All(sent, e => Assert.Equal((ReceiverGroup.Others, false), (e.Receivers, e.Reliable)));
        var r = Drone.transform.rotation;
        // A pose is eight floats: position xyz, rotation xyzw, then the field of view.
        Assert.Equal(new[] { At.x, At.y, At.z, r.x, r.y, r.z, r.w, 60f }, (float[])sent[^1].Content);
        Assert.True(CinemaDrone.FeedLive);
        Assert.Equal(At, CinemaDrone.FeedPos);

        Cinema.Press(KeyCode.Escape);
        PhotonDriver.Outbox.Clear();
        // 1.6 s after the drone closes, no poses are sent and the owner's own feed has gone stale.
        EngineDriver.Seconds(1.6f);
        Assert.Empty(Cinema.Sent(CinemaDrone.PoseEvent));
        Assert.False(CinemaDrone.FeedLive);
    }

    [Fact]
    public void ViewerFeedTakesGoodPosesFromTheMasterUnderAnOwnersState()
    {
        Cinema.Reset();
        StartViewer("", (3, "Eve"));
        void Pose(int sender, params float[] p) { PhotonDriver.Deliver(CinemaDrone.PoseEvent, p, sender); EngineDriver.Frame(); }
        float[] good = { 1, 2, 3, 0, 0, 0, 1, 40 };
        // A pose sent before any owner state has arrived is ignored, even one from the master.
        Pose(1, good);
        Assert.False(CinemaDrone.FeedLive);
        Cinema.FromHost(new CinemaState { Revision = 1 });
        // Each of these is dropped in turn: a sender that is not the master, seven values instead
        // of eight, a NaN position, an infinite rotation value, and a field of view of 0.5 or 180,
        // both out of range.
        Pose(3, good);
        Pose(1, 1, 2, 3, 0, 0, 0, 1);
        Pose(1, 1, float.NaN, 3, 0, 0, 0, 1, 40);
        Pose(1, 1, 2, 3, 0, 0, float.PositiveInfinity, 1, 40);
        Pose(1, 1, 2, 3, 0, 0, 0, 1, 0.5f);
        Pose(1, 1, 2, 3, 0, 0, 0, 1, 180);
        Assert.False(CinemaDrone.FeedLive);
        Pose(1, good);
        Assert.True(CinemaDrone.FeedLive);
        Assert.Equal((new Vector3(1, 2, 3), Quaternion.identity, 40f), (CinemaDrone.FeedPos, CinemaDrone.FeedRot, CinemaDrone.FeedFov));

        // The viewer's own drone flies locally only.
        Cinema.Press(KeyCode.F2);
        Assert.NotNull(Drone);
        // The feed is still live 1.4 s after the last pose and stale by 1.6 s, so it times out
        // between the two. The viewer's own drone sends nothing and leaves the feed where it was.
        EngineDriver.Seconds(1.4f);
        Assert.True(CinemaDrone.FeedLive);
        EngineDriver.Seconds(0.2f);
        Assert.False(CinemaDrone.FeedLive);
        Assert.Empty(Cinema.Sent(CinemaDrone.PoseEvent));
        Assert.Equal(new Vector3(1, 2, 3), CinemaDrone.FeedPos);
    }

    [Fact]
    public void SpaceFloatsUpInFrontOfTheShowingScreenAndCtrlLands()
    {
        Cinema.Reset();
        StartViewer();
        Showing();
        var line = Object.FindObjectsOfType<LineRenderer>().Single(l => l.name == "REPOCinema_FloatZone");
        Assert.True(line.enabled);
        var corners = (System.Collections.Generic.List<Vector3>)typeof(LineRenderer).GetField("Positions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(line);
        // The float zone is a 10 m by 10 m square, x from -5 to 5 and z from 3.5 back to -6.5,
        // drawn 0.03 m above the floor.
        Assert.Equal(new[] { new Vector3(-5, 0.03f, 3.5f), new Vector3(5, 0.03f, 3.5f), new Vector3(5, 0.03f, -6.5f), new Vector3(-5, 0.03f, -6.5f) }, corners);

        var body = PlayerController.instance.rb;
        // Floating stops 1.5 m above the top of the screen.
        float cap = Cinema.Playback.ScreenTopY + 1.5f;
        EngineDriver.Hold(KeyCode.Space, true);
        EngineDriver.Seconds(0.5f);
        // Half a second of Space lifts the body only part of the way, 0.3 m to 1 m.
        Assert.InRange(body.position.y, 0.3f, 1f);
        EngineDriver.Seconds(3f);
        EngineDriver.Hold(KeyCode.Space, false);
        EngineDriver.Seconds(1f);
        float top = Main.transform.position.y;
        // The climb brakes at 6 m/s² once the eyes pass the cap, 0.52 m on from 2.5 m/s.
        Assert.InRange(top, cap, cap + 0.53f);
        EngineDriver.Seconds(1f);
        // Once Space is let go the height holds still, so the body does not sink on its own.
        Assert.Equal(top, Main.transform.position.y);
        EngineDriver.Hold(KeyCode.LeftControl, true);
        EngineDriver.Seconds(3f);
        EngineDriver.Hold(KeyCode.LeftControl, false);
        Assert.Equal(0f, body.position.y);
        Assert.Contains("Cinema seats: landed.", Cinema.Log);

        EngineDriver.Hold(KeyCode.Space, true);
        EngineDriver.Seconds(0.5f);
        EngineDriver.Hold(KeyCode.Space, false);
        // Putting the body at x 5.2, just past the zone's edge at 5, drops it to the floor.
        body.position = new Vector3(5.2f, body.position.y, 0);
        EngineDriver.Seconds(1f);
        Assert.Equal(0f, body.position.y);
        Assert.Contains("Cinema seats: left the float zone.", Cinema.Log);

        Showing(CinemaCommands.Stop(Cinema.Net.Current, PhotonNetwork.Time));
        // Stopping the film hides the zone outline.
        Assert.False(line.enabled);
    }

    [Fact]
    public void CinemaModeNearTheShowAndTheFrameCapWhileUnfocused()
    {
        Cinema.Reset();
        Cinema.StartAsOwner();
        Cinema.Serve(_ => Cinema.Video());
        Cinema.Press(KeyCode.Insert);
        Cinema.Type("REPOCinemaUrl", Cinema.Film);
        Cinema.Click("Load");
        Assert.True(EngineDriver.Until(() => Cinema.Playback.ContentShowing, 60));
        EngineDriver.Frame();
        // The screen stands at z 4. Render returns the game's width, height and post-processing
        // weight.
        Assert.Equal(4f, Cinema.Playback.TvTransform.position.z);
        Assert.Equal((1920f, 1080f, 0f), Render());
        EngineDriver.SetScreen(1280, 720);
        EngineDriver.Frame();
        Assert.Equal((1280f, 720f, 0f), Render());
        var body = PlayerController.instance.transform;
        // At z -21.5 the body is 25.5 m from the screen and gets the game's own 640×360 and weight
        // 1 back. At z -20.5, 24.5 m away, cinema mode again takes the window's size and weight 0.
        body.position = new Vector3(0, 0, -21.5f);
        EngineDriver.Frame();
        Assert.Equal((640f, 360f, 1f), Render());
        body.position = new Vector3(0, 0, -20.5f);
        EngineDriver.Frame();
        Assert.Equal((1280f, 720f, 0f), Render());

        // Losing focus during a show drops cinema mode and caps the frame rate at 30 with vsync
        // off. Getting focus back gives -1 and vsync 1 and turns cinema mode on again.
        EngineDriver.Focus(false);
        EngineDriver.Frame();
        Assert.Equal((640f, 360f, 1f), Render());
        Assert.Equal((30, 0), (Application.targetFrameRate, QualitySettings.vSyncCount));
        EngineDriver.Focus(true);
        EngineDriver.Frame();
        Assert.Equal((-1, 1), (Application.targetFrameRate, QualitySettings.vSyncCount));
        Assert.Equal((1280f, 720f, 0f), Render());

        // The show ending while unfocused takes the cap off.
        EngineDriver.Focus(false);
        Cinema.Click("Stop");
        Assert.Equal((-1, 1), (Application.targetFrameRate, QualitySettings.vSyncCount));
        EngineDriver.Focus(true);
        EngineDriver.Frame();
        // With the show stopped, focus coming back leaves the game's own render values in place.
        Assert.Equal((640f, 360f, 1f), Render());
    }

    [Fact]
    public void DroneWaitsForThePanelAndChatAndGivesBackTheGamesLatestMask()
    {
        Cinema.Reset();
        StartViewer();
        // The drone will not open while chat is active or while the F3 panel is open.
        GameDriver.ChatActive = true;
        Cinema.Press(KeyCode.F2);
        Assert.Null(Drone);
        GameDriver.ChatActive = false;
        Cinema.Press(KeyCode.F3);
        Cinema.Press(KeyCode.F2);
        Assert.Null(Drone);
        Cinema.Press(KeyCode.F3);
        Cinema.Press(KeyCode.F2);
        Assert.NotNull(Drone);
        // With the menu open the keys are the menu's: no flight, no leaving.
        Cinema.Press(KeyCode.F3);
        Assert.Equal(Vector3.zero, Fly(0.5f, KeyCode.W));
        Cinema.Press(KeyCode.F2);
        Assert.NotNull(Drone);
        Cinema.Press(KeyCode.F3);

        // A player followed who leaves hands the camera back to free flight.
        Cinema.Press(KeyCode.F);
        Cinema.Press(KeyCode.N);
        Assert.Contains("FOLLOW</b>   Host", Cinema.Screen);
        // Destroying the Host avatar being followed hands the drone back to free flight within two
        // frames.
        Object.Destroy(Object.FindObjectsOfType<PlayerAvatar>().Single(a => a.name == "PlayerAvatar 1").gameObject);
        EngineDriver.Frames(2);
        Assert.Contains("<b>DRONE</b>   speed", Cinema.Screen);

        // A mask the game sets while the drone is open is zeroed on the next frame, but closing
        // the drone puts back this latest value and not the one saved at start.
        Main.cullingMask = 0x7;
        EngineDriver.Frame();
        Assert.Equal(0, Main.cullingMask);
        Cinema.Press(KeyCode.F2);
        Assert.Equal(0x7, Main.cullingMask);

        // A level change takes the game camera away, and the drone lands with it.
        Cinema.Press(KeyCode.F2);
        EngineDriver.LoadScene("Shop");
        EngineDriver.Frames(2);
        Assert.False(CinemaDrone.Active);
        Assert.Null(Drone);
    }

    [Fact]
    public void CinemaModeKeepsUpWithTheGameAndBothSettingsTurnOff()
    {
        Cinema.Reset();
        StartViewer();
        Showing();
        Assert.Equal((1920f, 1080f, 0f), Render());
        // The game resizes its buffer and swaps its volume while the show runs: it gets back what it set last.
        RenderField("textureWidthOriginal").SetValue(RenderTextureMain.instance, 800f);
        RenderField("textureHeightOriginal").SetValue(RenderTextureMain.instance, 450f);
        var first = PostProcessing.Instance.volume;
        var next = PostProcessing.Instance.volume = PostProcessing.Instance.gameObject.AddComponent<UnityEngine.Rendering.PostProcessing.PostProcessVolume>();
        next.weight = 0.7f;
        EngineDriver.Frame();
        Assert.Equal((1920f, 1080f, 0f), Render());
        Assert.Equal(1f, first.weight);
        Showing(CinemaCommands.Stop(Cinema.Net.Current, PhotonNetwork.Time));
        Assert.Equal((800f, 450f, 0.7f), Render());

        Cinema.Reset();
        // CinemaMode off keeps the game's render values, and BackgroundFps 0 keeps the frame rate
        // uncapped when focus is lost.
        StartViewer("[Video]\nCinemaMode = false\nBackgroundFps = 0\n");
        Showing();
        EngineDriver.Focus(false);
        EngineDriver.Frame();
        Assert.Equal((640f, 360f, 1f), Render());
        Assert.Equal(-1, Application.targetFrameRate);
    }

    [Fact]
    public void FloatNeedsFreeHandsAndTheZoneClearOfTheScreen()
    {
        Cinema.Reset();
        StartViewer();
        Showing();
        var body = PlayerController.instance.rb;
        // Space does nothing while chat is active.
        GameDriver.ChatActive = true;
        Hold(0.5f, KeyCode.Space);
        Assert.Equal(0f, body.position.y);
        GameDriver.ChatActive = false;
        // z 3.6 is just past the zone's front edge at 3.5, so the body stays on the floor and no
        // float is logged.
        body.position = new Vector3(0, 0, 3.6f);
        Hold(0.5f, KeyCode.Space);
        Assert.Equal(0f, body.position.y);
        Assert.DoesNotContain("floating", Cinema.Log);
    }
}
