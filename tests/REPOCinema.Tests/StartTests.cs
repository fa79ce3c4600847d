/*
 * Checks start-up from the loader. Settings are read from the config text, and out-of-range values
 * are corrected before they are written back. Every cinema component ends up on one hidden,
 * persistent REPOCinema object that the other components reference. It also checks the start-up
 * log lines and that the network turns inactive once the game's state is reset.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace REPOCinema.Tests;

public class StartTests
{
    [Fact]
    public void LoaderStartBindsSettingsAndWiresOneHiddenObject()
    {
        Cinema.Reset();
        // Volume 9 and Height 1000 come back as 5 and 540, and the TruckDoor angle of 90 is
        // written back as -90 with the list respaced.
        Cinema.Settings("[Audio]\nVolume = 9\n[Stream]\nHeight = 1000\n[WelcomeRoom]\nTruckDoor = -1.3,1.8,90\n");
        Cinema.Start();

        var cfg = Cinema.Cfg;
        Assert.Contains("PanelKey = Insert", cfg);
        Assert.Contains("CinemaShadows = false", cfg);
        Assert.Contains("Volume = 5", cfg);
        Assert.Contains("Height = 540", cfg);
        Assert.Contains("TruckDoor = -1.3, 1.8, -90", cfg);

        var root = Cinema.Net.gameObject;
        Assert.Equal("REPOCinema", root.name);
        Assert.Equal(HideFlags.HideAndDontSave, root.hideFlags);
        Assert.Same(root, Cinema.Playback.gameObject);
        Assert.Same(root.GetComponent<CinemaStream>(), Cinema.Playback.Stream);
        foreach (var c in new Component[] { Cinema.Find<CinemaFloat>(), Cinema.Find<CinemaDrone>(), Cinema.Find<CinemaShow>(),
                     Cinema.Find<CinemaInvite>(), Cinema.Find<CinemaController>(), Cinema.Find<CinemaFun>(),
                     Cinema.Find<CinemaWelcome>(), Cinema.Find<CinemaLobbyRoom>() })
            Assert.Same(root, c.gameObject);
        Assert.Same(Cinema.Net, Cinema.Find<CinemaShow>().Net);
        Assert.Same(Cinema.Find<CinemaShow>(), Cinema.Find<CinemaController>().Show);

        Assert.Contains("REPO Cinema 0.10.25 | Unity", Cinema.Log);
        Assert.Contains("PUN 2.55 | protocol v8", Cinema.Log);
        Assert.Contains("Cinema network active (game NetworkManager found).", Cinema.Log);
        Assert.True(Cinema.Net.Active);
        // After GameDriver.Reset, the network reports inactive within two frames.
        GameDriver.Reset();
        EngineDriver.Frames(2);
        Assert.False(Cinema.Net.Active);
        Assert.Contains("Cinema network inactive.", Cinema.Log);
    }
}
