using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using REPOCinema.Core;
using Steamworks;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace REPOCinema.Tests;

/// <summary>
/// Starts the plugin the way the loader and the game do (examples/Host does the same), and reads
/// back what it did: the outbox, the state, the screen, the log and the .cfg file.
/// </summary>
static class Cinema
{
    public static readonly ulong OwnerId = ulong.Parse(CinemaOwner.OwnerSteamId);
    public const string Film = "https://203.0.113.7/film.mp4";
    public static string ConfigDir;
    static bool _warm;

    /// <summary>Everything back to a fresh process: engine, room, Steam user, level, and the plugin's static state.</summary>
    public static void Reset()
    {
        EngineDriver.Reset();
        PhotonDriver.Reset();
        SteamDriver.Reset();
        GameDriver.Reset();
        // No request leaves the process: a test that needs a web server plays it with Serve.
        UnityWebRequest.Handler = new Server(_ => throw new HttpRequestException("no server in tests"));
        ManualLogSource.Echo = false;
        ManualLogSource.Lines.Clear();
        var asm = typeof(REPOCinemaPlugin).Assembly;
        Set(asm.GetType("REPOCinema.CinemaIdentity"), "_local", null);
        Set(typeof(CinemaController), "PanelOpen", false);
        Set(typeof(CinemaLobbyRoom), "Inside", false);
        Set(typeof(CinemaLobbyRoom), "InCinema", false);
        Set(typeof(CinemaLobbyRoom), "_feedHooked", false);
        CinemaLobbyRoom.PreviewRequested = CinemaLobbyRoom.PlaceTruckDoorRequested = false;
        foreach (var name in new[] { "Visits", "Received" })
            ((System.Collections.IDictionary)typeof(CinemaLobbyRoom).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        Set(typeof(CinemaDrone), "Active", false);
        CinemaDrone.FeedAt = -10f;
        Set(typeof(CinemaDrone), "_selfShown", false);
        Set(typeof(CinemaFun), "QuizActive", false);
        Set(asm.GetType("REPOCinema.CinemaModeRender"), "_owner", null);
        Set(asm.GetType("REPOCinema.CinemaModeRender"), "_volume", null);
        Set(asm.GetType("REPOCinema.CinemaBackgroundLimit"), "_active", false);
        Set(typeof(CinemaWelcome), "_hostTitle", "");
        CinemaWorldObject.CinemaGain.Gain = 1f;
        // The link check runs on a worker thread while the test's thread runs frames: enough pool
        // threads, and a first run made here, keep the frames it takes independent of a cold start.
        if (!_warm) _warm = ThreadPool.SetMinThreads(16, 16) && Task.Run(() => new CinemaUrlValidator(null).Validate(Film).Ok).Result;
        ConfigDir = Path.Combine(Path.GetTempPath(), "repocinema-tests", Guid.NewGuid().ToString("N"));
        Paths.ConfigPath = ConfigDir;
    }

    static void Set(Type t, string name, object value)
    {
        const BindingFlags any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        var p = t.GetProperty(name, any);
        if (p != null) p.SetValue(null, value);
        else t.GetField(name, any).SetValue(null, value);
    }

    /// <summary>
    /// Starts the plugin in a room and a level. The test sets the Steam user itself before this
    /// (the owner's ID for host jobs).
    /// </summary>
    public static void Start(int local = 1, int master = 1, string run = "Level", params (int actor, string nick)[] others)
    {
        PhotonDriver.CreateRoom("Lobby-7", local, SteamClient.Name, master, others);
        new GameObject("BepInEx_Manager").AddComponent<REPOCinemaPlugin>();
        GameDriver.SetUpLevel(run);
        foreach (var (actor, _) in others) GameDriver.AddPlayer(actor, "7656119800000010" + actor, new Vector3(actor, 0, 2));
        EngineDriver.Frames(3);
    }

    /// <summary>Starts as the owner hosting: the test's own call sets the Steam user to the owner.</summary>
    public static void StartAsOwner(params (int actor, string nick)[] others)
    {
        SteamDriver.SetUser(OwnerId, "Owner");
        Start(1, 1, "Level", others);
    }

    public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>().FirstOrDefault();
    public static CinemaNetwork Net => Find<CinemaNetwork>();
    public static CinemaPlayback Playback => Find<CinemaPlayback>();
    public static string Screen => EngineDriver.ScreenText;
    public static string Log => string.Join("\n", ManualLogSource.Lines);
    static string CfgPath => Path.Combine(ConfigDir, REPOCinemaPlugin.Guid + ".cfg");
    public static string Cfg => File.ReadAllText(CfgPath);

    /// <summary>Writes the .cfg file before the start, as a user would have left it.</summary>
    public static void Settings(string cfg)
    {
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(CfgPath, cfg);
    }

    /// <summary>The states this client published to the others.</summary>
    public static List<CinemaState> Published => PhotonDriver.Outbox.Where(e => e.Code == CinemaNetwork.StateEvent)
        .Select(e => CinemaState.TryDeserialize(e.Content, out var s) ? s : null).ToList();
    public static IEnumerable<SentEvent> Sent(byte code) => PhotonDriver.Outbox.Where(e => e.Code == code);

    /// <summary>A state from the master, as the host's client would send it.</summary>
    public static void FromHost(CinemaState s, int master = 1)
    {
        s.HostActor = master;
        PhotonDriver.Deliver(CinemaNetwork.StateEvent, s.Serialize(), master);
        EngineDriver.Frames(2);
    }

    public static void Press(KeyCode k) { EngineDriver.Press(k); EngineDriver.Frame(); }

    /// <summary>Clicks a button or toggle on the next frame; the screen must show it.</summary>
    public static void Click(string text, int occurrence = 0)
    {
        EngineDriver.ClickGui(text, occurrence);
        EngineDriver.Frame();
        Assert.True(EngineDriver.ClickTaken, "nothing to click: " + text);
        EngineDriver.Frame();
    }

    /// <summary>The ON/OFF switch drawn just before the given label.</summary>
    public static void Switch(string label)
    {
        var texts = EngineDriver.ScreenTexts.ToList();
        int at = texts.IndexOf("<b>" + label + "</b>");
        Assert.True(at > 0, "no switch " + label);
        string button = texts[at - 1];
        Click(button, texts.Take(at - 1).Count(t => t == button));
    }

    public static void Type(string field, string text) { EngineDriver.Type(field, text); EngineDriver.Frame(); }

    /// <summary>The owner types a link into the panel and presses Load.</summary>
    public static void LoadLink(string url)
    {
        Panel("Playback");
        Type("REPOCinemaUrl", url);
        Click("Load");
    }

    /// <summary>A host's state with the TV placed 4 m ahead and the film loaded.</summary>
    public static CinemaState FilmState(float yaw = 180) =>
        CinemaCommands.Load(CinemaCommands.Move(new CinemaState(), 0, 0, 4, yaw), Film, CinemaNetwork.Now, 0);

    /// <summary>A viewer gets the host's film and waits until its TV shows it.</summary>
    public static void Watch(float yaw = 180)
    {
        Serve(_ => Video());
        FromHost(FilmState(yaw));
        Assert.True(EngineDriver.Until(() => Playback.ContentShowing, 60), Playback.Status);
    }

    /// <summary>Opens the host panel on a section.</summary>
    public static void Panel(string section)
    {
        if (!CinemaController.PanelOpen) Press(KeyCode.Insert);
        Click(section);
    }

    /// <summary>Plays the remote web server: answers every request with the given function.</summary>
    public static List<HttpRequestMessage> Serve(Func<HttpRequestMessage, HttpResponseMessage> answer)
    {
        var seen = new List<HttpRequestMessage>();
        UnityWebRequest.Handler = new Server(r => { lock (seen) seen.Add(r); return answer(r); });
        return seen;
    }

    public static HttpResponseMessage Video()
    {
        var r = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[1]) };
        r.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("video/mp4");
        return r;
    }

    sealed class Server(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken c) => Task.FromResult(answer(r));
    }
}
