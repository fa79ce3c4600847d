// Stand-in for the game's classes: the driver that plays the game's part (sets up a level, adds players,
// keeps the chat lines and the input blocks, makes players talk).
using System;
using System.Collections.Generic;
using Photon.Pun;
using Steamworks;
using UnityEngine;

/// <summary>Driver: sets up what the game would have in a level, and reads back what the plugin did to it.</summary>
public static class GameDriver
{
    static readonly string[] Runs = { "Level", "Lobby", "Shop", "LobbyMenu" };
    static readonly List<GameObject> Made = new List<GameObject>();
    internal static string Run;

    /// <summary>Driver: every line given to ChatManager.ForceSendMessage.</summary>
    public static List<string> ChatLines { get; } = new List<string>();

    /// <summary>Driver: whether the game's chat box is open (ChatManager.chatActive).</summary>
    public static bool ChatActive
    {
        set { if (ChatManager.instance != null) ChatManager.instance.Active = value; }
    }

    /// <summary>Driver: the latest Time.time that InputManager's Disable* calls block the game's input until.</summary>
    public static float InputBlockedUntil { get; internal set; }

    /// <summary>Driver: no level (its objects destroyed at the end of the frame), no players, no chat lines.</summary>
    public static void Reset()
    {
        foreach (GameObject go in Made) UnityEngine.Object.Destroy(go);
        Made.Clear();
        PlayerAvatar.All.Clear();
        Run = null;
        lock (ChatLines) ChatLines.Clear();
        InputBlockedUntil = 0f;
        NetworkManager.instance = null;
        GameDirector.instance = null;
        LevelGenerator.Instance = null;
        ChatManager.instance = null;
        InputManager.instance = null;
        AudioManager.instance = null;
        CameraAim.Instance = null;
        RenderTextureMain.instance = null;
        PostProcessing.Instance = null;
        TruckScreenText.instance = null;
        PlayerController.instance = null;
        PlayerAvatar.instance = null;
    }

    /// <summary>Driver: builds a level of the given run ("Level", "Lobby", "Shop" or "LobbyMenu") with the local player in it.</summary>
    public static void SetUpLevel(string run = "Level")
    {
        if (Array.IndexOf(Runs, run) < 0) throw new ArgumentException("Unknown run: " + run);
        Run = run;
        Make<NetworkManager>("NetworkManager");
        Make<GameDirector>("GameDirector").currentState = GameDirector.gameState.Main;
        Make<LevelGenerator>("LevelGenerator").Generated = true;
        Make<ChatManager>("ChatManager");
        Make<InputManager>("InputManager");
        Make<AudioManager>("AudioManager");
        Make<RenderTextureMain>("RenderTextureMain");
        Make<PostProcessing>("PostProcessing");
        Make<TruckScreenText>("TruckScreenText").transform.position = new Vector3(0, 0, -8);

        PlayerController pc = Make<PlayerController>("PlayerController");
        var cam = new GameObject("Main Camera");
        cam.transform.SetParent(pc.transform, false);
        cam.transform.localPosition = new Vector3(0, 1.6f, 0);
        cam.AddComponent<Camera>().IsMain = true;
        cam.AddComponent<CameraAim>();

        PlayerAvatar me = Make<PlayerAvatar>("PlayerAvatar");
        me.Spawn(SteamClient.SteamId.Value.ToString(), Vector3.zero);
        me.photonView.OwnerActorNr = PhotonNetwork.LocalPlayer?.ActorNumber ?? 1;
        PlayerAvatar.instance = me;

        Lamp("LevelLamp", LightType.Point, new Vector3(0, 3, 6));
        Lamp("FarLamp", LightType.Point, new Vector3(0, 3, 300));
        Lamp("Sun", LightType.Directional, new Vector3(0, 10, 0)).transform.rotation = Quaternion.Euler(50, -30, 0);
    }

    /// <summary>Driver: a remote player's avatar, owned by actor, standing at position.</summary>
    public static PlayerAvatar AddPlayer(int actor, string steamId, Vector3 position)
    {
        PlayerAvatar a = Make<PlayerAvatar>("PlayerAvatar " + actor);
        a.Spawn(steamId, position);
        a.photonView.OwnerActorNr = actor;
        return a;
    }

    /// <summary>Driver: the avatar's voice chat talks or falls silent (PlayerVoiceChat.isTalking).</summary>
    public static void SetTalking(PlayerAvatar a, bool on) => a.Voice.Talking = on;

    static T Make<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        Made.Add(go);
        return go.AddComponent<T>();
    }

    static Light Lamp(string name, LightType type, Vector3 position)
    {
        Light l = Make<Light>(name);
        l.type = type;
        l.intensity = type == LightType.Directional ? 1f : 2f;
        l.transform.position = position;
        return l;
    }
}
