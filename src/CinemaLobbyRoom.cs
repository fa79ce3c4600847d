/*
 * Builds two rooms from Unity primitives at runtime, a small welcome room lifted above the
 * player's spawn spot and a larger cinema room at a fixed height, and moves the player between
 * them and the truck through doors that fade to black, teleport and fade back. Each frame Update
 * first calls UpdateDoors, which keeps the truck door and runs the cinema's feed camera and
 * boards; the welcome-room logic runs only outside the cinema. The _moving flag blocks overlapping
 * moves, OnGUI draws _fade, and _build picks where new parts are parented. Files, VIP names and
 * the door spot travel as Photon events accepted only from the master client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace REPOCinema
{
    // Owner can set a small room that every viewer visits once at the start of a room
    // (lobby, level or shop). Pictures are png/jpg files in
    // BepInEx/config/REPOCinema/WelcomeRoom, music is ogg/wav/mp3. The picture keys are
    // "front", "right", "left", "back1" and "back2"; viewers get them sent by the owner.
    //
    // "Inside" means the welcome room is built high above the player's spawn spot and the
    // player stands in it. Doors lead back to the truck or on to the cinema room, a larger
    // room far above the level with a live camera feed, visitor boards and VIP greetings.
    public class CinemaLobbyRoom : MonoBehaviour
    {
        /// <summary>
        /// Set true by EnterRoom and false only by Cleanup, so it stays true through the whole Exit
        /// fade until the player is back at the spawn spot.
        /// </summary>
        public static bool Inside { get; private set; }
        /// <summary>
        /// Start creates this folder; LoadPicture, PlayMusic and PrepareAssets read the owner's
        /// files from it.
        /// </summary>
        public static string Folder => Path.Combine(Paths.ConfigPath, "REPOCinema", "WelcomeRoom");
        /// <summary>
        /// Set from outside; Update consumes it once the player is ready, entering the welcome room
        /// whatever the owner settings and then clearing it. While that preview lasts, _previewing
        /// keeps the room open even with the welcome room switched off.
        /// </summary>
        public static bool PreviewRequested;

        /// <summary>
        /// Parent of every welcome-room part, kept across scene loads and hidden from the
        /// hierarchy, so destroying it in Cleanup removes the room, its doors and the music
        /// AudioSource together.
        /// </summary>
        private GameObject _root;
        /// <summary>
        /// The spawn pose saved on entry; Exit teleports back here, and GoTruck uses it when the
        /// avatar's spawn position reads as zero.
        /// </summary>
        private Vector3 _returnPos;
        private Quaternion _returnRot;
        /// <summary>
        /// Time.time at entry; once MaxStay seconds pass, Update starts Exit on its own.
        /// </summary>
        private float _enteredAt;
        /// <summary>
        /// True from the start of Exit until Cleanup; while set, music toggling, the fall check,
        /// new music playback and the on-screen hints are skipped.
        /// </summary>
        private bool _exiting;
        private bool _previewing;
        /// <summary>
        /// Written by FadeTo, Exit and Update; OnGUI draws the black overlay only above 0.001.
        /// </summary>
        private float _fade;                      // 1 = black
        private AudioSource _music;
        /// <summary>
        /// The loaded music, reused on later visits; cleared when music arrives from the host or
        /// the Photon room is left, so the next PlayMusic loads again.
        /// </summary>
        private AudioClip _clip;
        /// <summary>
        /// Guards PlayMusic so a second call during a load does not start another request; that
        /// call finds no clip yet and returns.
        /// </summary>
        private bool _clipLoading;
        private Transform _button;
        private Transform _arrow;
        private Transform _musicButton;
        private Renderer _musicRend;
        private TextMesh _musicLabel;
        /// <summary>
        /// Time.time of the last music toggle; Animate lifts the pushed-down button back after 0.15
        /// s.
        /// </summary>
        private float _musicPressedAt;
        private Light _buttonLight;
        private GUIStyle _hintStyle;
        private Texture2D _black;
        /// <summary>
        /// Set while a client waits black for the welcome room; cleared by Enter, or in Update when
        /// the room will not be built, which also drops the fade.
        /// </summary>
        private bool _holdBlack;
        /// <summary>
        /// Seconds the player has been continuously ready; any not-ready frame resets it to 0, and
        /// the welcome room waits until it reaches 0.3.
        /// </summary>
        private float _spawnedFor;
        /// <summary>
        /// The welcome room is built this many metres above the spawn spot; the fall check puts the
        /// player back once they drop 3 m below its floor.
        /// </summary>
        private const float Lift = 250f;
        private const float Half = 6f;            // square room, camera is this far from a wall
        private const float Height = 5f;
        /// <summary>
        /// Seconds a player may stay in the welcome room before Update sends them back to the
        /// truck.
        /// </summary>
        private const float MaxStay = 300f;

        /// <summary>
        /// One usable door built by MakeDoor and kept in _doors; when its room is destroyed T
        /// becomes null and UpdateDoors drops it.
        /// </summary>
        private sealed class Door
        {
            /// <summary>
            /// Door root; the walk-through test in UpdateDoors measures the player in this
            /// transform's local space.
            /// </summary>
            public Transform T;
            public Transform Center;            // in front of the doorway: where you look at
            public string Hint;
            /// <summary>
            /// Run when the door is used; cinema-room doors get the ticket gate here instead of the
            /// action passed to MakeDoor.
            /// </summary>
            public Action Go;
            /// <summary>
            /// The doorway panel's glow material, tinted green by TicketGate and set back to Base *
            /// 0.45 afterwards.
            /// </summary>
            public Material Way;
            public Light Glow;
            /// <summary>
            /// Only cinema-room doors get a scanner light; it stays null on the others.
            /// </summary>
            public Light Scanner;
            public Color Base;
        }

        /// <summary>
        /// Send state for one receiving actor, kept in _sendingTo while SendAssets runs for it.
        /// </summary>
        private sealed class Transfer
        {
            /// <summary>
            /// Chunks sent but not yet acknowledged; SendAssets pauses at Window, and each ack
            /// handled in OnExtra lowers it, never below zero.
            /// </summary>
            public int Inflight;
            /// <summary>
            /// Unscaled time of the last ack, or of the transfer start; a stall longer than 15 s
            /// ends the transfer.
            /// </summary>
            public float LastAck;
        }

        /// <summary>
        /// Every live door of both rooms and the truck; UpdateDoors tests them in order and uses at
        /// most one per frame.
        /// </summary>
        private readonly List<Door> _doors = new List<Door>();
        /// <summary>
        /// Viewers take it from the host's broadcast; the controlling client reloads it from its
        /// own config in TruckDoorPose.
        /// </summary>
        private string _truckSpot = "";     // "x,y,z,yaw" of the truck door relative to the truck
        private string _truckDoorSpot = ""; // _truckSpot when the current door was built

        // ---- cinema movement ----

        // The cinema room sits far above the level so its floor never meets loaded ground.
        private static readonly Vector3 CinemaPos = new Vector3(0, 400, 0);
        /// <summary>
        /// Half the cinema's width: walls stand 20 m from the centre, and the marquee runs round a
        /// 4 × 40 = 160 m perimeter.
        /// </summary>
        private const float CinemaHalf = 20f;
        private const float CinemaHeight = 10f;
        /// <summary>
        /// True from GoCinema until CloseCinema; while true, UpdateDoors runs the cinema each frame
        /// and Update skips the welcome room.
        /// </summary>
        public static bool InCinema { get; private set; }
        /// <summary>
        /// Cinema root, kept across scene loads and hidden; CloseCinema destroys it and
        /// DropCinemaDecor forgets the lists that pointed into it.
        /// </summary>
        private GameObject _cinema;
        private GameObject _truckDoor;            // cinema door at the truck
        /// <summary>
        /// Instance ID of the LevelGenerator when the truck door was built (0 when none); a
        /// different ID makes UpdateDoors rebuild the door for the new level.
        /// </summary>
        private int _truckDoorLevel;
        /// <summary>
        /// Set while Move or TicketGate runs; a second move returns at once, and door use, the
        /// cinema fall check, the MaxStay exit and the hints all wait until it clears.
        /// </summary>
        private bool _moving;
        /// <summary>
        /// Time.time before which no door can be used; each use sets it 2 s ahead.
        /// </summary>
        private float _doorReadyAt;
        private Transform _build;                 // new scene parts are built under this root

        // The truck the door is placed against; the owner's HUD button asks to place the door
        // where the owner stands.
        private Transform _truckAnchor;
        /// <summary>
        /// Set from the HUD; UpdateDoors handles and clears it only on the controlling client
        /// inside a lobby, level or shop, so a request made elsewhere waits until then.
        /// </summary>
        public static bool PlaceTruckDoorRequested;

        /// <summary>
        /// Private PlayerAvatar fields read through HarmonyLib field references by name; a spawn
        /// position of Vector3.zero is treated throughout as not yet known.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerAvatar, bool> SpawnedRef =
            AccessTools.FieldRefAccess<PlayerAvatar, bool>("spawned");
        private static readonly AccessTools.FieldRef<PlayerAvatar, Vector3> SpawnPosRef =
            AccessTools.FieldRefAccess<PlayerAvatar, Vector3>("spawnPosition");
        private static readonly AccessTools.FieldRef<PlayerAvatar, Quaternion> SpawnRotRef =
            AccessTools.FieldRefAccess<PlayerAvatar, Quaternion>("spawnRotation");
        /// <summary>
        /// Teleport moves this avatar body as well as the controller's, so both arrive together
        /// with zero velocity.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerAvatar, Rigidbody> AvatarRbRef =
            AccessTools.FieldRefAccess<PlayerAvatar, Rigidbody>("rb");
        /// <summary>
        /// Read only through Talking, which turns any failure into false.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerVoiceChat> VoiceRef =
            AccessTools.FieldRefAccess<PlayerAvatar, PlayerVoiceChat>("voiceChat");
        private static readonly AccessTools.FieldRef<PlayerVoiceChat, bool> TalkingRef =
            AccessTools.FieldRefAccess<PlayerVoiceChat, bool>("isTalking");

        // visits per player name, for the top viewers board
        private static readonly Dictionary<string, int> Visits = new Dictionary<string, int>();

        // ---- cinema decor + live feed ----
        public CinemaNetwork Net;

        /// <summary>
        /// Created disabled by ScreenCube; UpdateCinema enables it each frame and either copies the
        /// host drone pose or lets Direct move it.
        /// </summary>
        private Camera _feedCam;
        private RenderTexture _feedTex;
        /// <summary>
        /// White glow material carrying the live texture, put on the feed faces by UpdateCinema.
        /// </summary>
        private Material _feedMat;
        /// <summary>
        /// Dark material on the feed faces until the first UpdateCinema swaps in the live texture.
        /// </summary>
        private Material _feedOffMat;
        /// <summary>
        /// Unscaled time of the next board rescan, one second apart; set to 0 at build so the first
        /// UpdateCinema scans at once.
        /// </summary>
        private float _boardAt;
        /// <summary>
        /// Height of the screen cube's centre: its 4 m body spans 5.4 to 9.4 m above the floor, and
        /// the side banners hang at the same height.
        /// </summary>
        private const float CubeY = 7.4f;
        /// <summary>
        /// CubeW is the width of each cube face and ring; the feed pictures and boards are CubeW −
        /// 0.6 = 6.4 m wide and CubeH tall.
        /// </summary>
        private const float CubeW = 7f;
        private const float CubeH = 3.6f;
        /// <summary>
        /// False until the first rescan ends; people already present then are counted without
        /// greetings, except the local player.
        /// </summary>
        private bool _boardsReady;

        /// <summary>
        /// Fills the cinema root, the current _build, with its decor. The fixed seed 7 gives the
        /// same 90 stars on every build, scattered over ±19 m in x and z just under the ceiling's
        /// 10 m underside, each 4 to 9 cm across.
        /// </summary>
        private void CinemaDecor()
        {
            Bar(); Lounge(); Banners(); ScreenCube();
            VipScreen();
            Material star = Glow(new Color(0.55f, 0.55f, 0.75f));
            System.Random r = new System.Random(7);
            for (int i = 0; i < 90; i++)
                Box("Star", new Vector3((float)r.NextDouble() * 38 - 19,
                    9.95f, (float)r.NextDouble() * 38 - 19), Vector3.one *
                    (0.04f + (float)r.NextDouble() * 0.05f), star, false)
                    .transform.localRotation = Quaternion.Euler(45, 45, 0);
        }

        // The feed screens are hidden while the feed camera renders, so the feed
        // never shows itself.
        private static bool _feedHooked;
        /// <summary>
        /// Adds the camera callbacks once per process: before the feed camera culls, every
        /// feed-screen renderer is switched off, and after it renders they are switched back on, so
        /// other cameras still see the screens.
        /// </summary>
        private void HookFeed()
        {
            if (_feedHooked) return;
            _feedHooked = true;
            Camera.onPreCull += c =>
            {
                if (c != null && c == _feedCam)
                    foreach (Renderer rn in _feedRends)
                        if (rn != null) rn.enabled = false;
            };
            Camera.onPostRender += c =>
            {
                if (c != null && c == _feedCam)
                    foreach (Renderer rn in _feedRends)
                        if (rn != null) rn.enabled = true;
            };
        }

        /// <summary>
        /// Called by CloseCinema after the root is destroyed: clears every list pointing at cinema
        /// objects, resets the shot timer so the next visit starts with a new shot, and releases
        /// and destroys the render texture.
        /// </summary>
        private void DropCinemaDecor()
        {
            _feedRends.Clear(); _ribbonChars.Clear(); _boards.Clear();
            _vipBoards.Clear(); _feeds.Clear(); _inRoom.Clear(); _shotUntil = 0;
            _boardsReady = false;
            _roomLights.Clear();
            _shownAt.Clear();
            if (_feedTex != null) { _feedTex.Release(); UnityEngine.Object.Destroy(_feedTex); }
            _feedTex = null; _feedCam = null;
        }

        /// <summary>
        /// The bar in the corner with negative x and positive z. Three shelves at 1.3, 1.9 and 2.5
        /// m hold 14 bottles each, 0.48 m apart; a Unity cylinder is 2 units tall, so a y scale of
        /// bh/2 makes each bottle bh tall with its base 3 cm above the shelf.
        /// </summary>
        private void Bar()
        {
            Material wood = Lit(new Color(0.22f, 0.11f, 0.05f));
            Material dark = Lit(new Color(0.05f, 0.04f, 0.04f));
            Material chrome = Lit(new Color(0.12f, 0.10f, 0.09f));
            Box("BarCounter", new Vector3(-15.5f, 0.55f, 15.5f), new Vector3(7f, 1.1f, 0.8f), wood, true);
            Box("BarTop", new Vector3(-15.5f, 1.13f, 15.5f), new Vector3(7.3f, 0.06f, 1f), chrome, false);
            Box("BarSide", new Vector3(-11.9f, 0.55f, 17.1f), new Vector3(0.8f, 1.1f, 4f), wood, true);
            for (int s = 0; s < 3; s++)
            {
                float sy = 1.3f + s * 0.6f;
                Box("Shelf", new Vector3(-15.5f, sy, 19.65f), new Vector3(7f, 0.05f, 0.5f), dark, false);
                for (int b = 0; b < 14; b++)
                {
                    // Hue example: bottle 2 on shelf 1 gives (0.26 + 0.3) % 1 = 0.56; bottle
                    // heights cycle 0.25, 0.30, 0.35 m.
                    Color col = Color.HSVToRGB((b * 0.13f + s * 0.3f) % 1f, 0.7f, 0.55f);
                    float bh = 0.25f + (b % 3) * 0.05f;
                    Cyl("Bottle", new Vector3(-18.7f + b * 0.48f, sy + 0.03f + bh / 2f, 19.65f),
                        new Vector3(0.09f, bh / 2f, 0.09f), Glow(col * 0.6f), false);
                }
            }
            for (int t = 0; t < 6; t++)
            {
                Vector3 p = new Vector3(-18.3f + t * 1.1f, 0, 14.4f);
                Cyl("StoolLeg", p + new Vector3(0, 0.38f, 0), new Vector3(0.08f, 0.38f, 0.08f), dark, false);
                Cyl("StoolSeat", p + new Vector3(0, 0.78f, 0), new Vector3(0.42f, 0.04f, 0.42f), wood, true);
            }
            // Three hanging lamps; each cord is centred 3.7 m above its bulb with half-height 3.7,
            // so it runs from the bulb at 2.6 m up to the ceiling at 10 m.
            for (int lamp = 0; lamp < 3; lamp++)
            {
                Vector3 p = new Vector3(-17.9f + lamp * 2.4f, 2.6f, 15.5f);
                Cyl("Cord", p + new Vector3(0, 3.7f, 0), new Vector3(0.015f, 3.7f, 0.015f), dark, false);
                GameObject bulb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                UnityEngine.Object.Destroy(bulb.GetComponent<Collider>());
                bulb.transform.SetParent(_build, false);
                bulb.transform.localPosition = p;
                bulb.transform.localScale = Vector3.one * 0.18f;
                bulb.GetComponent<Renderer>().sharedMaterial = Glow(new Color(1f, 0.7f, 0.4f));
                Lamp(p + Vector3.down * 0.2f, new Color(1f, 0.62f, 0.3f), 5f, 0.9f);
            }
            Sign(new Vector3(-15.5f, 3.6f, 19.85f), 0, "BAR", 0.05f, new Color(1f, 0.45f, 0.2f));
            Lamp(new Vector3(-15.5f, 3.6f, 18.8f), new Color(1f, 0.45f, 0.2f), 6f, 1f);
        }

        private void Lounge()
        {
            // Fills the half of the room with negative z, where the truck door stands: a 14.4 m
            // aisle carpet from z −19.4 to −5, amber lights on both edges every 1.6 m from −18.6
            // (nine pairs), then columns, the popcorn stand, posters and four potted plants.
            Material red = Lit(new Color(0.32f, 0.03f, 0.05f));
            Material amber = Glow(new Color(1f, 0.75f, 0.3f));
            Box("Carpet", new Vector3(0, 0.01f, -12.2f), new Vector3(2.6f, 0.02f, 14.4f), red, false);
            for (float z = -18.6f; z < -5f; z += 1.6f)
                foreach (float x in new[] { -1.45f, 1.45f })
                    Box("AisleLight", new Vector3(x, 0.03f, z), new Vector3(0.12f, 0.04f, 0.12f), amber, false);

            // columns along the side walls, each with a glowing strip and a cap
            Material post = Lit(new Color(0.09f, 0.08f, 0.14f));
            Material strip = Glow(new Color(0.55f, 0.4f, 1f));
            Material gold = Glow(new Color(1f, 0.8f, 0.45f));
            foreach (float side in new[] { -1f, 1f })
                foreach (float z in new[] { -13f, -5.6f, 5.6f, 13f })
                {
                    // Eight columns stand against the side walls, whose inner face is at 20 m:
                    // 19.55 plus the 0.35 half-width reaches 19.9. The strip sits 0.36 m toward
                    // the room from the column centre, just past its face.
                    float x = side * 19.55f;
                    Box("Column", new Vector3(x, 2.65f, z), new Vector3(0.7f, 5.3f, 0.7f), post, true);
                    Box("ColumnStrip", new Vector3(x - side * 0.36f, 2.65f, z), new Vector3(0.03f, 4.7f, 0.08f), strip, false);
                    Box("ColumnCap", new Vector3(x, 5.36f, z), new Vector3(0.85f, 0.12f, 0.85f), gold, false);
                }

            PopcornStand();
            Posters();

            Material pot = Lit(new Color(0.18f, 0.16f, 0.15f));
            Material leaf = Lit(new Color(0.05f, 0.22f, 0.08f));
            foreach (Vector3 corner in new[] { new Vector3(-2.6f, 0, -19.0f), new Vector3(2.6f, 0, -19.0f),
                new Vector3(-18.8f, 0, -18.8f), new Vector3(18.8f, 0, -18.8f) })
            {
                // Each of the four pots is 0.7 m tall and carries four leaf spheres stepped 18 cm
                // up and shrinking from 0.75 to 0.45 m, set round the pot centre at 90° steps.
                Cyl("Pot", corner + new Vector3(0, 0.35f, 0), new Vector3(0.6f, 0.35f, 0.6f), pot, true);
                for (int i = 0; i < 4; i++)
                {
                    float a = i * Mathf.PI / 2f + 0.4f;
                    GameObject blob = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    UnityEngine.Object.Destroy(blob.GetComponent<Collider>()); blob.name = "Leaves";
                    blob.transform.SetParent(_build, false);
                    blob.transform.localPosition = corner + new Vector3(Mathf.Cos(a) * 0.22f,
                        1f + i * 0.18f, Mathf.Sin(a) * 0.22f);
                    blob.transform.localScale = Vector3.one * (0.75f - i * 0.1f);
                    blob.GetComponent<Renderer>().sharedMaterial = leaf;
                }
            }
        }

        private void PopcornStand()
        {
            // The popcorn stand mirrors the bar in the corner with positive x and z; the nine
            // stripes sit on the counter's front face at z 15.09, just outside its 15.1 edge.
            Material red = Lit(new Color(0.55f, 0.04f, 0.05f));
            Material cream = Lit(new Color(0.85f, 0.83f, 0.8f));
            Material dark = Lit(new Color(0.05f, 0.04f, 0.04f));
            Box("PopcornCounter", new Vector3(15.5f, 0.55f, 15.5f), new Vector3(5f, 1.1f, 0.8f), red, true);
            Box("PopcornTop", new Vector3(15.5f, 1.13f, 15.5f), new Vector3(5.3f, 0.06f, 1f), dark, false);
            for (int s = 0; s < 9; s++)
                Box("Stripe", new Vector3(13.3f + s * 0.55f, 0.55f, 15.09f), new Vector3(0.18f, 1.0f, 0.01f), cream, false);
            foreach (float mx in new[] { -1.3f, 1.3f })                  // two popcorn machines
            {
                Vector3 m = new Vector3(15.5f + mx, 1.16f, 15.5f);
                Box("MachineBase", m + new Vector3(0, 0.15f, 0), new Vector3(0.9f, 0.3f, 0.7f), red, false);
                Box("MachineGlass", m + new Vector3(0, 0.75f, 0), new Vector3(0.85f, 0.9f, 0.65f), Glow(new Color(0.95f, 0.8f, 0.45f)), false);
                Box("MachineTop", m + new Vector3(0, 1.25f, 0), new Vector3(0.95f, 0.1f, 0.75f), red, false);
            }
            for (int b = 0; b < 5; b++)                                  // buckets on the counter
                Cyl("Bucket", new Vector3(15.0f + b * 0.25f, 1.3f, 15.3f), new Vector3(0.16f, 0.14f, 0.16f),
                    b % 2 == 0 ? red : cream, false);
            Sign(new Vector3(15.5f, 3.4f, 19.85f), 0, "POPCORN", 0.05f, new Color(1f, 0.85f, 0.35f));
            Lamp(new Vector3(15.5f, 3.0f, 15.5f), new Color(1f, 0.75f, 0.4f), 7f, 1.1f);
        }

        // four framed posters on the back wall
        private void Posters()
        {
            // Posters hang just in front of the wall at −20 m; their text is turned 180° so it
            // reads from inside the room, and each layer sits 3 cm further out so frame, panel and
            // text do not overlap.
            Material gold = Glow(new Color(0.85f, 0.62f, 0.15f));
            Material paper = Glow(new Color(0.04f, 0.03f, 0.07f));
            foreach ((float x, string title) in new[] { (-10f, "NOW\nSHOWING"), (-5.5f, "REPO\nCINEMA"),
                (5.5f, "COMING\nSOON"), (10f, "NOVA\nPRESENTS") })
            {
                Vector3 c = new Vector3(x, 3.1f, -19.88f);
                Box("PosterFrame", c, new Vector3(2.4f, 3.4f, 0.05f), gold, false);
                Box("PosterPanel", c + new Vector3(0, 0, 0.03f), new Vector3(2.2f, 3.2f, 0.03f), paper, false);
                Sign(c + new Vector3(0, 0, 0.06f), 180, title, 0.06f, new Color(1f, 0.85f, 0.45f));
            }
        }

        // a band with glowing edges round all four walls carrying the scrolling letters,
        // and two banners on each side wall
        private void Banners()
        {
            // Four dark bands, one per wall turned in 90° steps, each 39.6 m long at 6 m height
            // and 19.9 m from the centre, with a glowing edge strip above and below.
            Material dark = Glow(new Color(0.02f, 0.02f, 0.04f));        // dark band + glowing violet edges
            for (int n = 0; n < 4; n++)
            {
                Quaternion rot = Quaternion.Euler(0, n * 90, 0);
                GameObject ribbon = Box("Ribbon", Vector3.zero, new Vector3(39.6f, 0.9f, 0.08f), dark, false);
                ribbon.transform.localPosition = rot * new Vector3(0, 6f, 19.9f);
                ribbon.transform.localRotation = rot;
                foreach (float dy in new[] { -0.45f, 0.45f })
                {
                    GameObject e = Box("RibbonEdge", Vector3.zero, new Vector3(39.6f, 0.04f, 0.10f), Glow(new Color(0.5f, 0.35f, 1f)), false);
                    e.transform.localPosition = rot * new Vector3(0, 6f + dy, 19.9f);
                    e.transform.localRotation = rot;
                }
            }
            Marquee();
            Color roomColor = new Color(0.32f, 0.12f, 0.6f);
            Color teamColor = new Color(0.0f, 0.42f, 0.21f);
            // Each side wall gets one banner of each kind: team is true when z and side share a
            // sign, so (8, +1) and (−8, −1) carry "ORBIT\n42" and the other two "NOVA". Yaw 90 or
            // 270 turns the sign text to read from inside the room.
            foreach ((float z, int s) in new[] { (-8f, 1), (8f, 1), (-8f, -1), (8f, -1) })
            {
                float yaw = s > 0 ? 90f : 270f;
                bool team = z * s > 0;
                Vector3 c = new Vector3(s * 19.7f, CubeY, z);
                Box("Banner", c, new Vector3(0.05f, 4.6f, 2.4f),
                    Glow(team ? teamColor : roomColor), false);
                Box("BannerRod", c + new Vector3(0, 2.35f, 0),
                    new Vector3(0.08f, 0.08f, 2.8f), Lit(new Color(0.6f, 0.5f, 0.2f)), false);
                Sign(c + new Vector3(-s * 0.06f, 0.6f, 0), yaw, team ? "ORBIT\n42" : "NOVA",
                    0.075f, Color.white);
                Lamp(c + new Vector3(-s * 1.5f, 0, 0), team ? new Color(0.3f, 1f, 0.5f) : new Color(0.6f, 0.4f, 1f), 5f, 1.2f);
            }
        }

        // The screen: a dark cube hanging mid-room. Two opposite faces show the live camera
        // feed with a caption, the other two faces carry the visitor boards.
        private void ScreenCube()
        {
            // The cube body is 6.8 m wide, a little inside the 7 m rings and faces; four 0.8 m
            // cables hang from 9.2 m up to the ceiling, and the rings sit just above and below the
            // 4 m body.
            Material dark = Lit(new Color(0.04f, 0.04f, 0.05f));
            Vector3 c = new Vector3(0, CubeY, 0);
            Box("Cube", c, new Vector3(CubeW - 0.2f, 4f, CubeW - 0.2f), dark, false);
            foreach (float px in new[] { -2.5f, 2.5f })
                foreach (float pz in new[] { -2.5f, 2.5f })
                    Cyl("Cable", new Vector3(px, 9.6f, pz),
                        new Vector3(0.03f, 0.4f, 0.03f), dark, false);
            foreach (float y in new[] { 9.42f, 5.38f })                     // glowing rings at top and bottom
                Box("CubeRing", new Vector3(0, y, 0), new Vector3(CubeW, 0.08f, CubeW),
                    Glow(new Color(0.5f, 0.35f, 1f)), false);

            // the live camera, rendered into a texture shown on the feed faces
            _feedTex = new RenderTexture(960, 540, 16) { name = "REPOCinema_LiveCam" };
            {
                GameObject camObj = new GameObject("LiveCam");
                camObj.transform.SetParent(_cinema.transform, false);
                _feedCam = camObj.AddComponent<Camera>();
                // copy the main camera's settings; the mask leaves out the UI layer
                if (Camera.main != null)
                {
                    _feedCam.CopyFrom(Camera.main);
                    _feedCam.cullingMask = -33;
                }
                _feedCam.targetTexture = _feedTex;
                // Negative depth orders it before the main camera; it stays disabled until
                // UpdateCinema, its far plane matches the 150 m view distance, and all-zero layer
                // cull distances leave only that far plane in effect.
                _feedCam.depth = -50;
                _feedCam.enabled = false;
                _feedCam.farClipPlane = ViewDistance;
                _feedCam.layerCullDistances = new float[32];
                HookFeed();
            }
            _feedMat = Glow(Color.white);
            SetTex(_feedMat, _feedTex);
            _feedOffMat = Glow(new Color(0.03f, 0.03f, 0.06f));
            // Faces at yaw n·90 + 180 sit 3.5 m out from the centre, so n = 0 lands on +z and n =
            // 2 on −z (the two feed faces) and the odd ones on ±x (the boards). A quad is seen
            // from its local −z side, and this rotation points that side outward.
            for (int n = 0; n < 4; n++)
            {
                float yaw = n * 90 + 180;
                Quaternion rot = Quaternion.Euler(0, yaw, 0);
                Transform face = new GameObject("Face").transform;
                face.SetParent(_cinema.transform, false);
                face.localPosition = c + rot * new Vector3(0, 0, -(CubeW / 2));
                face.localRotation = rot;
                GameObject flat = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.Destroy(flat.GetComponent<Collider>());
                flat.transform.SetParent(face, false);
                flat.transform.localPosition = new Vector3(0, 0, -0.01f);
                flat.transform.localScale = new Vector3(CubeW - 0.6f, CubeH, 1f);
                Renderer feedRend = flat.GetComponent<Renderer>();
                if (n % 2 == 0)                                            // the lit face: live feed
                {
                    feedRend.sharedMaterial = _feedOffMat;
                    // The caption bar fills the bottom 0.42 m of the feed; its text starts 3 m
                    // left of centre, just inside the picture's 3.2 m half-width.
                    GameObject bg = Box("Caption", Vector3.zero, new Vector3(CubeW - 0.6f, 0.42f, 0.01f), Glow(new Color(0.02f, 0.02f, 0.05f)), false);
                    bg.transform.SetParent(face, false);
                    bg.transform.localPosition = new Vector3(0, -CubeH / 2 + 0.21f, -0.02f);
                    TextMesh cap = FaceText(face, new Vector3(-3f, -CubeH / 2 + 0.21f, -0.03f), TextAnchor.MiddleLeft, 0.02f);
                    _feeds.Add((feedRend, cap, face));
                    _feedRends.Add(feedRend);
                }
                else                                                       // the other faces: two
                {                                                          // text boards side by side
                    feedRend.sharedMaterial = Glow(new Color(0.02f, 0.02f, 0.05f));
                    // Each board face carries two columns side by side: UpdateCinema writes the
                    // people in the room on the left and the top viewers on the right.
                    TextMesh left = FaceText(face, new Vector3(-2.95f, 1.6f, -0.03f), TextAnchor.UpperLeft, 0.025f);
                    TextMesh right = FaceText(face, new Vector3(0.25f, 1.6f, -0.03f), TextAnchor.UpperLeft, 0.025f);
                    _boards.Add((left, right, face));
                }
            }
            _boardAt = 0;
        }

        /// <summary>
        /// Runs every frame while in the cinema. Boards, captions and VIP text are shown only on
        /// faces turned toward the main camera; the feed gets its pose and caption, then the view,
        /// greeting lights, marquee and VIP list update. Once per second the players are rescanned,
        /// arrivals counted and both boards rewritten.
        /// </summary>
        private void UpdateCinema()
        {
            Camera cam = Camera.main;
            foreach ((TextMesh left, TextMesh right, Transform face) in _boards)
            {
                bool seen = Facing(face, cam);
                left.gameObject.SetActive(seen); right.gameObject.SetActive(seen);
            }
            string direction = "";
            if (_feedCam != null)
            {
                // Enabled every frame, including the first one after the build.
                _feedCam.enabled = true;
                // Adopt the host's drone camera when one is flying: a single pose, so
                // every cinema viewer sees the same picture.
                if (CinemaDrone.FeedLive)
                {
                    _feedCam.transform.SetPositionAndRotation(CinemaDrone.FeedPos, CinemaDrone.FeedRot);
                    _feedCam.fieldOfView = CinemaDrone.FeedFov;
                    direction = "<color=#FF4D4D>● LIVE</color>  HOST DRONE";
                }
                else direction = Direct();
            }
            foreach ((Renderer rend, TextMesh cap, Transform face) in _feeds)
            {
                rend.sharedMaterial = _feedMat;
                cap.text = direction;
                cap.gameObject.SetActive(Facing(face, cam));
            }
            foreach ((TextMesh txt, Transform face) in _vipBoards)
                txt.gameObject.SetActive(Facing(face, cam));
            SeeFar(cam);
            UpdateGreeting(cam);
            UpdateMarquee();
            UpdateVipText();
            if (Time.unscaledTime < _boardAt) return;
            _boardAt = Time.unscaledTime + 1f;
            List<string> names = new List<string>();
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
            {
                if (p == null) continue;
                // The same box as InCinemaRoom: 21 m each way from the centre and from 3 m below
                // the floor to 12 m above it.
                Vector3 offset = p.transform.position - CinemaPos;
                if (Mathf.Abs(offset.x) > 21f || Mathf.Abs(offset.z) > 21f ||
                    offset.y < -3f || offset.y > 12f) continue;  // only people in the room
                string name = Clean(SemiFunc.PlayerGetName(p));
                if (string.IsNullOrEmpty(name)) continue;
                names.Add(name);
                // A name already present at the last scan is skipped, so a visit counts once per
                // entry: leaving drops it from _inRoom, and coming back counts again.
                if (_inRoom.Contains(name)) continue;
                // Visits is static and keyed by cleaned name, so counts last across rooms and
                // scenes for the life of the process, and players sharing a name share a count.
                Visits[name] = Visits.TryGetValue(name, out int v) ? v + 1 : 1;
                if (_boardsReady || p == PlayerAvatar.instance)  // (first scan counts people silently)
                    OnArrive(name, p, Visits[name] == 1);
            }
            _inRoom.Clear();
            // _inRoom is replaced wholesale, so it holds exactly the names seen in the room at the
            // last rescan.
            foreach (string n in names) _inRoom.Add(n);

            // The header counts everyone present, but at most 11 names are listed.
            string arrivals = "<color=#B9A6FF><b>IN THE CINEMA  " + names.Count + "</b></color>\n" +
                              string.Join("\n", names.Take(11));
            // Sorted by visit count, highest first, ties by name; the top ten are numbered, such
            // as "1. name  x3".
            string top = "<color=#FFD15A><b>TOP VIEWERS</b></color>\n" +
                string.Join("\n", Visits.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Take(10)
                    .Select((kv, i) => (i + 1) + ". " + kv.Key + "  <color=#AAAAAA>x" + kv.Value + "</color>"));
            foreach ((TextMesh left, TextMesh right, _) in _boards) { left.text = arrivals; right.text = top; }
            _boardsReady = true;
            // Run again after the rewrite so a VIP greeting still showing overwrites the fresh
            // board text.
            UpdateGreeting(cam);
        }

        private static bool Talking(PlayerAvatar a)
        {
            // Any failure reading the private voice fields counts as not talking.
            try { PlayerVoiceChat v = VoiceRef(a); return v != null && TalkingRef(v); }
            catch { return false; }
        }
        /// <summary>
        /// A blend factor that depends on elapsed time, not frame count: for rate 6 a 60 fps frame
        /// gives 1 − e^−0.1 ≈ 0.095 and a 30 fps frame ≈ 0.18, and either way e^−6 of the gap is
        /// left after one second.
        /// </summary>
        private static float Ease(float rate) => 1f - Mathf.Exp(-rate * Time.unscaledDeltaTime);

        // pull the camera in when something stands between it and the subject
        private static Vector3 Clear(Vector3 look, Vector3 want, Transform ignore)
        {
            // Casts from the subject point toward the wanted camera spot across all layers,
            // ignoring triggers and hits on the ignored subject's hierarchy; on the nearest hit
            // the camera stops 0.3 m short but never closer than 0.6 m. Example: wanted 2.3 m,
            // wall at 1.5 m gives 1.2 m; wall at 0.5 m gives 0.6 m.
            Vector3 d = want - look;
            float len = d.magnitude;
            if (len < 0.01f) return want;
            d /= len;
            float hit = len;
            foreach (RaycastHit h in Physics.RaycastAll(look, d, len, ~0, QueryTriggerInteraction.Ignore))
                if (ignore == null || !h.transform.IsChildOf(ignore))
                    if (h.distance < hit) hit = h.distance;
            return hit < len ? look + d * Mathf.Max(0.6f, hit - 0.3f) : want;
        }

        // Shot picker for the live feed when no host drone flies. Someone talking on the mic
        // gets a close-up; otherwise the camera moves between a wide orbit, a sweep across
        // the room, a close-up on a person and a shot of the whole crowd.
        private enum Shot { Wide, Sweep, Fan, Group }
        /// <summary>
        /// The current shot; _shotStart and _shotUntil bound it and give the progress u that Direct
        /// uses.
        /// </summary>
        private Shot _shot = Shot.Wide;
        private float _shotUntil, _shotStart;
        private string _fanName;
        private PlayerAvatar _fanTarget;
        private bool _fanTalking;
        private Vector3 _sweepA, _sweepB;
        private readonly System.Random _dirRng = new System.Random();
        /// <summary>
        /// Last close-up time per avatar; NextShot picks the person shown longest ago, with
        /// never-shown people counted as −1 and so first.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, float> _shownAt = new Dictionary<PlayerAvatar, float>();
        /// <summary>
        /// Horizontal direction from the crowd's centre to the group camera, chosen at random when
        /// a crowd shot starts.
        /// </summary>
        private Vector3 _groupDir = Vector3.forward;
        /// <summary>
        /// Caption label set by Spotlight ("VIP" or "NEW GUEST"); null gives the plain fan-cam
        /// label.
        /// </summary>
        private string _fanTag;
        /// <summary>
        /// Unscaled time until which UpdateGreeting keeps the VIP text on the boards.
        /// </summary>
        private float _vipShowUntil;

        private string Direct()
        {
            // Picks and plays the feed shot each frame and returns the caption. A running shot
            // that is not a close-up is cut after its first 2 s when anyone in the room talks. u
            // is the shot's progress clamped to 0–1: 2.5 s into a 5 s shot gives 0.5.
            float t = Time.unscaledTime;
            // a shot ends when its time runs out or its subject left the room
            if (t > _shotUntil || ((_shot == Shot.Fan || _shot == Shot.Group) && (_fanTarget == null ||
                !InCinemaRoom(_fanTarget.transform.position))))
                NextShot(t);
            else if (_shot != Shot.Fan && t - _shotStart > 2f)
                foreach (PlayerAvatar a in SemiFunc.PlayerGetAll())
                    if (a != null && InCinemaRoom(a.transform.position) && Talking(a))
                    {
                        StartFan(a, t, true);
                        break;
                    }
            float u = Mathf.Clamp01((t - _shotStart) / Mathf.Max(0.1f, _shotUntil - _shotStart));
            Transform cam = _feedCam.transform;
            switch (_shot)
            {
                case Shot.Fan:
                {
                    // The close-up aims at a point 1.35 m above the feet; the camera stays 2.3 m
                    // in front of the face and 0.25 m higher, drifting from 0.6 m left to 0.6 m
                    // right across the shot while the field of view narrows from 50° to 38°.
                    Vector3 eye = _fanTarget.transform.position + Vector3.up * 1.35f;
                    Vector3 fwd = Vector3.ProjectOnPlane(_fanTarget.transform.forward, Vector3.up).normalized;
                    // A subject facing straight up or down has no horizontal forward, so world
                    // forward stands in.
                    if (fwd.sqrMagnitude < 0.1f) fwd = Vector3.forward;
                    Vector3 right = Vector3.Cross(Vector3.up, fwd);
                    // drift sideways in front of the face, kept out of walls
                    Vector3 posA = Clear(eye, eye + fwd * 2.3f + Vector3.up * 0.25f + right * Mathf.Lerp(-0.6f, 0.6f, u), _fanTarget.transform);
                    cam.position = Vector3.Lerp(cam.position, posA, Ease(6f));
                    cam.rotation = Quaternion.Slerp(cam.rotation, Quaternion.LookRotation(eye - cam.position), Ease(9f));
                    _feedCam.fieldOfView = Mathf.Lerp(50f, 38f, u);
                    // a talking subject keeps the shot while they talk (up to 12 s)
                    if (_fanTalking && Talking(_fanTarget) && _shotUntil - t < 1.5f && t - _shotStart < 12f) _shotUntil = t + 1.5f;
                    return (_fanTalking ? "<color=#7CFF8A>● ON MIC</color>" : (_fanTag ?? "<color=#FF5FA2>♥ FAN CAM</color>")) + "  " + _fanName;
                }
                case Shot.Group:
                {
                    // the crowd: everybody present in one shot, closing in as the shot runs
                    Vector3 center = Vector3.zero;
                    // Centre and spread are taken over everyone in the room. Example spread 2 m:
                    // the camera starts 4 + 3.2 = 7.2 m out and closes to 3 + 2.6 = 5.6 m, at 1.2
                    // + 0.7 = 1.9 m above the look point.
                    int who = 0;
                    float spread = 0f;
                    foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
                    {
                        if (p != null && InCinemaRoom(p.transform.position)) { center += p.transform.position; who++; }
                    }
                    // With everyone gone, a new shot is picked and this frame shows the drone
                    // caption.
                    if (who == 0) { NextShot(t); return "<color=#7FD8FF>AI DRONE</color>"; }
                    center /= who;
                    foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
                        if (p != null && InCinemaRoom(p.transform.position))
                            spread = Mathf.Max(spread, Vector3.Distance(p.transform.position, center));
                    Vector3 look = center + Vector3.up * 1.1f;
                    float radius = Mathf.Lerp(4f + spread * 1.6f, 3f + spread * 1.3f, u);
                    Vector3 posG = Clear(look, look + _groupDir * radius + Vector3.up * (1.2f + spread * 0.35f), null);
                    cam.position = Vector3.Lerp(cam.position, posG, Ease(3f));
                    cam.rotation = Quaternion.Slerp(cam.rotation, Quaternion.LookRotation(look - cam.position), Ease(5f));
                    _feedCam.fieldOfView = 55f;
                    return "<color=#FFD15A>THE CROWD</color>  " + who + " watching";
                }
                case Shot.Sweep:
                    // Smoothstep of u, so the sweep starts and ends slowly along its straight line
                    // through the room.
                    cam.position = Vector3.Lerp(_sweepA, _sweepB, u * u * (3f - 2f * u));
                    cam.rotation = Quaternion.Slerp(cam.rotation,
                        Quaternion.LookRotation(CinemaPos + new Vector3(0, 1.5f, 0) - cam.position), Ease(3f));
                    _feedCam.fieldOfView = 60f;
                    return "<color=#7FD8FF>AI DRONE</color>";
                default:
                {
                    // The orbit's start angle in degrees depends on when the shot began (7° per
                    // second of start time); it sweeps 40° over the shot on a 14 m circle 6 m up,
                    // looking at a point 1.2 m above the centre.
                    float ang = (_shotStart * 7f + u * 40f) * Mathf.Deg2Rad;
                    cam.position = CinemaPos + new Vector3(Mathf.Sin(ang) * 14f, 6f, Mathf.Cos(ang) * 14f);
                    cam.rotation = Quaternion.LookRotation(CinemaPos + new Vector3(0, 1.2f, 0) - cam.position);
                    _feedCam.fieldOfView = 55f;
                    return "<color=#7FD8FF>AI DRONE</color>";
                }
            }
        }

        private void NextShot(float t)
        {
            // One random number r decides the whole choice. Anyone talking gets the close-up;
            // otherwise the least recently shown person gets one when r < 0.7, or r < 0.4 right
            // after another close-up. Then, with two or more people and no crowd shot just before,
            // r < 0.8 gives a 6 s crowd shot; r < 0.9 an 8 s orbit; anything else a 7 s sweep.
            List<PlayerAvatar> people = new List<PlayerAvatar>();
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
                if (p != null && InCinemaRoom(p.transform.position)) people.Add(p);
            double r = _dirRng.NextDouble();
            _fanTag = null;
            // someone talking gets the close-up at once; otherwise the person shown
            // longest ago comes next
            PlayerAvatar speaker = null;
            foreach (PlayerAvatar p in people) if (Talking(p)) { speaker = p; break; }
            bool yell = speaker != null;
            if (speaker == null && people.Count > 0)
                speaker = people.OrderBy(p => _shownAt.TryGetValue(p, out float s) ? s : -1f).ThenBy(_ => _dirRng.Next()).First();
            // Example: two people, nobody talking, last shot an orbit, r = 0.75: no close-up since
            // 0.75 ≥ 0.7, but the crowd shot is taken since 0.75 < 0.8.
            if (speaker != null && (yell || (_shot != Shot.Fan ? r < 0.7 : r < 0.4)))
            {
                StartFan(speaker, t, yell);
                return;
            }
            if (people.Count >= 2 && _shot != Shot.Group && r < 0.8)
            {
                _shot = Shot.Group;
                // The crowd shot keeps the first person as its target, so Direct ends it early
                // when that person leaves.
                _fanTarget = people[0];
                float a = (float)_dirRng.NextDouble() * Mathf.PI * 2f;
                _groupDir = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                _shotUntil = t + 6f;
            }
            else if (r < 0.9 || (people.Count == 0 && r < 0.6))
            {
                _shot = Shot.Wide;
                _shotUntil = t + 8f;
            }
            else
            {
                _shot = Shot.Sweep;
                float a = (float)_dirRng.NextDouble() * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                // The sweep runs between two points 16 m either side of the centre and 3 m up, and
                // the camera jumps to the first one at once.
                _sweepA = (CinemaPos + dir * 16f) + Vector3.up * 3f;
                _sweepB = (CinemaPos - dir * 16f) + Vector3.up * 3f;
                _feedCam.transform.position = _sweepA;
                _shotUntil = t + 7f;
            }
            _shotStart = t;
        }

        private void StartFan(PlayerAvatar a, float t, bool talking)
        {
            // Starts a 5–7 s close-up and records when this person was shown; the camera is set
            // 2.3 m in front of the face, pulled in by Clear when something is closer.
            _shot = Shot.Fan;
            _fanTarget = a;
            _fanTalking = talking;
            _fanTag = null;
            _fanName = Clean(SemiFunc.PlayerGetName(a));
            _shownAt[a] = t;
            _shotUntil = t + 5f + (float)_dirRng.NextDouble() * 2f;
            _shotStart = t;
            // cut straight to the face so the first frame isn't somewhere else
            Vector3 eye = a.transform.position + Vector3.up * 1.35f;
            _feedCam.transform.position = Clear(eye, eye + a.transform.forward * 2.3f, a.transform);
            _feedCam.transform.rotation = Quaternion.LookRotation(eye - _feedCam.transform.position);
        }

        private static bool InCinemaRoom(Vector3 world)
        {
            // The box reaches 1 m beyond the 20 m walls on each side and runs from 3 m below the
            // floor to 12 m above it.
            Vector3 o = world - CinemaPos;
            return Mathf.Abs(o.x) <= 21f && Mathf.Abs(o.z) <= 21f &&
                   o.y >= -3f && o.y <= 12f;
        }

        // The host sends the VIPs present in the room and the placed truck door spot to
        // everyone else, every few seconds.
        public const byte VipEvent = 188;
        /// <summary>
        /// Unscaled time of the next broadcast; PlaceTruckDoorHere sets it to 0 to send at once.
        /// </summary>
        private float _vipSentAt;
        private void SendVips()
        {
            // Runs on the controlling client. Each Photon player whose ID CinemaIdentity resolves
            // and the guest book holds gives a row "name|tag" with every '|' removed so the fields
            // split cleanly; rows are joined with newlines, applied locally, then sent reliably to
            // all others with the truck door spot.
            _vipSentAt = Time.unscaledTime + 3f;      // send again in 3 s
            Dictionary<string, string> book = CinemaWelcome.Guests();
            List<string> rows = new List<string>();
            foreach (Player pl in PhotonNetwork.PlayerList)
            {
                string steam = CinemaIdentity.SteamIdOfActor(pl.ActorNumber);
                if (steam == null || !book.TryGetValue(steam, out string tag)) continue;
                rows.Add(Clean(pl.NickName).Replace("|", "") + "|" + tag.Replace("|", ""));
            }
            string msg = string.Join("\n", rows);
            ApplyVips(msg);
            PhotonNetwork.RaiseEvent(VipEvent, new object[] { msg, REPOCinemaPlugin.TruckDoorSpot.Value ?? "" },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }
        // the host's list is what the screens show and where the door stands
        private void OnVips(int sender, object data)
        {
            // Only the master client's message counts, and only when the host is the owner. The
            // current form is an array of the VIP text and the door spot; a spot longer than 64
            // characters leaves the previous one in place.
            if (!Net.HostIsOwner || PhotonNetwork.MasterClient == null ||
                sender != PhotonNetwork.MasterClient.ActorNumber) return;
            if (data is object[] pack && pack.Length >= 2 && pack[0] is string book && pack[1] is string spot)
            {
                ApplyVips(book);
                if (spot.Length <= 64) _truckSpot = spot;   // overlong spots are ignored
                return;
            }
            if (data is string old) ApplyVips(old);       // older host
        }

        private void ApplyVips(string msg)
        {
            // Replaces the whole list: only lines with exactly one '|' and a non-empty name count,
            // and at most 12 are kept; an empty message leaves it empty.
            _vips.Clear();
            foreach (string line in msg.Split('\n'))
            {
                string[] f = line.Split('|');
                if (f.Length == 2 && f[0].Length > 0 && _vips.Count < 12) _vips.Add((Clean(f[0]), Clean(f[1])));
            }
        }

        // Scrolling letters (band round the walls) and the VIP list (right wall).
        private const string RibbonText = "NOVA   -   ORBIT 42   -   REPO CINEMA   -   ";
        /// <summary>
        /// Letters are 0.34 m apart along the walls and scroll at 1.6 m per second; RibbonInset
        /// keeps them 0.22 m in from the wall plane, in front of the band at 19.9 m.
        /// </summary>
        private const float RibbonStep = 0.34f;
        private const float RibbonSpeed = 1.6f;
        private const float RibbonInset = 0.22f;
        /// <summary>
        /// One slot per letter position; a space keeps a null slot, so the spacing stays while
        /// nothing is drawn there.
        /// </summary>
        private readonly List<Transform> _ribbonChars = new List<Transform>();
        private readonly List<(TextMesh top, Transform face)> _vipBoards = new List<(TextMesh, Transform)>();

        private void VipScreen()
        {
            // A framed panel on the right wall at x ≈ 19.85 m; the text face is turned 90° so it
            // reads from inside the room, and UpdateVipText rewrites its text every frame.
            Vector3 c = new Vector3(19.85f, 3.3f, 0);
            Box("VipFrame", c, new Vector3(0.06f, 4.7f, 8.4f), Glow(new Color(0.85f, 0.62f, 0.15f)), false);
            Box("VipPanel", c + new Vector3(-0.04f, 0, 0), new Vector3(0.04f, 4.5f, 8.2f), Glow(new Color(0.03f, 0.02f, 0.04f)), false);
            Transform face = new GameObject("VipFace").transform;
            face.SetParent(_build, false);
            face.localPosition = c + new Vector3(-0.08f, 0, 0);
            face.localRotation = Quaternion.Euler(0, 90, 0);
            TextMesh vipText = FaceText(face, new Vector3(-3.9f, 2.05f, 0), TextAnchor.UpperLeft, 0.032f);
            vipText.text = "<color=#FFD15A><b>VIP MEMBERS</b></color>";
            _vipBoards.Add((vipText, face));
            Lamp(c + new Vector3(-1.5f, 0, 0), new Color(1f, 0.8f, 0.4f), 5f, 0.8f);
        }

        // a ribbon of single letters scrolling round the four walls, one every RibbonStep
        private void Marquee()
        {
            // Lays out floor(160 / 0.34) = 470 slots repeating the ribbon text; each non-space
            // letter becomes its own bold text object so it can turn the corners one by one.
            _ribbonChars.Clear();
            int total = Mathf.FloorToInt(CinemaHalf * 2f * 4f / RibbonStep);
            for (int i = 0; i < total; i++)
            {
                char ch = RibbonText[i % RibbonText.Length];
                if (ch == ' ') { _ribbonChars.Add(null); continue; }
                GameObject go = new GameObject("RibbonChar");
                go.transform.SetParent(_build, false);
                TextMesh mesh = go.AddComponent<TextMesh>();
                mesh.font = TextFont;
                mesh.fontSize = 96;
                mesh.characterSize = 0.036f;     // big enough to read clearly across the room
                mesh.fontStyle = FontStyle.Bold;
                mesh.anchor = TextAnchor.MiddleCenter;
                mesh.color = ch == '-' ? new Color(0.7f, 0.55f, 1f) : new Color(1f, 0.82f, 0.35f);
                mesh.text = ch.ToString();
                go.GetComponent<MeshRenderer>().sharedMaterial = TextFont.material;
                _ribbonChars.Add(go.transform);
            }
            UpdateMarquee();
        }

        private void UpdateMarquee()
        {
            // Each letter's distance along the 160 m loop is its slot offset minus the scrolled
            // distance, wrapped into 0–160; the wall is that distance over 40 (capped at 3), and
            // the remainder places it from −20 to +20 along that wall. Example: slot 100 at time 0
            // is 34 m along wall 0, at x = 14; a second later, 32.4 m.
            float f = CinemaHalf * 2f, perimeter = f * 4f;
            float flow = Time.unscaledTime * RibbonSpeed;
            for (int i = 0; i < _ribbonChars.Count; i++)            // scrolls around the walls
            {
                Transform tr = _ribbonChars[i];
                if (tr == null) continue;
                float along = Mathf.Repeat(i * RibbonStep - flow, perimeter);
                int side = Mathf.Min(3, Mathf.FloorToInt(along / f));
                Quaternion rot = Quaternion.Euler(0, side * 90f, 0);
                tr.localPosition = rot * new Vector3(-f / 2f + (along - side * f),
                    6f, f / 2f - RibbonInset);
                tr.localRotation = rot;
            }
        }

        private void UpdateVipText()
        {
            if (_vipBoards.Count == 0) return;
            // Rebuilt every frame: a green dot marks a VIP seen in the room at the last rescan, a
            // grey one the others, and each letter of a name gets its own colour tag.
            System.Text.StringBuilder sb = new System.Text.StringBuilder("<color=#FFD15A><b>VIP MEMBERS</b></color>\n");
            if (_vips.Count == 0) sb.Append("<color=#888888>no VIPs online</color>");
            float t = Time.unscaledTime;
            for (int i = 0; i < _vips.Count; i++)
            {
                (string name, string line) = _vips[i];
                sb.Append('\n').Append(_inRoom.Contains(name) ? "<color=#5CFF8A>●</color> " : "<color=#555555>●</color> ");
                // each letter's colour drifts through red, amber and white on its own phase
                for (int c = 0; c < name.Length; c++)
                {
                    // Noise coordinates step 0.45 per letter and 3.1 per row and advance 3.2 per
                    // second; below 0.5 the colour runs red to amber, above it amber to white.
                    float n = Mathf.PerlinNoise(c * 0.45f + i * 3.1f, t * 3.2f);
                    Color col = n < 0.5f
                        ? Color.Lerp(new Color(0.75f, 0.05f, 0.02f), new Color(1f, 0.45f, 0.08f), n * 2f)
                        : Color.Lerp(new Color(1f, 0.45f, 0.08f), Color.white, (n - 0.5f) * 2f);
                    sb.Append("<b><color=#").Append(ColorUtility.ToHtmlStringRGB(col)).Append('>')
                      .Append(name[c]).Append("</color></b>");
                }
                sb.Append("  <color=#C9A2FF>").Append(line).Append("</color>");
            }
            string msg = sb.ToString();
            foreach ((TextMesh top, _) in _vipBoards) top.text = msg;
        }

        // While the cinema is open: no fog, a flat ambient light, a longer shadow distance
        // and a far view for the main camera; the saved settings come back when it closes.
        private const float ViewDistance = 150f;
        /// <summary>
        /// True while the cinema values are applied and the originals are held in the fields below.
        /// </summary>
        private bool _envSaved;
        private bool _envFog;
        private AmbientMode _envMode;
        private Color _envAmbient;
        private float _envIntensity;
        private float _envShadowDistance;
        /// <summary>
        /// On: stores the scene's fog, ambient and shadow distance only the first time, so repeated
        /// calls never overwrite the originals with cinema values, then applies the cinema look.
        /// Off: restores the camera SeeFar changed and the shadow distance; fog and ambient come
        /// back only when the level stayed.
        /// </summary>
        private void Brighten(bool on, bool levelChanged = false)
        {
            if (on)
            {
                if (!_envSaved)
                {
                    _envSaved = true;
                    _envFog = RenderSettings.fog; _envMode = RenderSettings.ambientMode;
                    _envAmbient = RenderSettings.ambientLight; _envIntensity = RenderSettings.ambientIntensity;
                    _envShadowDistance = QualitySettings.shadowDistance;
                }
                RenderSettings.fog = false;
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.27f, 0.25f, 0.35f);
                RenderSettings.ambientIntensity = 1f;
                // shadows are culled by distance; widen it so the whole room gets them
                if (QualitySettings.shadowDistance < 45f) QualitySettings.shadowDistance = 45f;
            }
            else if (_envSaved)
            {
                // The main camera's far plane and layer cull distances, saved by SeeFar, go back
                // before the reference is dropped.
                if (_farCam != null)
                {
                    _farCam.farClipPlane = _farOld;
                    if (_cullOld != null) _farCam.layerCullDistances = _cullOld;
                }
                _farCam = null;
                _envSaved = false;
                QualitySettings.shadowDistance = _envShadowDistance;
                if (levelChanged) return;    // the next scene brings its own lighting
                RenderSettings.fog = _envFog;
                RenderSettings.ambientMode = _envMode;
                RenderSettings.ambientLight = _envAmbient; RenderSettings.ambientIntensity = _envIntensity;
            }
        }

        /// <summary>
        /// The camera whose settings SeeFar changed, with its original far plane and layer cull
        /// distances.
        /// </summary>
        private Camera _farCam;
        private float _farOld;
        private float[] _cullOld;
        /// <summary>
        /// Called every frame with the main camera. When the camera changes, the previous one gets
        /// its saved settings back and the new one's are stored; then the far plane is raised to at
        /// least 150 m, any non-zero layer cull distance resets all 32 to zero, and fog is switched
        /// off again.
        /// </summary>
        private void SeeFar(Camera cam)
        {
            if (cam == null) return;
            if (cam != _farCam)
            {
                if (_farCam != null)
                {
                    _farCam.farClipPlane = _farOld;
                    if (_cullOld != null) _farCam.layerCullDistances = _cullOld;
                }
                _farCam = cam; _farOld = cam.farClipPlane; _cullOld = cam.layerCullDistances;
            }
            if (cam.farClipPlane < ViewDistance)
                cam.farClipPlane = ViewDistance;
            foreach (float d in cam.layerCullDistances)
                if (d > 0) { cam.layerCullDistances = new float[32]; break; }
            RenderSettings.fog = false;
        }

        /// <summary>
        /// True when the camera is on the face's local −z side, where the quads and text placed on
        /// it show their fronts.
        /// </summary>
        private static bool Facing(Transform face, Camera cam) =>
            cam != null && Vector3.Dot(cam.transform.position - face.position, -face.forward) > 0f;

        /// <summary>
        /// A rich-text label parented to a face at a local point; the upper-left anchor gets left
        /// alignment, any other anchor centred. Text here uses font size 96 scaled down by
        /// characterSize.
        /// </summary>
        private TextMesh FaceText(Transform face, Vector3 at, TextAnchor anchor, float size)
        {
            GameObject go = new GameObject("Text");
            go.transform.SetParent(face, false);
            go.transform.localPosition = at;
            TextMesh t = go.AddComponent<TextMesh>();
            t.font = TextFont; t.fontSize = 96; t.characterSize = size; t.richText = true;
            t.anchor = anchor; t.alignment = anchor == TextAnchor.UpperLeft ? TextAlignment.Left : TextAlignment.Center;
            go.GetComponent<MeshRenderer>().sharedMaterial = TextFont.material;
            return t;
        }

        /// <summary>
        /// A bold label under _build, turned by yaw, with its colour applied as a rich-text tag
        /// around the given text.
        /// </summary>
        private void Sign(Vector3 at, float yaw, string text, float size, Color color)
        {
            GameObject go = new GameObject("Sign");
            go.transform.SetParent(_build, false);
            go.transform.localPosition = at;
            go.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            TextMesh t = go.AddComponent<TextMesh>();
            t.font = TextFont; t.fontSize = 96; t.characterSize = size; t.richText = true;
            t.fontStyle = FontStyle.Bold;
            t.anchor = TextAnchor.MiddleCenter; t.alignment = TextAlignment.Center;
            t.text = "<color=#" + ColorUtility.ToHtmlStringRGB(color) + ">" + text + "</color>";
            go.GetComponent<MeshRenderer>().sharedMaterial = TextFont.material;
        }

        /// <summary>
        /// A shadowless point light under _build.
        /// </summary>
        private void Lamp(Vector3 at, Color color, float range, float intensity)
        {
            Light l = new GameObject("Lamp").AddComponent<Light>();
            l.transform.SetParent(_build, false);
            l.transform.localPosition = at;
            l.type = LightType.Point; l.range = range; l.intensity = intensity;
            l.color = color; l.shadows = LightShadows.None;
        }

        // ---- doors ----

        // Keeps the cinema door at the truck (lobby, level or shop, host is the owner), runs
        // the cinema room while inside, and uses a door when the player walks through it or
        // looks at it and presses. Returns true while the player is in the cinema room.
        private bool UpdateDoors(bool ready)
        {
            // Called first in every Update; its result tells Update to skip the welcome room.
            // Order matters: stale doors go, the controller's placement and VIP broadcast run, the
            // cinema is kept or closed, the truck door is rebuilt when stale, and last one door
            // may be used.
            _doors.RemoveAll(d => d.T == null);    // doors die with their rooms
            // The truck door, its placement and the VIP broadcast run only in lobby, level or
            // shop, with the host as owner (the owner hosting counts before its first state), and
            // never in the lobby menu.
            bool lobby = ready && (Net.HostIsOwner || Net.CanControl) && !SemiFunc.RunIsLobbyMenu() &&
                         (SemiFunc.RunIsLobby() || SemiFunc.RunIsLevel() || SemiFunc.RunIsShop());
            // Forgetting the anchor outside these scenes makes TruckAnchor look up the truck
            // screen again in the next one.
            if (!lobby) _truckAnchor = null;
            if (lobby && Net.CanControl && PlaceTruckDoorRequested) PlaceTruckDoorHere();
            if (lobby && Net.CanControl && Time.unscaledTime > _vipSentAt) SendVips();
            if (InCinema)                     // the level changed under the player
            {
                if (!lobby || _cinema == null)
                {
                    // While the level stays (the host is no longer the owner), the player walks
                    // back to the truck as through its door.
                    if (ready) { GoTruck(); return false; }
                    // When the player is no longer ready, the scene itself changed: the cinema
                    // closes without a teleport and the lighting is left to the new scene.
                    CloseCinema(levelChanged: true); _fade = 0;
                    REPOCinemaPlugin.Log.LogInfo("Cinema room closed: level changed.");
                    return false;
                }
                PlayerController pc = PlayerController.instance;     // fell out of the room:
                if (!_moving && pc.rb.position.y < CinemaPos.y - 3f)  // back to the spawn spot
                    Teleport(CinemaSpawn(), Quaternion.identity);
                UpdateCinema();                     // live feed and boards
            }
            // The level's instance ID, or 0 without a LevelGenerator.
            int levelId = LevelGenerator.Instance != null ? LevelGenerator.Instance.GetInstanceID() : 0;
            // The truck door is rebuilt when the scene stops qualifying, a new LevelGenerator
            // appears, or the stored spot changed since it was built.
            if (_truckDoor != null && (!lobby || levelId != _truckDoorLevel || _truckSpot != _truckDoorSpot))
            { UnityEngine.Object.Destroy(_truckDoor); _truckDoor = null; }
            // Never built while in the welcome room; when no pose is known yet (no placed spot and
            // a zero spawn), the build is tried again next frame.
            if (_truckDoor == null && lobby && !Inside && TruckDoorPose(out Vector3 pos, out Quaternion rotT))
            {
                _truckDoor = new GameObject("REPOCinema_TruckDoor");
                _truckDoorLevel = levelId;
                _truckDoorSpot = _truckSpot;
                _truckDoor.transform.SetPositionAndRotation(pos, rotT);
                MakeDoor(_truckDoor.transform, Vector3.zero, 0f, "CINEMA ROOM", new Color(0.55f, 0.35f, 1f), false, "Go to the cinema room", () => StartCoroutine(Move(GoCinema)));
                // A door built while the player is in the cinema stays hidden until CloseCinema
                // shows it.
                if (InCinema) _truckDoor.SetActive(false);
            }
            // Door use waits for any move to finish and for the 2 s cooldown.
            if (!_moving && Time.time > _doorReadyAt && PlayerController.instance != null)
            {
                foreach (Door d in _doors)
                {
                    if (!d.T.gameObject.activeInHierarchy) continue;       // not this scene's door
                    // The player's body in door space counts as walking through when within 0.6 m
                    // of the centre line (the opening is 1.45 m wide), 0.25 m either side of the
                    // door plane, and between 0.6 m below and 2.4 m above its base.
                    Vector3 on = d.T.InverseTransformPoint(PlayerController.instance.rb.position);
                    if ((Mathf.Abs(on.x) < 0.6f && Mathf.Abs(on.z) < 0.25f && on.y > -0.6f && on.y < 2.4f)   // walk through the opening
                        || (LookingAt(d.Center, 22f) && Pressed()))                             // or look at it + E
                    { _doorReadyAt = Time.time + 2f; d.Go(); break; }
                }
            }
            return InCinema;
        }

        // The truck's screen is the anchor the placed door spot is stored against.
        private Transform TruckAnchor()
        {
            // Cached after the first find; null while there is no truck screen, and then the door
            // falls back to the spawn-relative spot.
            if (_truckAnchor != null) return _truckAnchor;
            TruckScreenText ts = TruckScreenText.instance;
            return _truckAnchor = ts != null ? ts.transform : null;
        }

        // "x,y,z,yaw" in the truck anchor's own space
        private static bool ParseSpot(string s, out Vector3 p, out float yaw)
        {
            // Needs exactly four comma-separated numbers parsed with the invariant culture, so a
            // decimal point reads the same in every locale; NumberStyles.Float allows the spaces
            // PlaceTruckDoorHere writes after the commas. Example "1.20, 0.00, -3.50, 90" gives
            // (1.2, 0, −3.5) and yaw 90; any bad field returns false with zeros.
            p = Vector3.zero; yaw = 0;
            string[] f = (s ?? "").Split(',');
            if (f.Length != 4) return false;
            if (!(float.TryParse(f[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x) &&
                  float.TryParse(f[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y) &&
                  float.TryParse(f[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z) &&
                  float.TryParse(f[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float w))) return false;
            p = new Vector3(x, y, z); yaw = w; return true;
        }

        // A placed door rides the truck; without a placement the door stands at the
        // configured offset from the player's spawn spot.
        private bool TruckDoorPose(out Vector3 pos, out Quaternion rot)
        {
            // A parsed spot goes from truck-screen space to world space and its yaw is added to
            // the screen's, so the door moves with the truck. Otherwise TruckDoorOffset applies to
            // the spawn pose: x sideways, y forward, z added yaw, then 0.4 m back along the door's
            // facing. Default with spawn yaw 0: (−1.3, 0, 1.8), then 0.4 along +x, giving (−0.9,
            // 0, 1.8) facing −x.
            if (Net.CanControl) _truckSpot = REPOCinemaPlugin.TruckDoorSpot.Value ?? "";  // the controller reads its own config;
            Transform anchor = TruckAnchor();         // others keep the spot the host sent
            if (anchor != null && ParseSpot(_truckSpot, out Vector3 sp, out float sy))
            {
                pos = anchor.TransformPoint(sp);
                rot = Quaternion.Euler(0, anchor.eulerAngles.y + sy, 0);
                return true;
            }
            pos = SpawnPosRef(PlayerAvatar.instance);
            float yaw = SpawnRotRef(PlayerAvatar.instance).eulerAngles.y;
            // A zero spawn position means the spawn is not known yet, and no door is built.
            if (pos == Vector3.zero) { rot = Quaternion.identity; return false; }
            Vector3 off = TruckDoorOffset();
            rot = Quaternion.Euler(0, yaw + off.z, 0);
            // the door stands 0.4 m back from the offset spot
            pos += Quaternion.Euler(0, yaw, 0) * new Vector3(off.x, 0, off.y) - rot * Vector3.forward * 0.4f;
            return true;
        }

        // The owner's HUD button: store where the owner stands relative to the truck, the
        // door facing the owner. The others get it with the next VIP broadcast.
        private void PlaceTruckDoorHere()
        {
            // Stores the owner's position in truck-screen space and a yaw that turns the door
            // toward the owner: camera yaw + 180 − screen yaw, wrapped to 0–360, so camera 30° and
            // screen 90° give 120°. Written in invariant format with two decimals and whole
            // degrees; the new _truckSpot makes UpdateDoors rebuild the door here.
            PlaceTruckDoorRequested = false;
            Transform anchor = TruckAnchor();
            PlayerAvatar me = PlayerAvatar.instance;
            Camera cam = Camera.main;
            if (anchor == null || me == null || cam == null)
            { REPOCinemaPlugin.Log.LogWarning("Truck door: no truck here to place it in."); return; }
            Vector3 local = anchor.InverseTransformPoint(me.transform.position);
            float yaw = Mathf.Repeat(cam.transform.eulerAngles.y + 180f - anchor.eulerAngles.y, 360f);
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            REPOCinemaPlugin.TruckDoorSpot.Value = string.Format(inv, "{0:0.00}, {1:0.00}, {2:0.00}, {3:0}", local.x, local.y, local.z, yaw);
            _truckSpot = REPOCinemaPlugin.TruckDoorSpot.Value;   // the door here moves too
            _vipSentAt = 0;      // send with the next VIP broadcast right away
            REPOCinemaPlugin.Log.LogInfo("Truck door placed: " + REPOCinemaPlugin.TruckDoorSpot.Value);
        }

        /// <summary>
        /// Three invariant-culture numbers from config; any other shape falls back to the default.
        /// </summary>
        private static Vector3 TruckDoorOffset()
        {
            string[] f = (REPOCinemaPlugin.TruckDoor.Value ?? "").Split(',');
            if (f.Length == 3 && float.TryParse(f[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x) &&
                float.TryParse(f[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float y) &&
                float.TryParse(f[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z))
                return new Vector3(x, y, z);
            return new Vector3(-1.3f, 1.8f, -90f);                       // default: side offset, forward offset, yaw
        }

        /// <summary>
        /// The hint of the first active door whose centre the player looks at from within 2.6 m and
        /// 22°; OnGUI shows it.
        /// </summary>
        private string DoorHint()
        {
            foreach (Door d in _doors)
                if (d.T != null && d.T.gameObject.activeInHierarchy && LookingAt(d.Center)) return d.Hint;
            return null;
        }

        /// <summary>
        /// After a 0.5 s fade to black the move runs, only with a player controller present; the
        /// screen holds black 0.25 s, _moving clears, then it fades back in over 0.8 s. A failing
        /// move is logged and the fade still clears.
        /// </summary>
        private IEnumerator Move(Action move)             // fade, warp, settle
        {
            if (_moving) yield break;
            _moving = true;
            yield return FadeTo(1f, 0.5f);
            try { if (PlayerController.instance != null) move(); }
            catch (Exception e) { REPOCinemaPlugin.Log.LogError("Cinema door: " + e); }
            yield return new WaitForSecondsRealtime(0.25f);
            _moving = false;
            yield return FadeTo(0f, 0.8f);
        }

        /// <summary>
        /// Leaving from the welcome room stops its music and destroys it without Exit's teleport.
        /// The cinema is then rebuilt, the lighting switched, the player set 17 m toward −z from
        /// the centre and 0.2 m up, 2.5 m in front of the truck door, and the truck door hidden.
        /// </summary>
        private void GoCinema()
        {
            if (Inside)                                   // cinema door of the welcome room
            {
                if (_music != null) _music.Stop();
                Cleanup();
            }
            BuildCinema();
            InCinema = true;
            Brighten(true);
            Teleport(CinemaSpawn(), Quaternion.identity);
            if (_truckDoor != null) _truckDoor.SetActive(false);
            REPOCinemaPlugin.Log.LogInfo("Cinema room: entered.");
        }

        /// <summary>
        /// Returns to the avatar's spawn pose; when that reads as zero, the pose saved on
        /// welcome-room entry is used.
        /// </summary>
        private void GoTruck()
        {
            PlayerAvatar pa = PlayerAvatar.instance;
            Vector3 sp = pa != null ? SpawnPosRef(pa) : Vector3.zero;
            Quaternion sr = pa != null ? SpawnRotRef(pa) : Quaternion.identity;
            if (sp == Vector3.zero) { sp = _returnPos; sr = _returnRot; }   // local fallback
            CloseCinema(false);
            Teleport(sp, sr);
            REPOCinemaPlugin.Log.LogInfo("Cinema room: left to the truck.");
        }

        /// <summary>
        /// Lighting is restored before the flag drops and the root is destroyed; then the decor
        /// lists are forgotten and the truck door shown again.
        /// </summary>
        private void CloseCinema(bool levelChanged = false)
        {
            Brighten(false, levelChanged);
            InCinema = false;
            if (_cinema != null) UnityEngine.Object.Destroy(_cinema);
            _cinema = null;
            DropCinemaDecor();
            if (_truckDoor != null) _truckDoor.SetActive(true);   // back at the truck: cinema door again
        }

        private static Vector3 CinemaSpawn() => CinemaPos + new Vector3(0, 0.2f, -17f); // near the door to the truck

        /// <summary>
        /// Replaces any earlier cinema. _build is the root while building so Box, Cyl, Sign and
        /// Lamp parent there, and it returns to null at the end so later parts fall back to the
        /// welcome-room root. The floor's top is at 0, the walls' inner faces at 20 m and the
        /// ceiling's underside at 10 m.
        /// </summary>
        private void BuildCinema()
        {
            if (_cinema != null) UnityEngine.Object.Destroy(_cinema);
            _cinema = new GameObject("REPOCinema_CinemaRoom");
            UnityEngine.Object.DontDestroyOnLoad(_cinema);
            _cinema.hideFlags = HideFlags.HideAndDontSave;
            _cinema.transform.position = CinemaPos;
            _build = _cinema.transform;
            Material floor = Lit(new Color(0.06f, 0.06f, 0.09f));
            Material wall = Lit(new Color(0.05f, 0.05f, 0.1f));
            Material ceiling = Lit(new Color(0.01f, 0.01f, 0.03f));
            Box("Floor", new Vector3(0, -0.1f, 0), new Vector3(40, 0.2f, 40), floor, true);
            Box("Ceiling", new Vector3(0, 10.1f, 0), new Vector3(40, 0.2f, 40), ceiling, true);
            for (int n = 0; n < 4; n++)
            {
                Quaternion rot = Quaternion.Euler(0, n * 90, 0);
                GameObject w = Box("Wall", Vector3.zero, new Vector3(40, CinemaHeight, 0.2f), wall, true);
                w.transform.localPosition = rot * new Vector3(0, CinemaHeight / 2f, 20.1f);
                w.transform.localRotation = rot;
                GameObject strip = Box("Strip", Vector3.zero, new Vector3(40, 0.05f, 0.05f),
                    Glow(new Color(0.35f, 0.25f, 0.8f)), false);
                strip.transform.localPosition = rot * new Vector3(0, 0.1f, 19.95f);
                strip.transform.localRotation = rot;
            }

            // fill lights near the corners
            foreach (Vector3 p in new[] { new Vector3(-11, 8, -11), new Vector3(11, 8, -11),
                new Vector3(-11, 8, 11), new Vector3(11, 8, 11) })
            {
                Light l = new GameObject("Light").AddComponent<Light>();
                l.transform.SetParent(_cinema.transform, false);
                l.transform.localPosition = p;
                l.type = LightType.Point; l.range = 24f; l.intensity = 1.2f;
                l.color = new Color(0.6f, 0.55f, 1f);
                l.shadows = LightShadows.None;                  // no shadows: they cost frame rate
            }
            // two slanted spot lights from the ceiling, with soft shadows when enabled
            foreach (float kx in new float[] { -7f, 7f })
            {
                // Each spot hangs 7 m to one side and aims mostly down and toward the centre, such
                // as from x = −7 along (3.15, −10, 2); shadows follow the CinemaShadows setting,
                // and ForcePixel keeps these lights per-pixel.
                Light l = new GameObject("KeyLight").AddComponent<Light>();
                l.transform.SetParent(_cinema.transform, false);
                l.transform.localPosition = new Vector3(kx, 9.6f, -2f);
                l.transform.localRotation = Quaternion.LookRotation(
                    new Vector3(-kx * 0.45f, -10f, 2f));
                l.type = LightType.Spot; l.spotAngle = 75; l.range = 30f; l.intensity = 2.4f;
                l.color = new Color(1f, 0.9f, 0.85f);
                l.shadows = REPOCinemaPlugin.CinemaShadows.Value ? LightShadows.Soft : LightShadows.None;
                l.shadowStrength = 0.8f; l.shadowBias = 0.03f; l.shadowNormalBias = 0.3f;
                l.renderMode = LightRenderMode.ForcePixel;
            }
            // The cinema's truck door stands 0.5 m from the back wall turned 180°, with solid
            // posts; using it runs Move(GoTruck).
            MakeDoor(_cinema.transform, new Vector3(0, 0, -19.5f), 180, "TO TRUCK",
                new Color(1f, 0.6f, 0.2f), true, "Go to the truck", () => StartCoroutine(Move(GoTruck)));
            CinemaDecor();
            // Every light is recorded after the decor, door and lamp lights included, so the VIP
            // flash can warm them and set each back to its own colour.
            RememberRoomLights();
            _build = null;
        }

        // Two posts, a lintel, a glowing doorway panel and a sign with its light, all
        // parented to `parent`. The cinema-room door also gets a ticket scanner: using it
        // plays the scan before the move.
        private void MakeDoor(Transform parent, Vector3 at, float yaw, string label, Color color, bool solid, string hint, Action go)
        {
            // Parts are built with _build set to the door root, and the previous value is restored
            // at the end, so a door nests inside whichever room is being built. Posts at ±0.8 m,
            // 0.15 m wide, leave a 1.45 m gap that the glowing panel fills; solid gives posts and
            // lintel colliders. The Center point 1.2 m up is what LookingAt aims at.
            Transform prevBuild = _build;
            Transform doorT = new GameObject("Door_" + label).transform;
            doorT.SetParent(parent, false);
            doorT.localPosition = at;
            doorT.localRotation = Quaternion.Euler(0, yaw, 0);
            _build = doorT;
            Material metalMat = Lit(new Color(0.12f, 0.1f, 0.1f));
            Box("PostL", new Vector3(-0.8f, 1.25f, 0), new Vector3(0.15f, 2.5f, 0.3f), metalMat, solid);
            Box("PostR", new Vector3(0.8f, 1.25f, 0), new Vector3(0.15f, 2.5f, 0.3f), metalMat, solid);
            Box("Lintel", new Vector3(0, 2.55f, 0), new Vector3(1.75f, 0.15f, 0.3f), metalMat, solid);
            Material wayMat = Glow(color * 0.45f);
            Box("Doorway", new Vector3(0, 1.22f, 0.05f), new Vector3(1.45f, 2.44f, 0.02f), wayMat, false);   // glowing panel, no collider
            Box("SignBack", new Vector3(0, 3.05f, 0.06f), new Vector3(2.3f, 0.55f, 0.04f), Glow(new Color(0.04f, 0.03f, 0.06f)), false);
            GameObject signGo = new GameObject("Sign");
            signGo.transform.SetParent(doorT, false);
            signGo.transform.localPosition = new Vector3(0, 3.05f, 0);
            TextMesh sign = signGo.AddComponent<TextMesh>();
            sign.font = TextFont;
            sign.fontSize = 96;
            sign.characterSize = 0.021f;
            sign.richText = true;
            sign.fontStyle = FontStyle.Bold;
            sign.anchor = TextAnchor.MiddleCenter;
            sign.alignment = TextAlignment.Center;
            sign.text = "<color=#" + ColorUtility.ToHtmlStringRGB(Color.Lerp(color, Color.white, 0.55f)) + ">" + label + "</color>";
            signGo.GetComponent<MeshRenderer>().sharedMaterial = TextFont.material;
            Light signLight = new GameObject("SignLight").AddComponent<Light>();
            signLight.transform.SetParent(doorT, false);
            signLight.transform.localPosition = new Vector3(0, 3.05f, -0.7f);
            signLight.type = LightType.Point;
            signLight.range = 3.5f;
            signLight.intensity = 2.5f;
            signLight.color = color;
            signLight.shadows = LightShadows.None;
            Light glow = new GameObject("DoorLight").AddComponent<Light>();
            glow.transform.SetParent(doorT, false);
            glow.transform.localPosition = new Vector3(0, 1.2f, -0.8f);
            glow.type = LightType.Point;
            glow.range = 3f;
            glow.intensity = 1.2f;
            glow.color = color;
            glow.shadows = LightShadows.None;
            Transform centerPoint = new GameObject("Center").transform;
            centerPoint.SetParent(doorT, false);
            centerPoint.localPosition = new Vector3(0, 1.2f, 0);
            Door door = new Door { T = doorT, Center = centerPoint, Hint = hint, Go = go, Way = wayMat, Glow = glow, Base = color };
            // The label selects the ticket door: the action passed in is replaced by the ticket
            // gate and the hint changes, so both cinema-room doors pass the gate first.
            if (label == "CINEMA ROOM")
            {
                Box("Scanner", new Vector3(0.8f, 1.25f, -0.2f), new Vector3(0.2f, 0.3f, 0.12f),
                    Lit(new Color(0.1f, 0.1f, 0.12f)), false);
                Box("ScannerGlass", new Vector3(0.8f, 1.25f, -0.27f), new Vector3(0.14f, 0.2f, 0.01f),
                    Glow(new Color(0.2f, 0.5f, 1f)), false);
                door.Scanner = new GameObject("ScannerLight").AddComponent<Light>();
                door.Scanner.transform.SetParent(doorT, false);
                door.Scanner.transform.localPosition = new Vector3(0.8f, 1.25f, -0.5f);
                door.Scanner.type = LightType.Point; door.Scanner.range = 1.5f;
                door.Scanner.intensity = 1.5f; door.Scanner.color = new Color(0.2f, 0.5f, 1f);
                door.Scanner.shadows = LightShadows.None;
                door.Go = () => StartCoroutine(TicketGate(door));
                door.Hint = "Scan your ticket";
            }
            _doors.Add(door);
            _build = prevBuild;
        }

        private IEnumerator TicketGate(Door d)
        {
            // Holds _moving during the scan: a 1.3 s sweep, the beep, the door turning green, 0.8
            // s more. _moving must clear before Move(GoCinema), which returns at once while it is
            // set. Afterwards colours go back only if the door still exists; GoCinema destroys the
            // welcome room's door.
            if (_moving) yield break;
            _moving = true;
            CinemaController.ScanTicket(3.2f);
            PlayerController.instance?.InputDisable(1.6f);   // hold still
            yield return new WaitForSecondsRealtime(1.3f);   // let the scanner sweep
            Sfx(Beep());
            Color ok = new Color(0.2f, 1f, 0.4f);
            if (d.T != null)
            {
                SetGlow(d.Way, ok * 0.6f);
                if (d.Glow != null) { d.Glow.color = ok; d.Glow.intensity = 2.5f; }
                if (d.Scanner != null) d.Scanner.color = ok;
            }
            yield return new WaitForSecondsRealtime(0.8f);
            _moving = false;
            yield return Move(GoCinema);
            // back to the door's own colours
            if (d.T != null)
            {
                SetGlow(d.Way, d.Base * 0.45f);
                if (d.Glow != null) { d.Glow.color = d.Base; d.Glow.intensity = 1.2f; }
                if (d.Scanner != null) d.Scanner.color = new Color(0.2f, 0.5f, 1f);
            }
        }

        // ---- visitor boards and greetings ----

        private readonly HashSet<string> _inRoom = new HashSet<string>();
        /// <summary>
        /// Board pairs from the cube's two side faces: the left text lists who is in the room, the
        /// right one the top viewers.
        /// </summary>
        private readonly List<(TextMesh left, TextMesh right, Transform face)> _boards = new List<(TextMesh, TextMesh, Transform)>();

        // A VIP arriving: their name on the boards, the room lights warming for a couple
        // of seconds and a fanfare.
        private string _vipShowText = "";
        /// <summary>
        /// Every cinema light with its colour at build time, for the VIP flash to restore.
        /// </summary>
        private readonly List<(Light l, Color c)> _roomLights = new List<(Light, Color)>();
        /// <summary>
        /// Starts 10 s in the past so no flash plays before the first VIP arrives.
        /// </summary>
        private float _vipFlashAt = -10f;
        // every arrival updates the visits board; a first-timer gets a close-up on the
        // feed, a VIP also lights the room, plays a fanfare and shows on the boards
        private void OnArrive(string name, PlayerAvatar avatar, bool firstVisit)
        {
            // A VIP is a name in the host's VIP list, the last match giving the tag; their arrival
            // shows a 6 s greeting, flashes the lights, plays the fanfare only if this client is
            // in the cinema, and puts them on the feed. Anyone else gets the feed only on a first
            // visit.
            string tag = null;
            foreach ((string n, string l) in _vips) if (n == name) tag = l;
            float now = Time.unscaledTime;
            if (tag != null)
            {
                _vipShowUntil = now + 6f;
                _vipShowText = "<color=#FFD15A><b>VIP</b></color>\n<size=150><b>" + name + "</b></size>\n<color=#C9A2FF>" + tag + "</color>";
                _vipFlashAt = now;
                if (InCinema) Sfx(Fanfare());
                Spotlight(avatar, name, "<color=#FFD15A>★ VIP</color>");
            }
            else if (firstVisit) Spotlight(avatar, name, "<color=#5CFF8A>NEW GUEST</color>");
        }

        /// <summary>
        /// Forces a 6 s close-up over whatever is playing, with the given label in the caption;
        /// _fanTalking is false so talking does not extend it. Before the feed camera exists
        /// nothing happens.
        /// </summary>
        private void Spotlight(PlayerAvatar avatar, string name, string tag)
        {
            if (avatar == null || _feedCam == null) return;
            float t = Time.unscaledTime;
            _shot = Shot.Fan;
            _fanTarget = avatar;
            _fanName = name;
            _fanTag = tag;
            _fanTalking = false;
            _shotStart = t;
            _shotUntil = t + 6f;
            _shownAt[avatar] = t;
            Vector3 eye = avatar.transform.position + Vector3.up * 1.35f;
            _feedCam.transform.position = Clear(eye, eye + avatar.transform.forward * 2.3f, avatar.transform);
            _feedCam.transform.rotation = Quaternion.LookRotation(eye - _feedCam.transform.position);
        }

        /// <summary>
        /// The flash weight rises from 0 to 1 in 0.3 s, holds until 2 s, then falls to 0 at 2.6 s;
        /// at 2.3 s it is 0.5, halfway between each light's colour and warm amber. From 2.6 to 3 s
        /// the stored colours are set exactly. While the greeting lasts, left boards show the VIP
        /// text and right ones go blank.
        /// </summary>
        private void UpdateGreeting(Camera cam)
        {
            float since = Time.unscaledTime - _vipFlashAt;
            if (since < 2.6f)
            {
                float w = since < 0.3f ? since / 0.3f : since < 2f ? 1f : 1f - (since - 2f) / 0.6f;
                foreach ((Light l, Color c) in _roomLights)
                    if (l != null) l.color = Color.Lerp(c, new Color(1f, 0.78f, 0.3f), w);
            }
            else if (since < 3f)                                 // back to the saved colours
                foreach ((Light l, Color c) in _roomLights)
                    if (l != null) l.color = c;
            if (Time.unscaledTime < _vipShowUntil)
                foreach ((TextMesh left, TextMesh right, _) in _boards)
                { left.text = _vipShowText; right.text = ""; }
        }

        private void RememberRoomLights()
        {
            _roomLights.Clear();
            foreach (Light l in _cinema.GetComponentsInChildren<Light>(true))
                _roomLights.Add((l, l.color));
        }

        // cinema sounds, made as PCM at runtime (no asset files)
        private AudioSource _sfx;
        /// <summary>
        /// Each clip is generated once per process on first use and reused.
        /// </summary>
        private static AudioClip _beep, _fanfare;
        /// <summary>
        /// The source is added to this object on first use, non-spatial and routed to the game's
        /// sound mixer group when there is one; each clip plays at 0.6 volume.
        /// </summary>
        private void Sfx(AudioClip clip)
        {
            if (_sfx == null)
            {
                _sfx = gameObject.AddComponent<AudioSource>();
                _sfx.spatialBlend = 0f; _sfx.playOnAwake = false;
                if (AudioManager.instance != null) _sfx.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
            }
            _sfx.PlayOneShot(clip, 0.6f);
        }
        private static AudioClip Beep() => _beep != null ? _beep : (_beep = Tones("TicketBeep", new[] { 1320f, 0, 1760f }, 0.09f));
        private static AudioClip Fanfare() => _fanfare != null ? _fanfare : (_fanfare = Tones("VipFanfare", new[] { 523f, 659f, 784f, 1047f, 0, 784f, 1047f }, 0.14f));
        /// <summary>
        /// Mono at 44.1 kHz; each note gets 44100 × noteSeconds samples, so 0.09 s gives 3969 and
        /// the three-note beep 11907. Zero notes stay silent rests. Each note has a 5 ms linear
        /// attack (220.5 samples) and an exponential decay to e^−3 ≈ 5% at its end, plus a quieter
        /// second harmonic, with a peak of at most 0.45.
        /// </summary>
        private static AudioClip Tones(string name, float[] notes, float noteSeconds)
        {
            int per = (int)(44100 * noteSeconds);
            float[] d = new float[per * notes.Length];
            for (int n = 0; n < notes.Length; n++)
            {
                if (notes[n] <= 0f) continue;
                for (int i = 0; i < per; i++)
                {
                    float env = Mathf.Min(1f, i / 220.5f) * Mathf.Exp(-3f * i / per);
                    float ph = 2f * Mathf.PI * notes[n] * i / 44100f;
                    d[n * per + i] = (Mathf.Sin(ph) * 0.7f + Mathf.Sin(2 * ph) * 0.2f) * env * 0.5f;
                }
            }
            AudioClip c = AudioClip.Create(name, d.Length, 1, 44100, false);
            c.SetData(d, 0);
            return c;
        }

        // the feed screens, hidden while the feed camera renders
        private readonly List<Renderer> _feedRends = new List<Renderer>();

        /// <summary>
        /// The two feed faces: quad renderer, caption text and face transform.
        /// </summary>
        private readonly List<(Renderer rend, TextMesh cap, Transform face)> _feeds = new List<(Renderer, TextMesh, Transform)>();
        /// <summary>
        /// VIP name and tag pairs from ApplyVips, at most 12.
        /// </summary>
        private readonly List<(string name, string line)> _vips = new List<(string name, string line)>();

        // ---- welcome room ----

        private void Start()
        {
            // Subscribes to Net.ExtraEvent, so Net must be set before Start runs; then creates the
            // folder and writes a README once. File errors are only logged.
            Net.ExtraEvent += OnExtra;
            try
            {
                Directory.CreateDirectory(Folder);
                string readme = Path.Combine(Folder, "README.txt");
                if (!File.Exists(readme))
                    File.WriteAllText(readme, "REPO Cinema welcome room (owner)\r\n\r\nPictures (PNG or JPG, any size, 16:9 looks best):\r\n  front         - wall with \"Welcome <name> to <room> Room\" (the wall you face)\r\n  right, left   - side walls\r\n  back1, back2  - wall behind you\r\n  e.g. front.png, back2.jpg\r\n\r\nMusic: music.ogg, music.wav or music.mp3 (loops, max 8 MB).\r\nViewers don't need these files: the mod sends them from the owner when they join.\r\n");
            }
            catch (Exception e)
            {
                REPOCinemaPlugin.Log.LogWarning("Welcome room folder: " + e.Message);
            }
        }

        /// <summary>
        /// Leaving the Photon room drops all files received from the host. Doors and the cinema run
        /// first, and nothing else runs while in the cinema. Inside the welcome room it animates
        /// and handles music, MaxStay and falls. Outside, the room opens once per Photon room name
        /// in lobby, level or shop: non-controlling clients of an owner-hosted room wait black,
        /// then after 0.3 s of readiness ask the master client for files and enter.
        /// </summary>
        private void Update()
        {
            if (!Net.InRoom && (Received.Count > 0 || _receivedMusic != null))   // left the room: drop received files
            {
                foreach (Texture2D tex in Received.Values)
                    if (tex != null) UnityEngine.Object.Destroy(tex);
                Received.Clear();
                _receivedMusic = null;
                _clip = null;
                _parts.Clear();
            }
            PlayerAvatar avatar = PlayerAvatar.instance;
            PlayerController pc = PlayerController.instance;
            bool ready = Net.InRoom && avatar != null && pc != null && SpawnedRef(avatar) &&
                         LevelGenerator.Instance != null && LevelGenerator.Instance.Generated &&
                         GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main;
            if (UpdateDoors(ready)) return;
            // With the welcome room switched off and no preview running, a player still inside is
            // walked out.
            if (!REPOCinemaPlugin.WelcomeRoomEnabled.Value && !PreviewRequested && !(Inside && _previewing))
            {
                if (Inside && !_exiting) StartCoroutine(Exit());
                return;
            }
            if (Inside)
            {
                if (!ready || _root == null) { Abort("level changed"); return; }
                Animate();
                // The music toggles by looking at the button and pressing, or by M when neither
                // the panel nor chat is open; the setting itself flips, so it holds on later
                // visits.
                if (!_exiting && ((LookingAt(_musicButton, 22f) && Pressed()) ||
                    (!CinemaController.PanelOpen && !CinemaIdentity.ChatActive && Input.GetKeyDown(KeyCode.M))))
                {
                    REPOCinemaPlugin.WelcomeRoomMuted.Value = !REPOCinemaPlugin.WelcomeRoomMuted.Value;
                    if (_music != null) _music.mute = REPOCinemaPlugin.WelcomeRoomMuted.Value;
                    if (_musicButton != null) _musicButton.localPosition += Vector3.down * 0.03f;
                    _musicPressedAt = Time.time;
                }
                if (!_exiting && !_moving && Time.time - _enteredAt > MaxStay) StartCoroutine(Exit());
                if (!_exiting && pc.rb.position.y < _root.transform.position.y - 3f)   // fell out: back in
                    Teleport(RoomSpawn(), _root.transform.rotation);
                return;
            }
            // Cleared outside a Photon room so the next room's name counts as new and the welcome
            // room opens again.
            if (!PhotonNetwork.InRoom) _doneRoom = "";
            _spawnedFor = ready ? _spawnedFor + Time.deltaTime : 0f;
            if (PreviewRequested && ready)
            {
                Enter(avatar);
                PreviewRequested = false;
                return;
            }
            string room = PhotonNetwork.CurrentRoom?.Name ?? "";
            // Nothing happens until ready, for a room already done, in the lobby menu, or outside
            // lobby, level and shop; a black hold is released here.
            if (!ready || room == _doneRoom || SemiFunc.RunIsLobbyMenu() ||
                (!SemiFunc.RunIsLobby() && !SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop()))
            {
                if (_holdBlack) { _holdBlack = false; _fade = 0f; }
                return;
            }
            if (Net.HostIsOwner && !Net.CanControl && REPOCinemaPlugin.WelcomeRoomEnabled.Value)
            {
                _fade = 1f;                 // stay black until the room is built
                _holdBlack = true;
            }
            if (_spawnedFor < 0.3f) return;
            if (!Net.HostIsOwner) return;
            // The room counts as done even for the controlling client, which never enters here;
            // only clients without control ask the master client for files and enter.
            _doneRoom = room;
            if (Net.HostIsOwner && !Net.CanControl && PhotonNetwork.MasterClient != null)
                PhotonNetwork.RaiseEvent(AssetRequestEvent, null,
                    new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } }, SendOptions.SendReliable);
            if (Net.HostIsOwner && !Net.CanControl) Enter(avatar);
        }

        private void Enter(PlayerAvatar avatar)
        {
            _holdBlack = false;
            // Any exception while building is logged, the partial room destroyed and the screen
            // cleared.
            try { EnterRoom(avatar); }
            catch (Exception e)
            {
                REPOCinemaPlugin.Log.LogError("Welcome room failed: " + e);
                Cleanup();
                _fade = 0f;
            }
        }

        private void EnterRoom(PlayerAvatar avatar)
        {
            // The return point is the spawn pose, or the current body pose when the spawn reads as
            // zero. The room is built 250 m above it keeping only its yaw, the player set on the
            // carpet facing the front wall, and the screen fades in from black over 1.2 s while
            // music starts.
            _returnPos = SpawnPosRef(avatar);
            _returnRot = SpawnRotRef(avatar);
            if (_returnPos == Vector3.zero)
            {
                _returnPos = PlayerController.instance.rb.position;
                _returnRot = PlayerController.instance.transform.rotation;
            }
            Build(_returnPos + Vector3.up * Lift, Quaternion.Euler(0, _returnRot.eulerAngles.y, 0));
            Teleport(RoomSpawn(), _root.transform.rotation);
            Inside = true;
            _previewing = PreviewRequested;
            _exiting = false;
            _enteredAt = Time.time;
            _fade = 1f;
            StartCoroutine(FadeTo(0f, 1.2f));
            StartCoroutine(PlayMusic());
            REPOCinemaPlugin.Log.LogInfo("Welcome room: entered.");
        }

        /// <summary>
        /// 4.2 m back from the centre and 0.2 m up, on the red carpet with the doors ahead.
        /// </summary>
        private Vector3 RoomSpawn() => _root.transform.TransformPoint(new Vector3(0, 0.2f, -4.2f));

        /// <summary>
        /// Over 1.4 s the music fades out linearly and the screen darkens from 0.5 s on, reaching
        /// black at 1.4 s; then the player returns to the saved pose, the room is destroyed, and
        /// after 0.25 s the screen fades in over 1 s.
        /// </summary>
        private IEnumerator Exit()
        {
            _exiting = true;
            REPOCinemaPlugin.Log.LogInfo("Welcome room: leaving to the truck.");
            if (_button != null) _button.localPosition += Vector3.down * 0.06f;
            if (_buttonLight != null)
            {
                _buttonLight.intensity = 8f;
                _buttonLight.range = 12f;
                _buttonLight.color = Color.white;
            }
            float startVol = _music != null ? _music.volume : 0f;
            for (float t = 0; t < 1.4f; t += Time.unscaledDeltaTime)
            {
                if (_music != null) _music.volume = Mathf.Lerp(startVol, 0f, t / 1.4f);
                if (_button != null)
                    _button.localScale = new Vector3(0.35f, 0.06f, 0.35f) * (1f + Mathf.Sin(t * 20f) * 0.08f);
                _fade = Mathf.Clamp01((t - 0.5f) / 0.9f);
                yield return null;
            }
            _fade = 1f;
            if (PlayerController.instance != null) Teleport(_returnPos, _returnRot);
            Cleanup();
            yield return new WaitForSecondsRealtime(0.25f);
            yield return FadeTo(0f, 1f);
        }

        /// <summary>
        /// Closes at once, without a teleport or a fade.
        /// </summary>
        private void Abort(string why)
        {
            REPOCinemaPlugin.Log.LogInfo("Welcome room closed: " + why + ".");
            Cleanup();
            _fade = 0f;
        }

        private void Cleanup()
        {
            // Destroying the root takes every part, door and the music source with it; the doors
            // leave _doors on the next UpdateDoors. Inside drops here, so a room destroyed by
            // GoCinema never sends the player back to the spawn.
            Inside = false;
            _exiting = false;
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _music = null;
            _button = null;
            _arrow = null;
            _buttonLight = null;
            _musicButton = null;
            _musicRend = null;
            _musicLabel = null;
            _signs.Clear();
            _candles.Clear();
            _bulbs.Clear();
            _picMats.Clear();
        }

        private IEnumerator FadeTo(float target, float seconds)
        {
            // Blends from the current _fade to the target over unscaled seconds and ends exactly
            // on the target.
            float start = _fade;
            for (float t = 0; t < seconds; t += Time.unscaledDeltaTime)
            {
                _fade = Mathf.Lerp(start, target, t / seconds);
                yield return null;
            }
            _fade = target;
        }

        private static void Teleport(Vector3 pos, Quaternion rot)
        {
            // Needs a PlayerController. The controller and the avatar both get the position,
            // rotation and zero velocity on transform and rigidbody alike, and the camera aim is
            // set to the new rotation.
            PlayerController pc = PlayerController.instance;
            pc.transform.position = pos;
            pc.transform.rotation = rot;
            pc.rb.position = pos;
            pc.rb.rotation = rot;
            pc.rb.velocity = Vector3.zero;
            PlayerAvatar avatar = PlayerAvatar.instance;
            if (avatar != null)
            {
                Rigidbody rb = AvatarRbRef(avatar);
                if (rb != null)
                {
                    rb.position = pos;
                    rb.rotation = rot;
                    rb.velocity = Vector3.zero;
                }
                avatar.transform.position = pos;
                avatar.transform.rotation = rot;
            }
            if (CameraAim.Instance != null) CameraAim.Instance.SetPlayerAim(rot, true);
        }

        /// <summary>
        /// Interact or left click, ignored while the panel or chat is open.
        /// </summary>
        private static bool Pressed() =>
            !CinemaController.PanelOpen && !CinemaIdentity.ChatActive &&
            (SemiFunc.InputDown(InputKey.Interact) || Input.GetMouseButtonDown(0));

        private static bool LookingAt(Transform target, float angle = 22f)
        {
            // Within 2.6 m and less than the given angle off the camera's forward direction; a
            // null target or no main camera gives false.
            Camera cam = Camera.main;
            if (cam == null || target == null) return false;
            Vector3 to = target.position - cam.transform.position;
            return to.magnitude < 2.6f && Vector3.Angle(cam.transform.forward, to) < angle;
        }

        // ---- text ----
        private readonly List<(TextMesh, string, float)> _signs = new List<(TextMesh, string, float)>();
        /// <summary>
        /// Each candle light with a random noise seed for its flicker; at most ten are kept.
        /// </summary>
        private readonly List<(Light, float)> _candles = new List<(Light, float)>();
        /// <summary>
        /// Bulb renderer and colour phase, (wall × 12 + bulb) × 0.13.
        /// </summary>
        private readonly List<(Renderer, float)> _bulbs = new List<(Renderer, float)>();
        /// <summary>
        /// Picture materials by key, so a picture received while inside goes onto its wall at once.
        /// </summary>
        private readonly Dictionary<string, Material> _picMats = new Dictionary<string, Material>();
        private static UnityEngine.Font _font;
        /// <summary>
        /// Unity's built-in legacy font, looked up once and cached; every TextMesh here uses its
        /// material.
        /// </summary>
        private static UnityEngine.Font TextFont => _font = _font != null ? _font :
            Resources.GetBuiltinResource<UnityEngine.Font>("LegacyRuntime.ttf");

        // ---- build ----
        private void Build(Vector3 pos, Quaternion rot)
        {
            // Destroys any earlier room first. The room is 12 m square and 5 m tall: walls centred
            // at ±6.1 m and 0.2 m thick leave inner faces at ±6 m, with the floor's top at 0 and
            // the ceiling's underside at 5 m.
            Cleanup();
            _root = new GameObject("REPOCinema_WelcomeRoom");
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _root.hideFlags = HideFlags.HideAndDontSave;
            _root.transform.SetPositionAndRotation(pos, rot);
            Material wood = Lit(new Color(0.28f, 0.14f, 0.07f));
            Material crimson = Lit(new Color(0.35f, 0.06f, 0.08f));
            Material ceiling = Lit(new Color(0.08f, 0.05f, 0.04f));
            Material gold = Glow(new Color(0.9f, 0.65f, 0.15f));
            Box("Floor", new Vector3(0, -0.1f, 0), new Vector3(12, 0.2f, 12), wood, true);
            Box("Ceiling", new Vector3(0, 5.1f, 0), new Vector3(12, 0.2f, 12), ceiling, true);
            Box("WallFront", new Vector3(0, 2.5f, 6.1f), new Vector3(12, Height, 0.2f), crimson, true);
            Box("WallBack", new Vector3(0, 2.5f, -6.1f), new Vector3(12, Height, 0.2f), crimson, true);
            Box("WallRight", new Vector3(6.1f, 2.5f, 0), new Vector3(0.2f, Height, 12), crimson, true);
            Box("WallLeft", new Vector3(-6.1f, 2.5f, 0), new Vector3(0.2f, Height, 12), crimson, true);

            // a wood panel along the bottom of each wall
            for (int w = 0; w < 4; w++)
            {
                Quaternion rotW = Quaternion.Euler(0, w * 90, 0);
                GameObject panel = Box("Panel", Vector3.zero, new Vector3(12, 1, 0.06f), wood, false);
                panel.transform.localPosition = rotW * new Vector3(0, 0.5f, 5.97f);
                panel.transform.localRotation = rotW;
            }

            string room = REPOCinemaPlugin.RoomName.Value;
            string front = REPOCinemaPlugin.WelcomeRoomFront.Value;
            if (front == "Welcome {name} to {room} Room") front = "{room} Room";   // old default: the single front card is just the room name
            // {name} becomes the cleaned local name and {room} the configured room name.
            string line = front.Replace("{name}", Clean(CinemaController.LocalName())).Replace("{room}", room);
            // Walls are chosen by yaw: 0 is the front wall the player faces on arrival, 90 right,
            // 180 behind, 270 left.
            Wall(new[] { "front" }, 0, line, gold);                       // the wall you face
            Wall(new[] { "right" }, 90, REPOCinemaPlugin.WelcomeRoomRight.Value, gold);
            Wall(new[] { "back1", "back2" }, 180, REPOCinemaPlugin.WelcomeRoomBack.Value, gold);
            Wall(new[] { "left" }, 270, REPOCinemaPlugin.WelcomeRoomLeft.Value, gold);
            Lighting();
            Furniture(wood, ceiling);
            Button();
            RedCarpet();

            _music = _root.AddComponent<AudioSource>();
            _music.loop = true;
            _music.spatialBlend = 0f;                       // heard everywhere in the room
            _music.playOnAwake = false;
            if (AudioManager.instance != null)              // keep its volume under the game options
                _music.outputAudioMixerGroup = AudioManager.instance.MusicMasterGroup;
        }

        // One wall: one framed picture (two smaller ones for two keys) and a sign above.
        private void Wall(string[] keys, float yaw, string line, Material frame)
        {
            // One key gets a 5.4 × 3.1 m picture 2.35 m up; two keys get 3.1 × 1.75 m pictures 2.6
            // m either side of centre, 2.2 m up. Frame, picture and sign sit 3, 7 and 12 cm off
            // the wall so they layer toward the room.
            Quaternion rot = Quaternion.Euler(0, yaw, 0);
            bool full = keys.Length == 1;
            Vector2 size = full ? new Vector2(5.4f, 3.1f) : new Vector2(3.1f, 1.75f);
            float centre = full ? 2.35f : 2.2f;
            for (int i = 0; i < keys.Length; i++)
            {
                float spread = full ? 0f : (i == 0 ? -2.6f : 2.6f);
                GameObject fr = Box("Frame", Vector3.zero, new Vector3(size.x + 0.2f, size.y + 0.2f, 0.05f), frame, false);
                fr.transform.localPosition = rot * new Vector3(spread, centre, 5.97f);
                fr.transform.localRotation = rot;
                GameObject flat = GameObject.CreatePrimitive(PrimitiveType.Quad);
                UnityEngine.Object.Destroy(flat.GetComponent<Collider>());
                flat.transform.SetParent(_root.transform, false);
                flat.transform.localPosition = rot * new Vector3(spread, centre, 5.93f);
                flat.transform.localRotation = rot;
                flat.transform.localScale = new Vector3(size.x, size.y, 1f);
                Material mat = Glow(Color.white);
                // A received picture wins, then a file in the folder, then a generated gradient.
                Texture2D tex = Picture(keys[i]);
                SetTex(mat, tex != null ? tex : Placeholder(yaw, i));
                flat.GetComponent<Renderer>().sharedMaterial = mat;
                _picMats[keys[i]] = mat;
            }
            GameObject tg = new GameObject("Sign");
            tg.transform.SetParent(_root.transform, false);
            tg.transform.localPosition = rot * new Vector3(0, full ? 4.3f : 3.95f, 5.88f);
            tg.transform.localRotation = rot;
            TextMesh t = tg.AddComponent<TextMesh>();
            t.font = TextFont;
            t.fontSize = 96;
            t.characterSize = 0.045f;
            t.richText = true;
            t.anchor = TextAnchor.MiddleCenter;
            t.alignment = TextAlignment.Center;
            t.fontStyle = FontStyle.Bold;
            tg.GetComponent<MeshRenderer>().sharedMaterial = TextFont.material;
            string clean = Clean(line);
            // Lines over 30 characters shrink: 45 characters give 0.045 × 30 / 45 = 0.03.
            if (clean.Length > 30) t.characterSize *= 30f / clean.Length;   // fit a long line
            // The side value is yaw / 90, 0 to 3, used by Animate as this wall's phase.
            _signs.Add((t, clean, yaw / 90f));
        }

        private void Lighting()
        {
            // Two warm lamps under the ceiling, then twelve bulbs per wall from −5.5 to 5.5 m
            // whose sag repeats every four: 0, about 0.18, 0.25, about 0.18 m.
            foreach (Vector3 p in new[] { new Vector3(-2.5f, 4.6f, 0), new Vector3(2.5f, 4.6f, 0) })
            {
                Light l = new GameObject("Lamp").AddComponent<Light>();
                l.transform.SetParent(_root.transform, false);
                l.transform.localPosition = p;
                l.type = LightType.Point; l.range = 9; l.intensity = 1.6f;
                l.color = new Color(1f, 0.72f, 0.45f);
            }
            Material bulb = Glow(Color.white);
            for (int w = 0; w < 4; w++)                                   // bulb string along each ceiling edge
            {
                Quaternion rot = Quaternion.Euler(0, w * 90, 0);
                for (int b = 0; b <= 11; b++)
                {
                    float along = -5.5f + b;
                    float sag = Mathf.Sin((b % 4) / 4f * Mathf.PI) * 0.25f;
                    GameObject bulbGo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    UnityEngine.Object.Destroy(bulbGo.GetComponent<Collider>());
                    bulbGo.transform.SetParent(_root.transform, false);
                    bulbGo.transform.localPosition = rot * new Vector3(along, 4.7f - sag, 5.75f);
                    bulbGo.transform.localScale = Vector3.one * 0.12f;
                    Renderer r = bulbGo.GetComponent<Renderer>();
                    // Reading Renderer.material in Animate gives each bulb its own copy of this
                    // material, so each can take its own colour.
                    r.material = bulb;
                    _bulbs.Add((r, (w * 12 + b) * 0.13f));
                }
            }
        }

        private void Furniture(Material wood, Material ceiling)
        {
            // Four round tables at (±3.4, ±2.2) with a chair each side turned toward the table and
            // a candle on top; three candles on the bar; three rising candles in each corner. Of
            // the 19 candles only the first ten get lights: 4 on tables, 3 on the bar and the
            // first corner's three.
            Material candleMat = Lit(new Color(0.95f, 0.9f, 0.8f));
            Material flame = Glow(new Color(1f, 0.6f, 0.15f));
            Material cloth = Lit(new Color(0.15f, 0.02f, 0.03f));
            foreach (Vector2 t in new[] { new Vector2(-3.4f, 2.2f), new Vector2(3.4f, 2.2f),
                new Vector2(-3.4f, -2.2f), new Vector2(3.4f, -2.2f) })
            {
                Vector3 p = new Vector3(t.x, 0, t.y);
                Cyl("TableLeg", p + new Vector3(0, 0.38f, 0), new Vector3(0.12f, 0.38f, 0.12f), ceiling, true);
                Cyl("TableTop", p + new Vector3(0, 0.78f, 0), new Vector3(1.1f, 0.03f, 1.1f), cloth, true);
                for (int s = -1; s <= 1; s += 2)        // two chairs each
                    Chair(p + new Vector3(s * 0.95f, 0, 0), s > 0 ? -90 : 90, wood);
                Candle(p + new Vector3(0, 0.81f, 0), candleMat, flame);
            }

            Box("Bar", new Vector3(0, 0.55f, -5.4f), new Vector3(5, 1.1f, 0.7f), wood, true);
            Box("BarTop", new Vector3(0, 1.12f, -5.4f), new Vector3(5.2f, 0.05f, 0.85f), ceiling, false);
            for (int b = 0; b < 3; b++) Candle(new Vector3(-2f + b * 2f, 1.15f, -5.4f), candleMat, flame);

            // three candles of rising height in each corner
            foreach (Vector2 dir in new[] { new Vector2(1, 1), new Vector2(-1, 1), new Vector2(1, -1), new Vector2(-1, -1) })
                for (int i = 0; i < 3; i++)
                    Candle(new Vector3(dir.x * 5.5f - dir.x * i * 0.18f, 0, dir.y * 5.5f - (i == 2 ? dir.y * 0.2f : 0)),
                        candleMat, flame, 0.3f + i * 0.12f);
        }

        private void Chair(Vector3 at, float yaw, Material m)
        {
            // Seat, back and four legs, all offsets turned by yaw; only the seat has a collider.
            Quaternion rot = Quaternion.Euler(0, yaw, 0);
            Box("Seat", at + new Vector3(0, 0.45f, 0), new Vector3(0.45f, 0.06f, 0.45f), m, true).transform.localRotation = rot;
            Box("Back", at + rot * new Vector3(0, 0.75f, -0.21f), new Vector3(0.45f, 0.6f, 0.05f), m, false).transform.localRotation = rot;
            foreach (Vector3 leg in new[] { new Vector3(-0.19f, 0, -0.19f), new Vector3(0.19f, 0, -0.19f),
                new Vector3(-0.19f, 0, 0.19f), new Vector3(0.19f, 0, 0.19f) })
                Box("Leg", at + rot * leg + new Vector3(0, 0.22f, 0), new Vector3(0.04f, 0.44f, 0.04f), m, false);
        }

        private void Candle(Vector3 at, Material wax, Material flame, float height = 0.18f)
        {
            // A wax cylinder of the given height with a stretched flame sphere on top; the light
            // sits 15 cm above the wax top.
            Cyl("Candle", at + new Vector3(0, height / 2f, 0), new Vector3(0.06f, height / 2f, 0.06f), wax, false);
            GameObject f = GameObject.CreatePrimitive(PrimitiveType.Sphere);   // flame
            UnityEngine.Object.Destroy(f.GetComponent<Collider>());
            f.transform.SetParent(_root.transform, false);
            f.transform.localPosition = at + new Vector3(0, height + 0.035f, 0);
            f.transform.localScale = new Vector3(0.035f, 0.06f, 0.035f);
            f.GetComponent<Renderer>().sharedMaterial = flame;
            if (_candles.Count >= 10) return;   // only the first ten candles get a light

            Light l = new GameObject("CandleLight").AddComponent<Light>();
            l.transform.SetParent(_root.transform, false);
            l.transform.localPosition = at + new Vector3(0, height + 0.15f, 0);
            l.type = LightType.Point; l.range = 3.5f; l.intensity = 1.2f;
            l.color = new Color(1f, 0.6f, 0.25f);
            l.shadows = LightShadows.None;
            _candles.Add((l, UnityEngine.Random.value * 100));
        }

        private void Button()
        {
            // Both doors stand 1.4 m ahead of the centre, 1.9 m to each side, their signs reading
            // from the spawn side. The truck door runs Exit; MakeDoor gives the cinema door the
            // ticket gate instead of the action passed here. The music stand with its button and
            // label stands between them.
            Material standMat = Lit(new Color(0.25f, 0.25f, 0.28f));
            // door 1: back to the truck. door 2: to the cinema room.
            MakeDoor(_root.transform, new Vector3(-1.9f, 0, 1.4f), 0, "TO TRUCK",
                new Color(1f, 0.6f, 0.2f), true, "Go to the truck", () => StartCoroutine(Exit()));
            MakeDoor(_root.transform, new Vector3(1.9f, 0, 1.4f), 0, "CINEMA ROOM",
                new Color(0.55f, 0.35f, 1f), true, "Go to the cinema room", () => StartCoroutine(Move(GoCinema)));
            Cyl("MusicStand", new Vector3(0, 0.45f, 0.6f), new Vector3(0.35f, 0.45f, 0.35f), standMat, true);
            GameObject musicBtn = Cyl("MusicButton", new Vector3(0, 0.93f, 0.6f), Vector3.one, Glow(Color.green), false);
            musicBtn.transform.localScale = new Vector3(0.24f, 0.04f, 0.24f);
            _musicButton = musicBtn.transform;
            _musicRend = musicBtn.GetComponent<Renderer>();
            GameObject label = new GameObject("MusicLabel");
            label.transform.SetParent(_root.transform, false);
            label.transform.localPosition = new Vector3(0, 1.35f, 0.6f);
            label.transform.localRotation = Quaternion.identity;
            _musicLabel = label.AddComponent<TextMesh>();
            _musicLabel.font = TextFont;
            _musicLabel.fontSize = 80;
            _musicLabel.characterSize = 0.016f;
            _musicLabel.richText = true;
            _musicLabel.fontStyle = FontStyle.Bold;
            _musicLabel.anchor = TextAnchor.MiddleCenter;
            _musicLabel.alignment = TextAlignment.Center;
            label.GetComponent<MeshRenderer>().sharedMaterial = TextFont.material;
        }

        private void Animate()
        {
            // Runs every frame while inside: wall signs get a rainbow shifted per wall and a ±4%
            // pulse, candles flicker between 0.9 and 1.6 intensity, bulbs cycle hue, and the music
            // button shows its state.
            float tt = Time.time;
            foreach ((TextMesh t, string text, float side) in _signs)
            {
                if (side < 0)
                    t.text = "<color=#" + ColorUtility.ToHtmlStringRGB(Color.Lerp(Color.white,
                        new Color(1f, 0.3f, 0.3f), Mathf.PingPong(tt * 2f, 1f))) + ">" + text + "</color>";
                else
                {
                    t.text = Rainbow(text, tt * 0.35f + side * 0.25f);
                    float s = 1f + Mathf.Sin(tt * 1.6f + side) * 0.04f;
                    t.transform.localScale = new Vector3(s, s, s);
                }
            }
            foreach ((Light l, float seed) in _candles)
                l.intensity = 0.9f + Mathf.PerlinNoise(seed, tt * 6f) * 0.7f;
            foreach ((Renderer r, float seed) in _bulbs)
            {
                float hue = Mathf.Repeat(tt * 0.15f + seed * 0.3f, 1f);
                Color c = Color.HSVToRGB(hue, 0.8f, 1f) * (0.7f + Mathf.Sin(tt * 3f + seed * 8f) * 0.3f);
                SetGlow(r.material, c);
            }
            if (_musicButton != null)                 // pressed down for a moment, grey when off, pulsing green when on
            {
                // The button returns to rest 0.15 s after a press, shows grey when muted and
                // pulses green when on.
                bool off = REPOCinemaPlugin.WelcomeRoomMuted.Value;
                if (Time.time - _musicPressedAt > 0.15f) _musicButton.localPosition = new Vector3(0, 0.93f, 0.6f);
                SetGlow(_musicRend.material, off ? new Color(0.35f, 0.35f, 0.35f)
                    : Color.Lerp(new Color(0.1f, 0.8f, 0.2f), new Color(0.4f, 1f, 0.5f), Mathf.PingPong(tt, 1f)));
                _musicLabel.text = off ? "<color=#AAAAAA>MUSIC: OFF</color>\n<size=50>press to turn on</size>"
                    : "<color=#66FF88>MUSIC: ON</color>\n<size=50>press to turn off</size>";
            }
            if (_arrow != null)
                _arrow.localPosition = new Vector3(0, 1.75f + Mathf.Sin(tt * 4f) * 0.08f, 0.6f);
            if (_buttonLight != null && !_exiting)
                _buttonLight.intensity = 1.5f + Mathf.Sin(tt * 5f) * 1.0f;
            if (_button != null && !_exiting)         // slow spin
                _button.Rotate(0, 40 * Time.deltaTime, 0, Space.World);
        }

        // each letter its own hue, shifting along the line
        private static string Rainbow(string s, float shift)
        {
            // Hue steps 0.035 per character from the shift; spaces and newlines get no tag but
            // still advance the index. Example with shift 0.5: character 10 has hue 0.85.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length * 24);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == ' ' || s[i] == '\n') { sb.Append(s[i]); continue; }
                Color c = Color.HSVToRGB(Mathf.Repeat(shift + i * 0.035f, 1f), 0.65f, 1f);
                sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(c)).Append('>').Append(s[i]).Append("</color>");
            }
            return sb.ToString();
        }

        // red carpet from the spawn spot to the doors, with rope posts and the player's name
        private void RedCarpet()
        {
            // The carpet runs from z −5.6 to 0.15, from behind the spawn to the music stand; rope
            // posts at z −5, −3.4, −1.8 and −0.2 on each side carry a 4.8 m rope, and the welcome
            // line hangs 3.95 m up in line with the doors, with its own light.
            Material red = Lit(new Color(0.5f, 0.03f, 0.05f));
            Material gold = Glow(new Color(0.85f, 0.62f, 0.15f));
            Box("Carpet", new Vector3(0, 0.012f, -2.725f), new Vector3(1.6f, 0.02f, 5.75f), red, false);
            foreach (float x in new[] { -0.82f, 0.82f })
                Box("CarpetEdge", new Vector3(x, 0.015f, -2.725f), new Vector3(0.05f, 0.025f, 5.75f), gold, false);
            foreach (float x in new[] { -1.05f, 1.05f })
            {
                for (int i = 0; i < 4; i++)
                    Cyl("RopePost", new Vector3(x, 0.45f, -5f + i * 1.6f), new Vector3(0.07f, 0.45f, 0.07f), gold, false);
                Box("Rope", new Vector3(x, 0.82f, -2.6f), new Vector3(0.04f, 0.04f, 4.8f), red, false);
            }
            string name = Clean(CinemaController.LocalName());
            GameObject go = new GameObject("CarpetName");
            go.transform.SetParent(_root.transform, false);
            go.transform.localPosition = new Vector3(0, 3.95f, 1.4f);
            TextMesh t = go.AddComponent<TextMesh>();
            t.font = TextFont;
            t.fontSize = 96;
            t.characterSize = 0.03f;
            t.richText = true;
            t.fontStyle = FontStyle.Bold;
            t.anchor = TextAnchor.MiddleCenter;
            t.alignment = TextAlignment.Center;
            t.text = "<color=#FFFFFF>Welcome,</color> <color=#FFD15A>" + name + "</color>";
            go.GetComponent<MeshRenderer>().sharedMaterial = TextFont.material;
            Light l = new GameObject("CarpetNameLight").AddComponent<Light>();
            l.transform.SetParent(_root.transform, false);
            l.transform.localPosition = new Vector3(0, 3.95f, 0.6f);
            l.type = LightType.Point; l.range = 3.5f; l.intensity = 2f;
            l.color = new Color(1f, 0.8f, 0.4f);
            l.shadows = LightShadows.None;
        }

        // ---- pictures ----

        private static readonly string[] PictureKeys = { "front", "right", "left", "back1", "back2" };
        /// <summary>
        /// Textures received from the host by key; a newer one destroys the older, and Update
        /// destroys them all on leaving the Photon room.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> Received = new Dictionary<string, Texture2D>();

        private static Texture2D Picture(string key)
        {
            return Received.TryGetValue(key, out Texture2D t) ? t : LoadPicture(key);
        }

        // png/jpg in the config folder for this key, or null
        private static Texture2D LoadPicture(string name)
        {
            // Tries .png, .jpg and .jpeg in that order and returns the first that decodes; a read
            // error is logged and the next extension tried.
            foreach (string ext in new[] { ".png", ".jpg", ".jpeg" })
            {
                string f = Path.Combine(Folder, name + ext);
                if (!File.Exists(f)) continue;
                try
                {
                    Texture2D t = new Texture2D(2, 2);
                    if (ImageConversion.LoadImage(t, File.ReadAllBytes(f))) return t;
                }
                catch (Exception e)
                {
                    REPOCinemaPlugin.Log.LogWarning("Welcome room picture " + f + ": " + e.Message);
                }
            }
            return null;
        }

        // a colour gradient for a wall with no picture
        private static Texture2D Placeholder(float yaw, int i)
        {
            // A 64 × 36 gradient: hue starts at yaw / 360 plus 0.12 per index and shifts up to
            // 0.16 across the width, brightness rises from 0.25 at the bottom toward 0.6. Example:
            // yaw 90, index 0 starts at hue 0.25.
            const int W = 64, H = 36;
            Texture2D t = new Texture2D(W, H);
            float baseHue = Mathf.Repeat(yaw / 360f + i * 0.12f, 1f);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    t.SetPixel(x, y, Color.HSVToRGB(Mathf.Repeat(baseHue + x / 400f, 1f), 0.6f, 0.25f + y / (float)H * 0.35f));
            t.Apply();
            return t;
        }

        private IEnumerator PlayMusic()
        {
            // Loads once when no clip exists: music received from the host from the temp file with
            // its extension, otherwise the first of music.ogg, .wav and .mp3 in the folder,
            // through a file URI request. Playback starts at volume 0, muted per the setting, and
            // rises linearly to the configured volume over 2 s, stopping early if the room closes.
            if (_clip == null && !_clipLoading)
            {
                foreach ((string ext, AudioType type) in new[] {
                    (".ogg", AudioType.OGGVORBIS), (".wav", AudioType.WAV), (".mp3", AudioType.MPEG) })
                {
                    string path = _receivedMusic == null
                        ? Path.Combine(Folder, "music" + ext)
                        : Path.Combine(Path.GetTempPath(), "repocinema_welcome" + ext);
                    if (_receivedMusic != null && ext != _receivedMusic) continue;
                    if (!File.Exists(path)) continue;
                    _clipLoading = true;
                    using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
                    {
                        yield return req.SendWebRequest();
                        if (req.result == UnityWebRequest.Result.Success) _clip = DownloadHandlerAudioClip.GetContent(req);
                        else REPOCinemaPlugin.Log.LogWarning("Welcome room music: " + req.error);
                    }
                    _clipLoading = false;
                    break;
                }
            }
            // No clip, no source or leaving: nothing plays.
            if (_clip == null || _music == null || _exiting) yield break;
            // Music that is already playing isn't restarted; a newly received clip replaces it.
            if (_music.isPlaying && _music.clip == _clip) yield break;
            _music.clip = _clip;
            _music.mute = REPOCinemaPlugin.WelcomeRoomMuted.Value;
            _music.volume = 0;
            _music.Play();
            float target = REPOCinemaPlugin.WelcomeRoomMusicVolume.Value;
            for (float t = 0; t < 2f && _music != null && !_exiting; t += Time.unscaledDeltaTime)
            { _music.volume = target * t / 2f; yield return null; }
            if (_music != null && !_exiting) _music.volume = target;
        }

        // ---- sending the owner's files (controller side) ----

        public const byte AssetEvent = 184;
        /// <summary>
        /// VipEvent and these three codes are distinct, and OnExtra dispatches on them.
        /// </summary>
        public const byte AssetRequestEvent = 185;
        public const byte AssetAckEvent = 186;
        /// <summary>
        /// 32 KB chunks with six in flight allow at most 192 KB waiting per receiver; the receiver
        /// accepts at most 400 chunks per file, about 12.5 MB, above the 8 MB music cap.
        /// </summary>
        private const int ChunkSize = 32768;
        private const int Window = 6;
        /// <summary>
        /// Extension of music received from the host, such as ".ogg"; null makes PlayMusic read the
        /// config folder.
        /// </summary>
        private string _receivedMusic;
        /// <summary>
        /// Running transfers by actor; a request from an actor already being served is ignored.
        /// </summary>
        private readonly Dictionary<int, Transfer> _sendingTo = new Dictionary<int, Transfer>();
        /// <summary>
        /// Chunk arrays per key being assembled on the receiving side.
        /// </summary>
        private readonly Dictionary<string, byte[][]> _parts = new Dictionary<string, byte[][]>();

        private void OnAssetRequest(int actor)
        {
            // Answered only by the controlling client with the welcome room on; the files are
            // prepared at the first request and the same list serves every later one.
            if (!Net.CanControl || !REPOCinemaPlugin.WelcomeRoomEnabled.Value || _sendingTo.ContainsKey(actor)) return;
            if (_outgoing == null) _outgoing = PrepareAssets();
            if (_outgoing.Count > 0) StartCoroutine(SendAssets(actor));
        }

        // all outgoing files: pictures shrunk to at most 1280 wide and re-encoded as jpg,
        // the music file as it is, up to 8 MB
        private static List<(string key, byte[] data)> PrepareAssets()
        {
            // Pictures are shrunk and re-encoded as JPEG at quality 82; only the first music file
            // found is considered, and one over 8 MiB is left out with a warning.
            List<(string, byte[])> list = new List<(string, byte[])>();
            foreach (string key in PictureKeys)
            {
                Texture2D t = LoadPicture(key);
                if (t == null) continue;
                list.Add((key, Shrink(t, 1280).EncodeToJPG(82)));
            }
            foreach (string ext in new[] { ".ogg", ".wav", ".mp3" })
            {
                string f = Path.Combine(Folder, "music" + ext);
                if (!File.Exists(f)) continue;
                byte[] bytes = File.ReadAllBytes(f);
                if (bytes.Length <= 8 * 1024 * 1024) list.Add(("music" + ext, bytes));
                else REPOCinemaPlugin.Log.LogWarning("Welcome room music is over 8 MB; viewers won't get it.");
                break;
            }
            long total = 0; foreach ((_, byte[] b) in list) total += b.Length;
            REPOCinemaPlugin.Log.LogInfo("Welcome room assets ready: " + list.Count + " files, " + total / 1024 + " KB.");
            return list;
        }

        // a copy at most maxWidth wide
        private static Texture2D Shrink(Texture2D src, int maxWidth)
        {
            // Keeps the aspect ratio, so 1920 × 1080 becomes 1280 × 720. The source is blitted
            // into a temporary render texture and read back, and the previously active render
            // texture restored. A texture already narrow enough is returned itself.
            if (src.width <= maxWidth) return src;
            int w = maxWidth, h = Mathf.RoundToInt(src.height * (maxWidth / (float)src.width));
            RenderTexture rt = RenderTexture.GetTemporary(w, h);
            Graphics.Blit(src, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D copy = new Texture2D(w, h, TextureFormat.RGB24, false);
            copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            copy.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            return copy;
        }

        // Sends the files in chunks; at most Window chunks wait for an ack at a time. While
        // waiting, the transfer stops when no ack came for 15 s or the player left.
        private List<(string key, byte[] data)> _outgoing;

        private IEnumerator SendAssets(int actor)
        {
            // Files go out in list order, each as ceil(length / 32768) chunks: 70000 bytes make 3
            // chunks of 32768, 32768 and 4464. With six chunks waiting it checks every frame for
            // acks or a stall, and it finishes once the last chunk is sent, not when it is
            // acknowledged.
            Transfer t = new Transfer { LastAck = Time.unscaledTime };
            _sendingTo[actor] = t;
            RaiseEventOptions opts = new RaiseEventOptions { TargetActors = new[] { actor } };

            foreach ((string key, byte[] data) in _outgoing)
            {
                int total = (data.Length + ChunkSize - 1) / ChunkSize;
                for (int i = 0; i < total;)
                {
                    if (t.Inflight >= Window)
                    {
                        // give up if this person went quiet or left the room
                        if (Time.unscaledTime - t.LastAck > 15f || !Net.InRoom || PhotonNetwork.CurrentRoom?.GetPlayer(actor) == null)
                        { REPOCinemaPlugin.Log.LogInfo($"Welcome room transfer to actor {actor} stopped (no answer or left)."); _sendingTo.Remove(actor); yield break; }
                        yield return null;
                        continue;
                    }
                    int len = Mathf.Min(ChunkSize, data.Length - i * ChunkSize);
                    byte[] slice = new byte[len];
                    Buffer.BlockCopy(data, i * ChunkSize, slice, 0, len);
                    PhotonNetwork.RaiseEvent(AssetEvent, new object[] { key, i, total, slice }, opts, SendOptions.SendReliable);
                    t.Inflight++; i++;
                }
            }
            _sendingTo.Remove(actor);
            REPOCinemaPlugin.Log.LogInfo($"Welcome room assets sent to actor {actor}.");
        }

        // ---- receiving (viewer side) ----

        private string _doneRoom = "";
        /// <summary>
        /// Dispatches extra events by code. A chunk must come from the master client of an
        /// owner-hosted room, with a known key, 1 to 400 chunks, an index in range and at most
        /// 32768 bytes; each accepted chunk is acknowledged, even a repeat. A changed count for a
        /// key starts its array over, and once no slot is empty the file is joined and passed on.
        /// </summary>
        private void OnExtra(byte code, int sender, object data)
        {
            if (code == AssetRequestEvent) { OnAssetRequest(sender); return; }
            if (code == VipEvent) { OnVips(sender, data); return; }
            if (code == AssetAckEvent) { if (_sendingTo.TryGetValue(sender, out Transfer t)) { t.Inflight = Mathf.Max(0, t.Inflight - 1); t.LastAck = Time.unscaledTime; } return; }
            if (code != AssetEvent || !(data is object[] d) || d.Length != 4) return;
            if (!Net.HostIsOwner || PhotonNetwork.MasterClient == null ||
                sender != PhotonNetwork.MasterClient.ActorNumber) return;        // from the host only
            if (!(d[0] is string key) || !(d[1] is int i) || !(d[2] is int total) || !(d[3] is byte[] slice)) return;
            if (total <= 0 || total > 400 || i < 0 || i >= total || slice.Length > ChunkSize) return;
            if (Array.IndexOf(PictureKeys, key) < 0 && key != "music.ogg" && key != "music.wav" && key != "music.mp3") return;
            PhotonNetwork.RaiseEvent(AssetAckEvent, null,
                new RaiseEventOptions { TargetActors = new[] { sender } }, SendOptions.SendReliable); // keep the window moving
            if (!_parts.TryGetValue(key, out byte[][] parts) || parts.Length != total) _parts[key] = parts = new byte[total][];
            parts[i] = slice;
            foreach (byte[] p in parts) if (p == null) return;
            _parts.Remove(key);
            List<byte> all = new List<byte>();
            foreach (byte[] p in parts) all.AddRange(p);
            Complete(key, all.ToArray());
        }

        private void Complete(string key, byte[] data)
        {
            if (key.StartsWith("music."))
            {
                // "music.ogg".Substring(5) is ".ogg".
                string ext = key.Substring(5);              // keep the extension for AudioType
                if (ext != ".ogg" && ext != ".wav" && ext != ".mp3") return;
                // Written to the temp folder for PlayMusic; dropping the old clip makes the next
                // PlayMusic load this file, and one runs at once if the player is inside.
                try { File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "repocinema_welcome" + ext), data); }
                catch (Exception e) { REPOCinemaPlugin.Log.LogWarning("Welcome room music save: " + e.Message); return; }
                _receivedMusic = ext; _clip = null;
                if (Inside && !_exiting) StartCoroutine(PlayMusic());
                return;
            }
            if (Array.IndexOf(PictureKeys, key) < 0) return;
            // A decoded picture replaces any earlier one for the key and goes straight onto its
            // wall when that wall is built.
            Texture2D pic = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(pic, data)) { UnityEngine.Object.Destroy(pic); return; }
            if (Received.TryGetValue(key, out Texture2D old) && old != null) UnityEngine.Object.Destroy(old);
            Received[key] = pic;
            if (_picMats.TryGetValue(key, out Material mat)) SetTex(mat, pic);
        }

        // ---- parts and materials ----

        private GameObject Box(string name, Vector3 pos, Vector3 size, Material m, bool collide)
        {
            return Part(name, PrimitiveType.Cube, pos, size, m, collide);
        }

        private GameObject Cyl(string name, Vector3 pos, Vector3 size, Material m, bool collide)
        {
            return Part(name, PrimitiveType.Cylinder, pos, size, m, collide);
        }

        /// <summary>
        /// Parented under _build when set, otherwise under the welcome-room root, so one of them
        /// must exist; the primitive's collider is removed unless collide is true.
        /// </summary>
        private GameObject Part(string name, PrimitiveType type, Vector3 pos, Vector3 size, Material m, bool collide)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;
            if (!collide) UnityEngine.Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(_build != null ? _build : _root.transform, false);
            go.transform.localPosition = pos;
            go.transform.localScale = size;
            go.GetComponent<Renderer>().sharedMaterial = m;
            return go;
        }

        // plain lit surface with a soft gloss, for walls, furniture and ceiling
        private static Material Lit(Color c)
        {
            // Standard shader with glossiness 0.25.
            Material m = new Material(Shader.Find("Standard")) { color = c };
            m.SetFloat("_Glossiness", 0.25f);
            return m;
        }

        // unlit colour (a shader with a colour tint), or an emissive Standard material when no
        // such shader is found
        private static Material Glow(Color c)
        {
            // Takes the first of two tinted unlit shaders found; failing both, a black Standard
            // material whose emission carries the colour. SetGlow and SetTex handle both kinds.
            foreach (string shader in new[] { "UI/Default", "Sprites/Default" })
            {
                Shader s = Shader.Find(shader);
                if (s != null) return new Material(s) { color = c };
            }
            Material m = new Material(Shader.Find("Standard")) { color = Color.black };
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c);
            return m;
        }

        // set a glow material's colour
        private static void SetGlow(Material m, Color c)
        {
            // Sets the emission colour when emission is on, otherwise the main colour.
            if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION"))
                m.SetColor("_EmissionColor", c);
            else m.color = c;
        }

        // set a glow material's texture (main texture, and emission map when emissive)
        private static void SetTex(Material m, Texture tex)
        {
            // On an emissive material the texture also becomes the emission map with white
            // emission, so the picture shows at full brightness.
            m.mainTexture = tex;
            if (m.IsKeywordEnabled("_EMISSION"))
            { m.SetTexture("_EmissionMap", tex); m.SetColor("_EmissionColor", Color.white); }
        }

        // strip rich-text brackets from names and lines
        internal static string Clean(string s)
        {
            // Null becomes empty, and angle brackets are dropped so a name or line cannot open or
            // close rich-text tags in the text objects.
            return (s ?? "").Replace("<", "").Replace(">", "").Trim();
        }

        // the fade to black and the "[E]" hints
        private void OnGUI()
        {
            // The 1 × 1 black texture is made once and stretched over the screen at alpha _fade.
            // Hints are hidden during moves and exits; a door hint wins, and the music hint needs
            // a tighter 12° look.
            if (_fade > 0.001f)
            {
                if (_black == null)
                {
                    _black = new Texture2D(1, 1);
                    _black.SetPixel(0, 0, Color.black);
                    _black.Apply();
                }
                Color old = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, _fade);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _black);
                GUI.color = old;
            }
            if (_exiting || _moving) return;
            if (_hintStyle == null)
            {
                _hintStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter, richText = true };
                _hintStyle.normal.textColor = Color.white;
            }
            string hint = DoorHint();
            if (hint != null)
            {
                GUI.Label(new Rect(0, Screen.height * 0.6f, Screen.width, 40f), "<b>[E]</b>  " + hint, _hintStyle);
                return;
            }
            if (!Inside) return;
            if (LookingAt(_musicButton, 12f))
                GUI.Label(new Rect(0, Screen.height * 0.6f, Screen.width, 40f),
                    REPOCinemaPlugin.WelcomeRoomMuted.Value ? "<b>[E]</b>  Turn the music on" : "<b>[E]</b>  Turn the music off", _hintStyle);
        }
    }
}
