// Stand-in for the game's classes: the managers and singletons the plugin reads (network, director, level,
// chat, input, audio, camera aim, render texture, post-processing, truck screen).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.PostProcessing;

#pragma warning disable CS0414

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager instance;

    private void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Main = 0
    }

    public static GameDirector instance;
    public gameState currentState = gameState.Main;

    private void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    private void Awake() => Instance = this;
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;

    private bool chatActive;

    private void Awake() => instance = this;

    public void ForceSendMessage(string message)
    {
        // This only records the text in GameDriver.ChatLines; nothing is sent to the room, as the
        // game's chat would do.
        lock (GameDriver.ChatLines) GameDriver.ChatLines.Add(message);
    }

    internal bool Active { set => chatActive = value; }
}

public enum InputKey
{
    Interact = 0
}

public class InputManager : MonoBehaviour
{
    public static InputManager instance;

    private void Awake() => instance = this;

    public void DisableMovement(float time) => Block(time);
    public void DisableAiming(float time) => Block(time);
    /// <summary>
    /// exceptKeys is ignored here, so every control is blocked for the time, unlike the game's
    /// method, which leaves those keys working.
    /// </summary>
    public void DisableControlsExcept(float time, List<InputKey> exceptKeys) => Block(time);

    static void Block(float time) => GameDriver.InputBlockedUntil = Mathf.Max(GameDriver.InputBlockedUntil, Time.time + time);
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup MusicMasterGroup;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake()
    {
        instance = this;
        MusicMasterGroup = new AudioMixerGroup { name = "Music Master" };
        SoundMasterGroup = new AudioMixerGroup { name = "Sound Master" };
    }
}

public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;

    private void Awake() => Instance = this;

    // Lives on the main camera: the aim is the camera's world rotation.
    public void SetPlayerAim(Quaternion rotation, bool setRotation)
    {
        if (setRotation) transform.rotation = rotation;
    }
}

public class RenderTextureMain : MonoBehaviour
{
    public static RenderTextureMain instance;

    private float textureWidthOriginal = 640f;
    private float textureHeightOriginal = 360f;

    private void Awake() => instance = this;
}

public class PostProcessing : MonoBehaviour
{
    public static PostProcessing Instance;
    public PostProcessVolume volume;

    private void Awake()
    {
        Instance = this;
        volume = gameObject.AddComponent<PostProcessVolume>();
        volume.weight = 1f;
    }
}

public class TruckScreenText : MonoBehaviour
{
    public static TruckScreenText instance;

    private void Awake() => instance = this;
}
