/*
 * Serves as the BepInEx plugin entry point. Awake binds every setting to a static ConfigEntry
 * field so that other cinema components can read settings through this class. It then builds one
 * hidden, persistent GameObject carrying all the cinema components and hands them references to
 * one another. Finally it routes every scene load to the playback component and logs the
 * environment. The static fields stay null until Awake has run.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using REPOCinema.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace REPOCinema
{
    [BepInPlugin(Guid, Name, Version)]
    public class REPOCinemaPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// These constants feed the BepInPlugin attribute. BepInEx names the plugin's config file
        /// after the Guid, so changing the Guid starts users on a fresh settings file.
        /// </summary>
        public const string Guid = "repocinema.prototype";
        public const string Name = "REPO Cinema";
        public const string Version = "0.10.24";
        /// <summary>
        /// Set to the plugin's logger at the start of Awake; null before then.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<KeyCode> PanelKey, ViewerMenuKey, PlaceKey, DroneKey;
        internal static ConfigEntry<float> Volume, StartDelay;
        internal static ConfigEntry<bool> CinemaMode, CinemaShadows;
        internal static ConfigEntry<int> StreamFps, StreamHeight, StreamJpegQuality;
        internal static ConfigEntry<bool> StreamAudio;
        internal static ConfigEntry<int> BackgroundFps;
        internal static ConfigEntry<int> CountdownSeconds, VoteSeconds;
        internal static ConfigEntry<bool> ShowReactions, ShowEmojiRain, CountdownBeep;
        internal static ConfigEntry<KeyCode> RemoteKey;
        /// <summary>
        /// The four reaction and vote key entries, created in Awake.
        /// </summary>
        static ConfigEntry<KeyCode>[] _audienceKeys;

        /// <summary>
        /// Indexes 0 to 3 return the bound key. An index of 4 or more, or a call before Awake has
        /// filled the array, returns KeyCode.None.
        /// </summary>
        internal static KeyCode AudienceKeys(int i)
        {
            return _audienceKeys == null || i >= _audienceKeys.Length ? KeyCode.None : _audienceKeys[i].Value;
        }
        internal static ConfigEntry<string> StreamCaptureMode;
        internal static ConfigEntry<bool> FloatSeats;
        internal static ConfigEntry<bool> ChatInvite;
        internal static ConfigEntry<string> InviteMessage;
        internal static ConfigEntry<string> RoomName, SpecialGuests;
        internal static ConfigEntry<string> TruckDoor;
        internal static ConfigEntry<string> TruckDoorSpot;
        internal static ConfigEntry<int> StreamUploadMbit;
        internal static ConfigEntry<bool> WelcomeEnabled;
        internal static ConfigEntry<bool> WelcomeRoomEnabled, WelcomeRoomMuted;
        internal static ConfigEntry<string> WelcomeRoomFront, WelcomeRoomRight, WelcomeRoomLeft, WelcomeRoomBack;
        internal static ConfigEntry<float> WelcomeRoomMusicVolume;

        void Awake()
        {
            Log = Logger;

            // Config.Bind returns the value already stored under this section and key, or writes
            // the default if there is none. Renaming a section or key therefore resets that
            // setting for existing users.
            PanelKey = Config.Bind("Controls", "PanelKey", KeyCode.Insert, "Host: open/close the cinema control panel.");
            ViewerMenuKey = Config.Bind("Controls", "ViewerMenuKey", KeyCode.F3, "Viewers and helpers: open/close your cinema menu (F1-F10, also changeable in the menu).");
            DroneKey = Config.Bind("Controls", "DroneKey", KeyCode.F2, "Everyone: drone camera on/off (fly the camera without your character). F1-F10, also changeable in the menu.");
            PlaceKey = Config.Bind("Controls", "PlaceKey", KeyCode.Home, "Host only: place the television in front of you.");
            // The AcceptableValueRange makes BepInEx keep Volume within 0 to 5.
            Volume = Config.Bind("Audio", "Volume", 1f, new ConfigDescription("Local volume (1 = 100%, up to 5 = 500%).", new AcceptableValueRange<float>(0f, 5f)));
            CinemaMode = Config.Bind("Video", "CinemaMode", true, "While a video plays within 25 m: full screen resolution and no game post-processing (grain, bloom, vignette, colour grading...). Local only; costs GPU time.");
            CinemaShadows = Config.Bind("Video", "CinemaShadows", false, "Soft shadows from the cinema room's key lights. Local only; costs GPU time.");
            // The frame rate is limited to 10 to 60.
            StreamFps = Config.Bind("Stream", "FramesPerSecond", 30, new ConfigDescription("Host only: live-stream frame rate.", new AcceptableValueRange<int>(10, 60)));
            // The AcceptableValueList limits Height to the five listed values.
            StreamHeight = Config.Bind("Stream", "Height", 540, new ConfigDescription(
                "Host only: live-stream height in pixels (16:9). 540 = light, 720 = sharper, 1080 = Full HD, 1440 = 2K (heavy: more upload per viewer).",
                new AcceptableValueList<int>(360, 540, 720, 1080, 1440)));
            // Quality is kept within 30 to 95.
            StreamJpegQuality = Config.Bind("Stream", "JpegQuality", 70,
                new ConfigDescription("Host only: JPEG quality per frame. Higher = sharper but more upload per viewer.", new AcceptableValueRange<int>(30, 95)));
            // Accepts 0 to 120, where 0 turns the cap off.
            BackgroundFps = Config.Bind("Video", "BackgroundFps", 30,
                new ConfigDescription("While a show runs and the game is in the background, cap its frame rate (keeps the PC responsive). 0 = no cap.",
                    new AcceptableValueRange<int>(0, 120)));
            // Accepts 5 to 500 Mbit/s, shared across all viewers rather than given to each.
            StreamUploadMbit = Config.Bind("Stream", "UploadMbit", 50,
                new ConfigDescription("Host only: upload for the live stream, shared between all viewers (Mbit/s). Keep it well under your real upload speed: a full line drops the whole lobby.",
                    new AcceptableValueRange<int>(5, 500)));
            StreamAudio = Config.Bind("Stream", "Audio", true, "Host only: also stream the sound of the streamed window's app (not the game's own sounds). Needs Windows 10 2004+ / 11.");
            // The value list restricts the mode to exactly these three strings.
            StreamCaptureMode = Config.Bind("Stream", "CaptureMode", "Auto",
                new ConfigDescription("Auto = copy from the screen while the window is in front (light), PrintWindow while it is behind the game. Window = always PrintWindow (heavier, can make the desktop stutter). Screen = always copy from the screen (window must stay visible, e.g. on a second monitor).",
                    new AcceptableValueList<string>("Auto", "Window", "Screen")));
            FloatSeats = Config.Bind("Video", "FloatToScreen", true, "Inside the float zone in front of a playing screen: hold Space to rise, Ctrl to descend. Leaving the zone drops you.");
            ChatInvite = Config.Bind("Invite", "ChatInvite", false, "Host only: post a short chat line for players without the mod when a show starts or they join (max once a minute).");
            InviteMessage = Config.Bind("Invite", "Message", "Get REPO Cinema on Thunderstore to watch the TV!", "Chat line sent to invite players without the mod. Max 50 characters (game chat limit); the game reads chat aloud.");
            WelcomeEnabled = Config.Bind("Welcome", "Enabled", false, "Host only: greet everyone who joins (with or without the mod) in chat, before the cinema invite.");
            RoomName = Config.Bind("Welcome", "RoomName", "Cinema", "Shown as: Welcome to <RoomName> Room");
            TruckDoor = Config.Bind("WelcomeRoom", "TruckDoor", "-1.3, 1.8, -90",
                "Where the CINEMA ROOM door stands in the truck, from the truck spawn: metres right (negative = left), metres forward, turn in degrees.");
            // A stored value that equals "-1.3,1.8,90" once spaces are removed is rewritten to the
            // default with a -90 turn. Any other custom value is kept.
            if (TruckDoor.Value.Replace(" ", "") == "-1.3,1.8,90") TruckDoor.Value = "-1.3, 1.8, -90";
            TruckDoorSpot = Config.Bind("WelcomeRoom", "TruckDoorSpot", "",
                "Host: where the truck's CINEMA ROOM door stands, relative to the truck (set it with the panel's \"Put the truck door here\" button). Sent to everyone.");
            SpecialGuests = Config.Bind("Welcome", "SpecialGuests", "", "Host only: players with a special title on their welcome ticket. Format: SteamID=Title; SteamID=Title  (e.g. 76561198000000000=VIP; 76561198000000001=Co-Host)");
            WelcomeRoomEnabled = Config.Bind("WelcomeRoom", "Enabled", true, "Modded players joining a cinema host's lobby start in a welcome room, with doors to the truck and the cinema room.");
            WelcomeRoomFront = Config.Bind("WelcomeRoom", "FrontText", "Welcome {name} to {room} Room", "Line above the wall you face. {name} = the player's Steam name, {room} = RoomName.");
            WelcomeRoomRight = Config.Bind("WelcomeRoom", "RightText", "Cinema for MOVIES and Series", "Line above the right wall.");
            WelcomeRoomLeft = Config.Bind("WelcomeRoom", "LeftText", "Don`t Break The Rules", "Line above the left wall.");
            WelcomeRoomBack = Config.Bind("WelcomeRoom", "BackText", "I hope you Enjoy my Room", "Line above the wall behind you.");
            WelcomeRoomMuted = Config.Bind("WelcomeRoom", "MusicMuted", false, "Welcome room music off on this PC (toggle with M inside the room).");
            WelcomeRoomMusicVolume = Config.Bind("WelcomeRoom", "MusicVolume", 0.6f, new ConfigDescription("Welcome room music volume (file: music.ogg/.wav/.mp3).", new AcceptableValueRange<float>(0f, 1f)));
            // The countdown accepts 0 to 30 seconds, with 0 switching it off; votes accept 10 to
            // 120 seconds.
            CountdownSeconds = Config.Bind("Show", "CountdownSeconds", 10, new ConfigDescription("Host: on-screen countdown before a film or stream starts. 0 = off.", new AcceptableValueRange<int>(0, 30)));
            VoteSeconds = Config.Bind("Show", "VoteSeconds", 30, new ConfigDescription("Host: how long a film vote stays open.", new AcceptableValueRange<int>(10, 120)));
            ShowReactions = Config.Bind("Viewer", "ShowReactions", true, "Show other players' reactions on this screen.");
            ShowEmojiRain = Config.Bind("Viewer", "ShowEmojiRain", true, "Show emoji rain on this screen.");
            CountdownBeep = Config.Bind("Viewer", "CountdownBeep", true, "Play the countdown beeps on this PC.");
            RemoteKey = Config.Bind("Controls", "RemoteKey", KeyCode.Delete, "Host/helpers: take out or put away the in-game remote (Enter play/pause, Left/Right seek, Up/Down screen size).");
            // defaults[i] becomes the default for key AudienceKey(i+1). The count of four matches
            // the bound AudienceKeys checks.
            var defaults = new[] { KeyCode.LeftBracket, KeyCode.RightBracket, KeyCode.Semicolon, KeyCode.Quote };
            _audienceKeys = new ConfigEntry<KeyCode>[4];
            for (var i = 0; i < 4; i++)
                _audienceKeys[i] = Config.Bind("Controls", "AudienceKey" + (i + 1), defaults[i],
                    "Everyone: reaction " + (i + 1) + " (LOL, <3, WOW, GG) or vote option " + (i + 1) + ". Keys " + (i + 1) + " (number row) and Numpad " + (i + 1) + " also work.");
            StartDelay = Config.Bind("Sync", "StartDelaySeconds", 3f, "Delay before scheduled playback so all clients can prepare.");

            // A single GameObject hosts every cinema component. DontDestroyOnLoad keeps it across
            // scene loads, and HideAndDontSave hides it from the hierarchy and keeps it out of
            // saved scenes.
            var go = new GameObject("REPOCinema");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;

            // Unity runs an added component's Awake inside AddComponent, so the references
            // assigned right after each call are not yet set during that component's Awake. They
            // are in place by Start and later frames.
            var net = go.AddComponent<CinemaNetwork>();
            var playback = go.AddComponent<CinemaPlayback>();
            // The stream component is attached to playback before any other component receives the
            // playback reference.
            playback.Stream = go.AddComponent<CinemaStream>();
            go.AddComponent<CinemaFloat>().Playback = playback;
            go.AddComponent<CinemaDrone>().Net = net;
            var show = go.AddComponent<CinemaShow>();
            show.Net = net;
            show.Playback = playback;
            var invite = go.AddComponent<CinemaInvite>();
            invite.Net = net;
            invite.Playback = playback;
            // The controller receives net and playback through Init, but Show and Fun through
            // fields. Fun is assigned only after the fun component is created and wired.
            var controller = go.AddComponent<CinemaController>();
            controller.Init(net, playback);
            controller.Show = show;
            var fun = go.AddComponent<CinemaFun>();
            fun.Net = net;
            fun.Playback = playback;
            controller.Fun = fun;
            go.AddComponent<CinemaWelcome>().Net = net;
            go.AddComponent<CinemaLobbyRoom>().Net = net;

            // The scene and load mode are ignored, so OnSceneChanged runs on every scene load,
            // additive loads included.
            SceneManager.sceneLoaded += (scene, mode) => playback.OnSceneChanged();

            // Logged once, after all components are attached.
            CinemaDiagnostics.LogEnvironment();
        }
    }
}
