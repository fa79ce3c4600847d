/*
 * Checks the host panel: the key that opens it and who may use it, how it hands over the cursor,
 * and carrying, resizing, dropping and removing the TV. Each test resets, starts as owner or
 * viewer, and drives keys, mouse, scroll and sliders through EngineDriver. It reads
 * CinemaController.PanelOpen, Cinema.Screen and Cinema.Published, whose last entry is the newest
 * published state.
 */
using System.Linq;
using REPOCinema.Core;
using Steamworks;
using UnityEngine;
using Xunit;

namespace REPOCinema.Tests;

public class PanelTests
{
    [Fact]
    public void PanelKeyOpensEverySectionAndFreesTheCursor()
    {
        Cinema.Reset();
        Cinema.StartAsOwner();
        // The cursor is locked and hidden first, so the test can see the panel free it and later
        // restore exactly this.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        Cinema.Press(KeyCode.Insert);
        EngineDriver.Frame();
        Assert.True(CinemaController.PanelOpen);
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        // Opening the panel also blocks game input until a time after now.
        Assert.True(GameDriver.InputBlockedUntil > Time.time);
        foreach (var (section, shows) in new[] { ("Stream", "Live window streaming is not part of this build"),
                     ("Screen", "<b>Screen and room</b>"), ("Show", "<b>Announcements</b>"),
                     ("Audience", "<b>Film vote</b>"), ("People", "<b>Host helpers</b>"), ("Playback", "<b>Video link</b>") })
        {
            Cinema.Click(section);
            Assert.Contains(shows, Cinema.Screen);
        }
        // Escape closes the panel and puts back the locked, hidden cursor.
        Cinema.Press(KeyCode.Escape);
        Assert.False(CinemaController.PanelOpen);
        Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));
        Cinema.Press(KeyCode.Insert);
        // The Close button closes it as well, and the panel title leaves the screen.
        Cinema.Click("Close");
        Assert.False(CinemaController.PanelOpen);
        Assert.DoesNotContain("REPO Cinema", Cinema.Screen);
    }

    [Fact]
    public void PanelKeyIsTheOwnersAndControlNeedsTheMaster()
    {
        Cinema.Reset();
        // A plain viewer (local 2, master 1) gets nothing from the panel key.
        Cinema.Start(2, 1, "Level", (1, "Host"));
        Cinema.Press(KeyCode.Insert);
        Assert.False(CinemaController.PanelOpen);

        Cinema.Reset();
        // The same start, but with the owner's Steam ID as the local user.
        SteamDriver.SetUser(Cinema.OwnerId, "Owner");
        Cinema.Start(2, 1, "Level", (1, "Host"));
        Cinema.Press(KeyCode.Insert);
        EngineDriver.Frame();
        // The owner who is not the master gets the viewer's menu, without the host sections.
        Assert.True(CinemaController.PanelOpen);
        Assert.Contains("<b>Sound and picture</b>", Cinema.Screen);
        Assert.DoesNotContain("Stream", EngineDriver.ScreenTexts);
        // Home, the host's TV key, publishes nothing for this player, who is not the master.
        Cinema.Press(KeyCode.Home);
        Assert.Empty(Cinema.Published);
    }

    [Fact]
    public void ScreenIsPlacedCarriedDroppedAndRemoved()
    {
        Cinema.Reset();
        Cinema.StartAsOwner();
        // With no TV yet, Home places one at (0, 0.1, 4), yaw 0 and size 100.
        Cinema.Press(KeyCode.Home);
        var placed = Cinema.Published.Last();
        Assert.Equal(new[] { 0f, 0.1f, 4f, 0f, 100f }, placed.TvPose.Select(v => (float)System.Math.Round(v, 3)));
        EngineDriver.Frame();
        var tv = Cinema.Find<CinemaWorldObject>().transform;

        // Pick it up, make it bigger, further and higher, and drop it with a click.
        Cinema.Press(KeyCode.Home);
        // Plain, Shift and Alt scrolling and holding PageUp each adjust the carried screen. Shift
        // moves it 0.5 m per notch: 4 notches take z from 4 to 6, and -6 later takes it from 6 to
        // 3.
        EngineDriver.Scroll(1);
        EngineDriver.Frame();
        EngineDriver.Hold(KeyCode.LeftShift, true);
        EngineDriver.Scroll(4);
        EngineDriver.Frame();
        EngineDriver.Hold(KeyCode.LeftShift, false);
        EngineDriver.Hold(KeyCode.LeftAlt, true);
        EngineDriver.Scroll(5);
        EngineDriver.Frame();
        EngineDriver.Hold(KeyCode.LeftAlt, false);
        EngineDriver.Hold(KeyCode.PageUp, true);
        EngineDriver.Seconds(0.5f);
        EngineDriver.Hold(KeyCode.PageUp, false);
        Assert.Contains("<b>Moving the screen</b>  (110\"", Cinema.Screen);
        Assert.Equal(6, tv.position.z, tolerance: 0.01);
        // Carrying publishes nothing; the revision stays the same until the drop.
        Assert.Equal(placed.Revision, Cinema.Published.Last().Revision);
        // A left click drops the screen and publishes the carried pose: raised to 1.1, z 6, size
        // 110.
        EngineDriver.Click(0);
        EngineDriver.Frame();
        var dropped = Cinema.Published.Last().TvPose;
        Assert.Equal(new[] { 0f, 1.1f, 6f, 0f, 110f }, dropped.Select(v => (float)System.Math.Round(v, 1)));

        // Escape or a right click puts a carried screen back where it was.
        foreach (var cancel in new System.Action[] { () => EngineDriver.Press(KeyCode.Escape), () => EngineDriver.Click(1) })
        {
            // Each pass picks the TV up again and pulls it to z 3 before cancelling, once with
            // Escape and once with a right click.
            Cinema.Press(KeyCode.Home);
            EngineDriver.Hold(KeyCode.LeftShift, true);
            EngineDriver.Scroll(-6);
            EngineDriver.Frame();
            EngineDriver.Hold(KeyCode.LeftShift, false);
            Assert.Equal(3, tv.position.z, tolerance: 0.01);
            cancel();
            EngineDriver.Frame();
            Assert.Equal(6, tv.position.z, tolerance: 0.01);
        }

        // The sliders publish once they rest for 0.3 s.
        Cinema.Panel("Screen");
        // Slider 0 sets the size and slider 1 the zone. Nothing is published 0.2 s after the
        // change; by 0.4 s both values are published.
        int count = Cinema.Published.Count;
        EngineDriver.Slide(0, 180);
        EngineDriver.Slide(1, 20);
        EngineDriver.Frame();
        EngineDriver.Seconds(0.2f);
        Assert.Equal(count, Cinema.Published.Count);
        EngineDriver.Seconds(0.2f);
        Assert.Equal((180f, 20f), (Cinema.Net.Current.TvPose[4], Cinema.Net.Current.ZoneSize));

        // Removing publishes a pose with position (0, 0, 0), and the TV object is gone after one
        // frame.
        Cinema.Click("Remove screen");
        Assert.Equal(new[] { 0f, 0f, 0f }, Cinema.Published.Last().TvPose[..3]);
        EngineDriver.Frame();
        Assert.Null(Cinema.Find<CinemaWorldObject>());
    }
}
