/*
 * Checks the rooms around the show: the ticket and hint for joining players, the welcome room
 * entered on joining, and the owner's picture and music sent to viewers in acknowledged chunks. It
 * also covers the truck door that leads through a ticket scan to a cinema room 400 m up, and the
 * VIP list the master shares. Fresh resets and writes the settings text, and Viewer and Owner
 * build the two kinds of session on top of it. Stand moves the player and turns the camera, then
 * runs a frame so doorways and prompts react. Throughout, messages from any actor but the master
 * must be ignored.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Photon.Pun;
using Photon.Realtime;
using REPOCinema.Core;
using Steamworks;
using UnityEngine;
using Xunit;

namespace REPOCinema.Tests;

// The welcome ticket, the welcome room, the owner's files, the truck door, the cinema room and the VIP list.
public class RoomsTests
{
    /// <summary>
    /// Matched as these texts appear on screen.
    /// </summary>
    const string Ticket = "A D M I T   O N E", Hint = "Press F3 for your cinema menu";
    /// <summary>
    /// Origin of the cinema room; positions inside it are given as offsets from here.
    /// </summary>
    static readonly Vector3 Cinema400 = new(0, 400, 0);

    static void Fresh(string cfg = "")
    {
        Cinema.Reset();
        // The owner's folder is created before settings are written, so tests can put files in it.
        Directory.CreateDirectory(CinemaLobbyRoom.Folder);
        Cinema.Settings(cfg);
    }

    /// <summary>A viewer (actor 2, "Ann") in the owner's room; the owner's state arrives.</summary>
    static void Viewer(string cfg, params (int, string)[] more)
    {
        Fresh(cfg);
        SteamDriver.SetUser(76561198000000042, "Ann");
        Cinema.Start(2, 1, "Level", new[] { (1, "Host") }.Concat(more).ToArray());
        // Only once a host state has arrived do the viewer's welcome features start.
        Cinema.FromHost(new CinemaState { Revision = 1 });
    }

    static void Owner(string cfg, params (int, string)[] others)
    {
        Fresh(cfg);
        Cinema.StartAsOwner(others);
    }

    /// <summary>
    /// Strips rich-text tags so board texts compare as plain text.
    /// </summary>
    static string Plain(string s) => Regex.Replace(s, "<[^>]*>", "");
    static string Texts() => string.Join("\n", Object.FindObjectsOfType<TextMesh>().Select(t => Plain(t.text)));
    static Transform Named(string name) => Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == name);
    /// <summary>
    /// The player's rigidbody position, used to check the moves into and out of the rooms.
    /// </summary>
    static Vector3 Me => PlayerController.instance.rb.position;

    static void Stand(Vector3 at, float yaw = 0)
    {
        PlayerController.instance.transform.SetPositionAndRotation(at, Quaternion.Euler(0, yaw, 0));
        CameraAim.Instance.SetPlayerAim(Quaternion.Euler(0, yaw, 0), true);     // the game's aim turns the camera
        EngineDriver.Frame();
    }

    static void PutDoor(Vector3 at, float yaw)
    {
        Stand(at, yaw);
        Cinema.Panel("People");
        Cinema.Click("Put the truck door here");
    }

    static void Jpg(string name, int w, int h)
    {
        // Fills a w by h image with one colour and saves it as JPEG under the given name in the
        // owner's folder.
        var t = new Texture2D(w, h);
        for (int x = 0; x < w; x++) for (int y = 0; y < h; y++) t.SetPixel(x, y, new Color(0.9f, 0.5f, 0.1f));
        File.WriteAllBytes(Path.Combine(CinemaLobbyRoom.Folder, name), t.EncodeToJPG(90));
    }

    /// <summary>
    /// Writes a zero-filled file of the given size; the tests look at its name, its size and how it
    /// is sent.
    /// </summary>
    static void Music(string name, int bytes) => File.WriteAllBytes(Path.Combine(CinemaLobbyRoom.Folder, name), new byte[bytes]);
    /// <summary>
    /// Each chunk payload is [name, index, count, bytes].
    /// </summary>
    static object[][] Chunks() => Cinema.Sent(CinemaLobbyRoom.AssetEvent).Select(e => (object[])e.Content).ToArray();
    /// <summary>
    /// Runs frames after delivery, two by default, so the handler and any reply run.
    /// </summary>
    static void Deliver(byte code, object data, int sender, int frames = 2) { PhotonDriver.Deliver(code, data, sender); EngineDriver.Frames(frames); }

    [Fact]
    public void JoiningAnOwnersLobbyShowsTheTicketWithTheMastersVipTitleThenTheHint()
    {
        // The welcome room is off, so only the ticket path is tested.
        Fresh("[WelcomeRoom]\nEnabled = false\n");
        SteamDriver.SetUser(76561198000000042, "Ann");
        Cinema.Start(2, 1, "Level", (1, "Host"), (3, "Cy"));
        // A VIP list from the master arrives before any host state and is never shown.
        Deliver(CinemaLobbyRoom.VipEvent, new object[] { "Ann|Early", "" }, 1);
        EngineDriver.Seconds(1);
        Assert.DoesNotContain(Ticket, Cinema.Screen);       // no owner's state yet

        Cinema.FromHost(new CinemaState { Revision = 1, RoomName = "Nova" });
        Deliver(CinemaLobbyRoom.VipEvent, new object[] { "Ann|Impostor", "" }, 3);   // not the master
        Assert.Contains(Ticket, Cinema.Screen);
        Assert.DoesNotContain("Impostor", Cinema.Screen);
        Assert.DoesNotContain("Early", Cinema.Screen);
        // The list holds one name|title per line, and only the local player's entry appears on the
        // ticket.
        Deliver(CinemaLobbyRoom.VipEvent, new object[] { "Bob|Guest\nAnn|Co-Host", "" }, 1);
        Assert.Contains("<b>Co-Host</b>", Cinema.Screen);
        Assert.Contains("Welcome to <b><color=#B57BFF>Nova</color></b> Room", Cinema.Screen);

        // After 8 s the ticket gives way to the hint.
        EngineDriver.Seconds(8);
        Assert.DoesNotContain(Ticket, Cinema.Screen);
        Assert.Contains(Hint, Cinema.Screen);
    }

    [Fact]
    public void PluginPlayerJoiningStartsInTheWelcomeRoomOncePerRoom()
    {
        // The front text's {name} and {room} are filled from the local user and the RoomName
        // setting.
        Viewer("[Welcome]\nRoomName = Nova\n[WelcomeRoom]\nFrontText = Hi {name} at {room}\n");
        EngineDriver.Seconds(1);
        Assert.True(CinemaLobbyRoom.Inside);
        Assert.True(Me.y > 240);
        // The viewer asks only the master, actor 1, for the owner's files.
        Assert.Equal(new[] { 1 }, Cinema.Sent(CinemaLobbyRoom.AssetRequestEvent).Single().TargetActors);
        Assert.Contains(Hint, Cinema.Screen);
        Assert.DoesNotContain(Ticket, Cinema.Screen);
        var texts = Texts();
        foreach (var line in new[] { "Hi Ann at Nova", "Cinema for MOVIES and Series", "TO TRUCK", "CINEMA ROOM", "MUSIC: ON", "Welcome, Ann" })
            Assert.Contains(line, texts);
        var walls = Object.FindObjectsOfType<Renderer>().Where(r => r.name == "Quad").ToList();
        // The room has five wall quads.
        Assert.Equal(5, walls.Count);
        Assert.All(walls, r => Assert.Equal(64, r.sharedMaterial.mainTexture.width));   // colour placeholders

        // M toggles the music and writes MusicMuted to the settings file.
        Cinema.Press(KeyCode.M);
        EngineDriver.Frame();
        Assert.Contains("MusicMuted = true", Cinema.Cfg);
        Assert.Contains("MUSIC: OFF", Texts());

        // Standing in the truck doorway for 4 s puts the player back at the origin.
        Stand(Named("Door_TO TRUCK").position);
        EngineDriver.Seconds(4);
        Assert.False(CinemaLobbyRoom.Inside);
        Assert.Equal(Vector3.zero, Me);
        GameDriver.Reset();                                       // the next level, in the same room
        EngineDriver.Frame();
        GameDriver.SetUpLevel("Shop");
        EngineDriver.Frame();
        // A later state in the same room does not send the player in again.
        Cinema.FromHost(new CinemaState { Revision = 2 });
        EngineDriver.Seconds(2);
        Assert.False(CinemaLobbyRoom.Inside);                   // once per room
    }

    [Fact]
    public void HostSeesTheRoomOnlyThroughPreviewAndEveryVisitEndsAfter300s()
    {
        Fresh();
        Music("music.ogg", 5000);
        Jpg("front.jpg", 40, 20);
        Cinema.StartAsOwner();
        EngineDriver.Seconds(1);
        Assert.False(CinemaLobbyRoom.Inside);
        Cinema.Panel("People");
        // The owner is not sent in at start; only Preview brings them in.
        Cinema.Click("Preview");
        EngineDriver.Seconds(3);
        Assert.True(CinemaLobbyRoom.Inside);
        Assert.Contains("Inside...", Cinema.Screen);
        var music = Object.FindObjectsOfType<AudioSource>().Single(a => a.clip != null);
        Assert.True(music.isPlaying);
        Assert.EndsWith("/WelcomeRoom/music.ogg", music.clip.name);
        // The preview plays the owner's music at volume 0.6, and the 40 px front picture is on a
        // wall.
        Assert.Equal(0.6f, music.volume, 3);
        Assert.Contains(40, Object.FindObjectsOfType<Renderer>().Where(r => r.name == "Quad").Select(r => r.sharedMaterial.mainTexture.width));

        // After the panel closes, M pressed while chat is active leaves MusicMuted unchanged.
        Cinema.Press(KeyCode.Insert);
        GameDriver.ChatActive = true;
        Cinema.Press(KeyCode.M);                                   // typing in the chat
        Assert.Contains("MusicMuted = false", Cinema.Cfg);

        // The visit began during the 3 s wait, so 296 s later it is still running, and 5 s more
        // pass the 300 s limit.
        EngineDriver.Seconds(296);
        Assert.True(CinemaLobbyRoom.Inside);
        EngineDriver.Seconds(5);
        Assert.False(CinemaLobbyRoom.Inside);
        Assert.Equal(Vector3.zero, Me);
        Assert.Contains("Welcome room: leaving to the truck.", Cinema.Log);

        Cinema.Panel("People");
        Cinema.Click(" Welcome room for modded players joining the lobby");   // off: Preview still stays
        Cinema.Click("Preview");
        Cinema.Press(KeyCode.Insert);
        EngineDriver.Seconds(2);
        // Walking through the cinema door goes straight to the cinema room, removes the welcome
        // room and stops its music.
        Stand(Named("Door_CINEMA ROOM").position);
        EngineDriver.Seconds(4);
        Assert.True(CinemaLobbyRoom.InCinema);
        Assert.False(CinemaLobbyRoom.Inside);
        Assert.Null(Named("REPOCinema_WelcomeRoom"));
        Assert.DoesNotContain(Object.FindObjectsOfType<AudioSource>(), a => a.isPlaying);
    }

    [Fact]
    public void OwnersFilesGoToTheViewerInAckedChunksAndAreUsed()
    {
        Fresh();
        // The 1600×200 picture is sent scaled to 1280×160 as JPEG. The 300000 music bytes make ten
        // chunks: nine of 32768 and one of 5088.
        Jpg("front.jpg", 1600, 200);
        Music("music.ogg", 300000);
        Cinema.StartAsOwner((2, "Bob"));
        Assert.True(File.Exists(Path.Combine(CinemaLobbyRoom.Folder, "README.txt")));
        Deliver(CinemaLobbyRoom.AssetRequestEvent, null, 2, 5);
        Assert.Equal(6, Chunks().Length);                         // the window is full
        // Each of five acks frees one more chunk, reaching all 11: one for the picture and ten for
        // the music.
        for (int i = 0; i < 5; i++) Deliver(CinemaLobbyRoom.AssetAckEvent, null, 2);
        var chunks = Chunks();
        Assert.Equal(11, chunks.Length);
        Assert.Equal(new[] { "front", "music.ogg" }, chunks.Select(c => (string)c[0]).Distinct());
        // Every chunk goes to the requester only.
        Assert.All(Cinema.Sent(CinemaLobbyRoom.AssetEvent), e => Assert.Equal(new[] { 2 }, e.TargetActors));
        Assert.All(chunks.Skip(1).Take(9), c => Assert.Equal(32768, ((byte[])c[3]).Length));
        var front = new Texture2D(2, 2);
        Assert.True(ImageConversion.LoadImage(front, (byte[])chunks[0][3]));
        Assert.Equal((1280, 160), (front.width, front.height));
        Assert.Equal(0xFF, ((byte[])chunks[0][3])[0]);            // JPEG

        Viewer("");
        Music("music.wav", 1000);                                 // the viewer's own music plays until the host's comes
        EngineDriver.Seconds(1);
        Assert.EndsWith("music.wav", Object.FindObjectsOfType<AudioSource>().Single(a => a.isPlaying).clip.name);
        // Each host chunk delivered as from actor 1 gets one ack back to actor 1. The music is
        // saved to the temp folder and replaces the viewer's own.
        foreach (var c in chunks) PhotonDriver.Deliver(CinemaLobbyRoom.AssetEvent, c, 1);
        EngineDriver.Frames(3);
        Assert.Equal(11, Cinema.Sent(CinemaLobbyRoom.AssetAckEvent).Count(e => e.TargetActors.SequenceEqual(new[] { 1 })));
        var wall = Object.FindObjectsOfType<Renderer>().Where(r => r.name == "Quad").Select(r => r.sharedMaterial.mainTexture.width);
        Assert.Contains(1280, wall);
        Assert.Equal(new byte[300000], File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "repocinema_welcome.ogg")));
        var music = Object.FindObjectsOfType<AudioSource>().Single(a => a.clip != null);
        Assert.True(music.isPlaying);
        Assert.EndsWith("repocinema_welcome.ogg", music.clip.name);
    }

    [Fact]
    public void SendingStopsAfter15sWithoutAnAckAndMusicOver8MbStaysHome()
    {
        Fresh();
        Music("music.ogg", 300000);
        Cinema.StartAsOwner((2, "Bob"));
        Deliver(CinemaLobbyRoom.AssetRequestEvent, null, 2);
        // A second request while a transfer is running adds no chunks.
        Deliver(CinemaLobbyRoom.AssetRequestEvent, null, 2);          // already sending
        Assert.Equal(6, Chunks().Length);
        // After 15 s with no ack the transfer stops, and a new request starts over with a fresh
        // window of six.
        EngineDriver.Seconds(16);
        Assert.Contains("transfer to actor 2 stopped", Cinema.Log);
        Deliver(CinemaLobbyRoom.AssetRequestEvent, null, 2);          // asks again: starts over
        Assert.Equal(12, Chunks().Length);

        // With music.ogg over 8 MB no music is sent, music.wav included; only the picture goes,
        // named without its extension.
        Fresh();
        Jpg("left.png", 40, 20);
        Music("music.ogg", 9 * 1024 * 1024);
        Music("music.wav", 1000);
        Cinema.StartAsOwner((2, "Bob"));
        Deliver(CinemaLobbyRoom.AssetRequestEvent, null, 2);
        Assert.Equal(new[] { "left" }, Chunks().Select(c => (string)c[0]));
        Assert.Contains("over 8 MB", Cinema.Log);
    }

    [Fact]
    public void ViewerTakesAndAcksOnlyTheMastersWellFormedChunks()
    {
        Viewer("[WelcomeRoom]\nEnabled = false\n", (3, "Cy"));
        var png = new Texture2D(8, 4).EncodeToJPG(80);
        // Chunks from a non-master, with a name not accepted, an index not below the count, a
        // count of 401, or 32769 bytes each get no ack.
        Deliver(CinemaLobbyRoom.AssetEvent, new object[] { "front", 0, 1, png }, 3);           // not the master
        Deliver(CinemaLobbyRoom.AssetEvent, new object[] { "evil.exe", 0, 1, png }, 1);
        Deliver(CinemaLobbyRoom.AssetEvent, new object[] { "front", 1, 1, png }, 1);
        Deliver(CinemaLobbyRoom.AssetEvent, new object[] { "front", 0, 401, png }, 1);
        Deliver(CinemaLobbyRoom.AssetEvent, new object[] { "front", 0, 1, new byte[32769] }, 1);
        Assert.Empty(Cinema.Sent(CinemaLobbyRoom.AssetAckEvent));
        // Chunk 1 of a two-chunk file comes first and is resent, then chunk 0. Every good chunk is
        // acked, and the file keeps the latest data per index: 1 then 3.
        Deliver(CinemaLobbyRoom.AssetEvent, new object[] { "music.wav", 1, 2, new byte[] { 2 } }, 1);
        Deliver(CinemaLobbyRoom.AssetEvent, new object[] { "music.wav", 1, 2, new byte[] { 3 } }, 1);   // resent
        Deliver(CinemaLobbyRoom.AssetEvent, new object[] { "music.wav", 0, 2, new byte[] { 1 } }, 1);
        Assert.Equal(3, Cinema.Sent(CinemaLobbyRoom.AssetAckEvent).Count());
        Assert.Equal(new byte[] { 1, 3 }, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "repocinema_welcome.wav")));
    }

    [Fact]
    public void TruckDoorLeadsThroughTheTicketScanToTheCinemaRoomAndBack()
    {
        Owner("", (2, "Bob"));
        // Standing at (2, 0, -6) facing 90 saves the spot 2, 0, 2, 270 and sends it as the VIP
        // event's second item; the door faces back at the owner.
        PutDoor(new Vector3(2, 0, -6), 90);
        Cinema.Press(KeyCode.Insert);
        Assert.Contains("TruckDoorSpot = 2.00, 0.00, 2.00, 270", Cinema.Cfg);
        Assert.Equal("2.00, 0.00, 2.00, 270", ((object[])Cinema.Sent(CinemaLobbyRoom.VipEvent).Last().Content)[1]);
        var door = Named("REPOCinema_TruckDoor");
        Assert.Equal(270f, door.eulerAngles.y, 2);

        // The door stands where the owner stood, so the owner is in its doorway: the ticket scan starts.
        Assert.Contains(Ticket, Cinema.Screen);
        // ACCESS GRANTED shows at 1.5 s and the player is in the cinema by 3.5 s, about 400 m up,
        // while the truck door is hidden.
        EngineDriver.Seconds(1.5f);
        Assert.Contains("ACCESS GRANTED", Cinema.Screen);
        EngineDriver.Seconds(2);
        Assert.True(CinemaLobbyRoom.InCinema);
        Assert.InRange(Me.y, 396, 401);
        Assert.False(door.gameObject.activeInHierarchy);
        // A camera named LiveCam renders into the REPOCinema_LiveCam texture.
        var feed = Object.FindObjectsOfType<Camera>().Single(c => c.name == "LiveCam");
        Assert.Equal("REPOCinema_LiveCam", feed.targetTexture.name);
        Assert.Contains("NEW GUEST  Owner", Texts());
        Stand(Cinema400 + new Vector3(12, 0.2f, 0));               // beside the screen cube: the boards
        Assert.Contains("IN THE CINEMA  1\nOwner", Texts());
        // One visit so far, shown as x1.
        Assert.Contains("TOP VIEWERS\n1. Owner  x1", Texts());

        EngineDriver.Seconds(2);
        Stand(Cinema400 + new Vector3(0, 0.2f, -19.5f));           // through the door TO TRUCK
        EngineDriver.Seconds(2);
        Assert.False(CinemaLobbyRoom.InCinema);
        Assert.Equal(Vector3.zero, Me);
        Assert.True(door.gameObject.activeInHierarchy);

        Stand(door.position + new Vector3(2, 0, 0), 270);         // look at the door and press E
        Assert.Contains("[E]</b>  Scan your ticket", Cinema.Screen);
        // E at the prompt scans again; the visit count becomes x2.
        Cinema.Press(KeyCode.E);
        EngineDriver.Seconds(4);
        Assert.True(CinemaLobbyRoom.InCinema);
        Stand(Cinema400 + new Vector3(12, 0.2f, 0));
        Assert.Contains("TOP VIEWERS\n1. Owner  x2", Texts());
        PhotonDriver.SwitchMaster(2);                               // Bob hosts: back at the truck
        EngineDriver.Frames(2);
        Assert.False(CinemaLobbyRoom.InCinema);
        Assert.Equal(Vector3.zero, Me);
    }

    [Fact]
    public void PuttingTheDoorElsewhereMovesTheHostsDoorToo()
    {
        Owner("", (2, "Bob"));
        PutDoor(new Vector3(2, 0, -6), 90);
        // A second placement replaces the saved spot and moves the single door: (-3, 0, -5) facing
        // 180 saves -3, 0, 3, 0.
        PutDoor(new Vector3(-3, 0, -5), 180);
        Assert.Contains("TruckDoorSpot = -3.00, 0.00, 3.00, 0", Cinema.Cfg);
        Assert.Equal(new Vector3(-3, 0, -5), Named("REPOCinema_TruckDoor").position);
    }

    [Fact]
    public void ViewersDoorRidesTheTruckAtTheMastersSpotAndALevelChangeClosesTheCinema()
    {
        Viewer("[WelcomeRoom]\nEnabled = false\n", (3, "Cy"));
        Deliver(CinemaLobbyRoom.VipEvent, new object[] { "", "1, 0, 3, 90" }, 3);               // not the master
        Assert.Null(Named("REPOCinema_TruckDoor"));
        Deliver(CinemaLobbyRoom.VipEvent, new object[] { "", "1, 0, 3, 90" }, 1);
        Assert.Equal(new Vector3(1, 0, -5), Named("REPOCinema_TruckDoor").position);
        Deliver(CinemaLobbyRoom.VipEvent, new object[] { "", "9, 0, 3, 90" + new string(' ', 60) }, 1);   // overlong
        Assert.Equal(new Vector3(1, 0, -5), Named("REPOCinema_TruckDoor").position);

        GameDriver.Reset();                                          // the next level: the truck turned
        EngineDriver.Frame();
        GameDriver.SetUpLevel();
        EngineDriver.Frame();
        // The door turns with the truck's screen text: offset (1, 0, 3) ends at (3, 0, -9) and yaw
        // 90 at 180 after a 90° turn.
        Object.FindObjectsOfType<TruckScreenText>().Single().transform.rotation = Quaternion.Euler(0, 90, 0);
        Cinema.FromHost(new CinemaState { Revision = 2 });
        var door = Named("REPOCinema_TruckDoor");
        Assert.True(Vector3.Distance(new Vector3(3, 0, -9), door.position) < 0.01f);
        Assert.Equal(180f, door.eulerAngles.y, 2);

        // Entering through the door; two seconds later the player is still in the room and above
        // 396.
        Stand(door.position);
        EngineDriver.Seconds(4);
        Assert.True(CinemaLobbyRoom.InCinema);
        EngineDriver.Seconds(2);
        Assert.True(CinemaLobbyRoom.InCinema);                         // a fall is put back
        Assert.True(Me.y > 396);
        // A level change closes the cinema room and removes its objects.
        GameDriver.Reset();
        EngineDriver.Frames(2);
        Assert.False(CinemaLobbyRoom.InCinema);
        Assert.Null(Named("REPOCinema_CinemaRoom"));
        Assert.Contains("Cinema room closed: level changed.", Cinema.Log);
    }

    [Fact]
    public void HostSendsTheVipsPresentEvery3sAndAVipArrivingGetsTheGreetingAndFanfare()
    {
        // Malformed parts of the list are skipped.
        Owner("[Welcome]\nSpecialGuests = 76561198000000102=Co-Host; 76561198000000109=Ghost; =Nobody; 76561198000000102; " + Cinema.OwnerId + "=Boss\n" +
              "[WelcomeRoom]\nTruckDoorSpot = 0, 0, 4, 0\n", (2, "Bob"));
        // The list goes only to others, about every 3 s. Entries without a name or ID, or for IDs
        // not present, are dropped, leaving the owner first and then actor 2.
        EngineDriver.Seconds(6);
        var lists = Cinema.Sent(CinemaLobbyRoom.VipEvent).ToList();
        Assert.InRange(lists.Count, 2, 3);
        Assert.All(lists, e => Assert.Equal(ReceiverGroup.Others, e.Receivers));
        Assert.Equal("Owner|Boss\nBob|Co-Host", ((object[])lists[0].Content)[0]);

        // Standing at (0, 0, -4) is the doorway of the spot 0, 0, 4, so the scan starts and shows
        // the owner's title.
        Stand(new Vector3(0, 0, -4));
        Assert.Contains("<b>Boss</b>", Cinema.Screen);              // the scanned ticket
        EngineDriver.Seconds(6);
        Assert.True(CinemaLobbyRoom.InCinema);
        var bob = Object.FindObjectsOfType<PlayerAvatar>().Single(a => a != PlayerAvatar.instance);
        // Actor 2's avatar entering the cinema room plays the VIP fanfare within about a second.
        bob.transform.position = Cinema400 + new Vector3(3, 0, -15);
        EngineDriver.Seconds(1.1f);
        Assert.Contains("VipFanfare", Object.FindObjectsOfType<AudioSource>().SelectMany(a => a.OneShots).Select(c => c.name));
        // Beside the screen, the boards list the VIP present and every guest with a title.
        Stand(Cinema400 + new Vector3(12, 0.2f, 0));
        var boards = Texts();
        Assert.Contains("VIP\nBob\nCo-Host", boards);
        Assert.Contains("● Owner  Boss\n● Bob  Co-Host", boards);
    }
}
