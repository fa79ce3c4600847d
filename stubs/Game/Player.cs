// Stand-in for the game's classes: the player's avatar, its visuals and voice, and the local player controller.
// The private fields are the ones the plugin reads by name through Harmony (names and types as in the game).
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

#pragma warning disable CS0169, CS0414, CS0649

public class PlayerAvatar : MonoBehaviour
{
    internal static readonly List<PlayerAvatar> All = new List<PlayerAvatar>();

    public static PlayerAvatar instance;
    public PhotonView photonView;

    private string steamID;
    private PlayerAvatarVisuals playerAvatarVisuals;
    private bool spawned;
    private Vector3 spawnPosition;
    private Quaternion spawnRotation = Quaternion.identity;
    private Rigidbody rb;
    private PlayerVoiceChat voiceChat;

    private void Awake() => All.Add(this);

    // The game's part: the local avatar follows the local controller's body.
    private void FixedUpdate()
    {
        PlayerController pc = PlayerController.instance;
        if (this != instance || pc == null) return;
        transform.SetPositionAndRotation(pc.transform.position, pc.transform.rotation);
    }

    internal void Spawn(string steamId, Vector3 position)
    {
        photonView = gameObject.AddComponent<PhotonView>();
        rb = gameObject.AddComponent<Rigidbody>();
        voiceChat = gameObject.AddComponent<PlayerVoiceChat>();
        var visuals = new GameObject("PlayerAvatarVisuals");
        visuals.transform.SetParent(transform, false);
        playerAvatarVisuals = visuals.AddComponent<PlayerAvatarVisuals>();
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        body.name = "Body";
        body.transform.SetParent(visuals.transform, false);
        body.transform.localPosition = new Vector3(0, 1, 0);
        steamID = steamId;
        transform.position = spawnPosition = position;
        spawned = true;
    }

    internal string SteamId => steamID;
    internal PlayerVoiceChat Voice => voiceChat;
}

public class PlayerAvatarVisuals : MonoBehaviour { }

public class PlayerVoiceChat : MonoBehaviour
{
    private bool isTalking;

    internal bool Talking { set => isTalking = value; }
}

public class PlayerController : MonoBehaviour
{
    const float Gravity = 9.81f;

    public static PlayerController instance;
    public Rigidbody rb;

    private float antiGravityTimer;
    private float inputDisableTimer;

    private void Awake()
    {
        instance = this;
        rb = gameObject.AddComponent<Rigidbody>();
    }

    public void AntiGravity(float time) => antiGravityTimer = Mathf.Max(antiGravityTimer, Time.time + time);
    public void InputDisable(float time) => inputDisableTimer = Mathf.Max(inputDisableTimer, Time.time + time);

    // Gravity unless anti-gravity holds, then the velocity moves the body; the level floor is y = 0.
    private void FixedUpdate()
    {
        if (rb == null || rb.isKinematic) return;
        float dt = Time.fixedDeltaTime;
        Vector3 v = rb.velocity;
        if (Time.time >= antiGravityTimer) v.y -= Gravity * dt;
        Vector3 p = rb.position + v * dt;
        if (p.y < 0f)
        {
            p.y = 0f;
            v.y = 0f;
        }
        rb.velocity = v;
        rb.position = p;
    }
}
