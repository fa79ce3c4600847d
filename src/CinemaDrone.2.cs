using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOCinema;

// A drone camera you can fly around the level with, render-only: the player
// keeps standing still. The main camera's culling mask is zeroed so it renders
// nothing; the drone renders into the main camera's target instead.
//
// Whoever may control the cinema streams the drone pose to the other players
// over Photon events; the latest pose is kept in the Feed* fields.
public class CinemaDrone : MonoBehaviour
{
    public static bool Active { get; private set; }

    // true while a pose has arrived within the last 1.5 seconds
    public static bool FeedLive => Time.unscaledTime - FeedAt < 1.5f;

    public CinemaNetwork Net;

    // Latest drone pose, either from the local drone or from the host's stream.
    public const byte PoseEvent = 187;
    public static Vector3 FeedPos;
    public static Quaternion FeedRot;
    public static float FeedFov = 60f;
    public static float FeedAt = -10f;

    private Camera _cam;
    private Camera _main;
    private int _mainMask;
    private float _sentAt;
    private Vector3 _vel;
    private float _yaw, _pitch, _roll;
    private bool _hideHelp;
    private bool _playing;
    private float _playT;

    // Settings profile: velocity and FOV chase their targets with a selectable
    // smoothing time.
    private static readonly float[] SmoothLevels = { 0.02f, 0.12f, 0.3f, 0.6f, 1.10f }; // higher = floatier
    private int _smooth = 2;
    private float _fov = 60f, _targetFov = 60f;
    private float _speed = 4f;

    // Captured flight path: K marks the camera's current pose and FOV, P flies
    // the set once in that order — a Catmull-Rom glide through the marks
    // (slerped rotation) over _pathSeconds.
    private readonly List<(Vector3 pos, Quaternion rot, float fov)> _path = new();
    private float _pathSeconds = 12f;

    private void Start()
    {
        Net.ExtraEvent += OnExtra;

        // Self-view: the local avatar's renderers are shown while the "LiveCam"
        // camera draws and hidden again after it, unless the drone is active.
        Camera.onPreCull += c => { if (c != null && c.name == "LiveCam") ShowSelf(true); };
        Camera.onPostRender += c => { if (c != null && c.name == "LiveCam" && !Active) ShowSelf(false); };
    }

    // Switches on the local avatar's disabled and shadow-only renderers, and
    // restores them when turned off again.
    internal static void ShowSelf(bool on)
    {
        // act only on change
        if (on == _selfShown) return;
        // _shownOff and _shownShadow record only what this call changed, so turning off restores
        // exactly those renderers and no others.
        _selfShown = on;
        if (!on)
        {
            foreach (var r in _shownOff) if (r != null) r.enabled = false;
            foreach (var r in _shownShadow) if (r != null) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
            _shownOff.Clear();
            _shownShadow.Clear();
            return;
        }

        var avatar = PlayerAvatar.instance;
        if (avatar == null) return;        // lobby: nothing of ours to show
        // re-scan when the avatar's visual root changes or the list goes stale
        PlayerAvatarVisuals visuals = null;
        // If the field lookup throws, the avatar's own transform is used as the root.
        try { visuals = VisualsRef(avatar); } catch { }
        var root = visuals != null ? visuals.transform : avatar.transform;
        if (_selfRoot != root || Time.unscaledTime > _selfScanAt)
        {
            _selfRoot = root;
            // Rescanned at most every 3 s for the same root, to pick up renderers added or swapped
            // since.
            _selfScanAt = Time.unscaledTime + 3f;
            _selfRends = root.GetComponentsInChildren<Renderer>(true);
        }
        int total = 0, inactive = 0;
        foreach (var r in _selfRends)
        {
            total++;
            // Renderers under inactive objects are left alone; enabling them would not draw them.
            if (!r.gameObject.activeInHierarchy) { inactive++; continue; }
            if (!r.enabled) { r.enabled = true; _shownOff.Add(r); }
            if (r.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                _shownShadow.Add(r);
            }
        }
        if (!_selfLogged)
        {
            _selfLogged = true;
            REPOCinemaPlugin.Log.LogInfo(
                $"Drone self view: {total} renderers ({inactive} inactive), turned on {_shownOff.Count}, shadow-only {_shownShadow.Count}, layer {root.gameObject.layer}.");
        }
    }
    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerAvatarVisuals> VisualsRef =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerAvatarVisuals>("playerAvatarVisuals");
    private static readonly List<Renderer> _shownOff = new();
    private static readonly List<Renderer> _shownShadow = new();
    private static Renderer[] _selfRends = System.Array.Empty<Renderer>();
    private static bool _selfShown, _selfLogged;
    private static Transform _selfRoot;
    private static float _selfScanAt;

    private void OnExtra(byte code, int sender, object data)
    {
        // Poses count only while the host owns the cinema and only from the current master client;
        // anything else could move everyone's view.
        if (code != PoseEvent || !Net.HostIsOwner
            || PhotonNetwork.MasterClient == null || sender != PhotonNetwork.MasterClient.ActorNumber)
            return;
        // Eight floats in order: position xyz, rotation xyzw, FOV. Shorter arrays are ignored.
        if (data is not float[] f || f.Length < 8)
            return;
        // sender-verified; non-finite poses and out-of-range FOVs are dropped and
        // the last good pose is kept
        for (int i = 0; i < 8; i++)
            if (float.IsNaN(f[i]) || float.IsInfinity(f[i])) return;
        if (f[7] < 1f || f[7] > 179f) return;
        FeedPos = new Vector3(f[0], f[1], f[2]);
        FeedRot = new Quaternion(f[3], f[4], f[5], f[6]);
        FeedFov = f[7];
        FeedAt = Time.unscaledTime;
    }

    private void LateUpdate()
    {
        if (!Active || _cam == null) return;
        if (_main == null) { Stop(); return; }
        // The game may restore the main camera's mask, so it is zeroed again each frame and the
        // latest nonzero value saved for Stop.
        if (_main.cullingMask != 0) { _mainMask = _main.cullingMask; _main.cullingMask = 0; }
        // Following the main camera's target and drawing one depth above it every frame keeps the
        // drone output on top even if the main camera changes them.
        _cam.targetTexture = _main.targetTexture;
        _cam.depth = _main.depth + 1f;

        // whoever may control the cinema streams the pose to everyone else
        if (Net != null && Net.CanControl)
        {
            var t = _cam.transform;
            FeedPos = t.position; FeedRot = t.rotation; FeedFov = _cam.fieldOfView; FeedAt = Time.unscaledTime;
            // At most one pose per 0.05 s, about 20 a second; unreliable delivery is fine because
            // each pose replaces the last.
            if (Time.unscaledTime - _sentAt > 0.05f && PhotonNetwork.InRoom)
            {
                _sentAt = Time.unscaledTime;
                PhotonNetwork.RaiseEvent(
                    PoseEvent,
                    new[] { FeedPos.x, FeedPos.y, FeedPos.z, FeedRot.x, FeedRot.y, FeedRot.z, FeedRot.w, FeedFov },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    ExitGames.Client.Photon.SendOptions.SendUnreliable);
            }
        }
    }

    private void Update()
    {
        if (Input.GetKeyDown(REPOCinemaPlugin.DroneKey.Value) && !CinemaController.PanelOpen && !CinemaIdentity.ChatActive)
        {
            if (Active) Stop();
            else Begin();
        }
        if (!Active) return;
        if (_main == null || PlayerController.instance == null) { Stop(); return; }

        // Renewed every frame, so player input resumes about 0.25 s after the drone stops.
        PlayerController.instance.InputDisable(0.25f);
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;

        // Input stays disabled and the cursor locked while a panel or chat is open, but drone keys
        // are ignored so typing doesn't fly.
        if (CinemaController.PanelOpen || CinemaIdentity.ChatActive) return;

        if (Input.GetKeyDown(KeyCode.Escape)) { Stop(); return; }
        if (Input.GetKeyDown(KeyCode.H)) _hideHelp = !_hideHelp;

        // settings profile — smoothing, capture path, reset
        if (Input.GetKeyDown(KeyCode.LeftBracket)) _smooth = Mathf.Max(0, _smooth - 1);
        if (Input.GetKeyDown(KeyCode.RightBracket)) _smooth = Mathf.Min(SmoothLevels.Length - 1, _smooth + 1);
        if (Input.GetKeyDown(KeyCode.K))
            _path.Add((_cam.transform.position, _cam.transform.rotation, _fov));
        if (Input.GetKeyDown(KeyCode.L)) { _path.Clear(); _playing = false; }
        if (Input.GetKeyDown(KeyCode.Comma)) _pathSeconds = Mathf.Max(3f, _pathSeconds - 3f);
        if (Input.GetKeyDown(KeyCode.Period)) _pathSeconds = Mathf.Min(120f, _pathSeconds + 3f);
        // A path needs two marks; PlayPath indexes i + 1.
        if (Input.GetKeyDown(KeyCode.P) && _path.Count >= 2) { _playing = !_playing; _playT = 0f; }
        if (Input.GetKeyDown(KeyCode.R)) { _roll = 0f; _targetFov = 60f; }

        float dt = Time.unscaledDeltaTime;
        if (_playing) { PlayPath(dt); return; }

        // mouse look, scaled with zoom
        _yaw += MouseX() * 2f * (_fov / 60f);
        // Pitch stays within ±89° so the view never flips over the pole.
        _pitch = Mathf.Clamp(_pitch - MouseY() * 2f * (_fov / 60f), -89f, 89f);
        if (Input.GetKey(KeyCode.Q)) _roll += 30f * dt;
        if (Input.GetKey(KeyCode.E)) _roll -= 30f * dt;

        float scroll = Input.mouseScrollDelta.y;
        if (scroll != 0f)
        {
            if (Input.GetMouseButton(1)) _targetFov = Mathf.Clamp(_targetFov - scroll * 4f, 10f, 100f);
            else _speed = Mathf.Clamp(_speed * (scroll > 0 ? 1.25f : 0.8f), 0.3f, 60f);
        }

        var move = new Vector3(
            (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f),
            (Input.GetKey(KeyCode.Space) ? 1f : 0f) - (Input.GetKey(KeyCode.LeftControl) ? 1f : 0f),
            (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f));
        float spd = _speed * (Input.GetKey(KeyCode.LeftShift) ? 3f : 1f) * (Input.GetKey(KeyCode.LeftAlt) ? 0.25f : 1f);
        var wish = (Quaternion.Euler(_pitch, _yaw, 0f) * new Vector3(move.x, 0f, move.z) + Vector3.up * move.y) * spd;
        // Frame-rate independent smoothing: with level 0.12 and dt 0.016, blend is about 0.125 per
        // frame, at any frame rate.
        float blend = 1f - Mathf.Exp(-dt / SmoothLevels[_smooth]);
        _vel = Vector3.Lerp(_vel, wish, blend);
        _fov = Mathf.Lerp(_fov, _targetFov, blend);

        var tr = _cam.transform;
        tr.position += _vel * dt;
        // Level 0 snaps rotation; otherwise it turns 1.5 times faster than velocity, and a blend
        // above 1 is clamped by Slerp.
        tr.rotation = Quaternion.Slerp(tr.rotation, Quaternion.Euler(_pitch, _yaw, _roll),
            _smooth == 0 ? 1f : blend * 1.5f);
        _cam.fieldOfView = _fov;
    }

    // glide the captured marks as a Catmull-Rom curve over _pathSeconds
    private void PlayPath(float dt)
    {
        _playT += dt / _pathSeconds;
        if (_playT >= 1f) { _playing = false; _playT = 1f; }
        // Smoothstep on the whole run eases the start and end; with 4 marks, _playT 0.5 gives seg
        // 1.5, halfway between marks 1 and 2.
        float seg = _playT * _playT * (3f - 2f * _playT) * (_path.Count - 1); // ease within the run
        // The last mark caps the segment so _playT 1 stays on the final segment with f 1 instead
        // of running past the end.
        int i = Mathf.Min(Mathf.FloorToInt(seg), _path.Count - 2);
        float f = seg - i;
        // End marks are repeated as their own neighbours, so the curve passes through every mark,
        // including the first and last.
        var p0 = _path[Mathf.Max(0, i - 1)].pos;
        var p1 = _path[i].pos;
        var p2 = _path[i + 1].pos;
        var p3 = _path[Mathf.Min(_path.Count - 1, i + 2)].pos;
        Vector3 pos = 0.5f * (2f * p1 + (-p0 + p2) * f + (2f * p0 - 5f * p1 + 4f * p2 - p3) * f * f
            + (-p0 + 3f * p1 - 3f * p2 + p3) * f * f * f);
        float ef = f * f * (3f - 2f * f); // ease between marks too
        _cam.transform.SetPositionAndRotation(pos, Quaternion.Slerp(_path[i].rot, _path[i + 1].rot, ef));
        _cam.fieldOfView = _fov = Mathf.Lerp(_path[i].fov, _path[i + 1].fov, ef);
        // keep orbit state in step so taking the controls back doesn't snap
        if (!_playing)
        {
            var e = _cam.transform.eulerAngles;
            // Euler angles are 0–360; values above 180 become negative, keeping pitch inside the
            // ±89 clamp.
            _yaw = e.y; _pitch = e.x > 180 ? e.x - 360 : e.x; _roll = e.z > 180 ? e.z - 360 : e.z;
            _targetFov = _fov;
            _vel = Vector3.zero;
        }
    }

    private void Begin()
    {
        var main = Camera.main;
        if (main == null || PlayerController.instance == null) return;

        var go = new GameObject("REPOCinema_Drone");
        // Kept across scene loads; Stop and OnDestroy remove it.
        DontDestroyOnLoad(go);
        _cam = go.AddComponent<Camera>();
        _cam.CopyFrom(main);
        _main = main;
        _mainMask = main.cullingMask;
        // Layer 5 is removed from the drone's mask.
        _cam.cullingMask = main.cullingMask & ~(1 << 5);
        _cam.nearClipPlane = 0.05f;
        _cam.farClipPlane = Mathf.Max(main.farClipPlane, 600f);
        // All zeros means no per-layer cull distances, so the far clip plane applies to every
        // layer.
        _cam.layerCullDistances = new float[32];

        go.transform.SetPositionAndRotation(main.transform.position, main.transform.rotation);
        var e = main.transform.eulerAngles;
        _yaw = e.y;
        _pitch = e.x > 180 ? e.x - 360 : e.x;
        _roll = 0f;
        _vel = Vector3.zero;
        _fov = _targetFov = main.fieldOfView;
        _playing = false;

        Active = true;
        ShowSelf(true);
        REPOCinemaPlugin.Log.LogInfo("Drone camera on.");
    }

    private void Stop()
    {
        Active = false;
        _playing = false;
        ShowSelf(false);
        // The mask is restored only if it is still zero, so a mask the game set in the meantime is
        // kept.
        if (_main != null && _main.cullingMask == 0) _main.cullingMask = _mainMask;
        _main = null;
        if (_cam != null) Destroy(_cam.gameObject);
        _cam = null;
        REPOCinemaPlugin.Log.LogInfo("Drone camera off.");
    }

    private void OnDestroy()
    {
        if (Active) Stop();
    }

    // if reading the Input Manager axis throws, fall back to the game's own
    // mouse reads (SemiFunc.InputMouseX/Y) from then on
    private static float MouseX() => Axis("Mouse X", x: true);
    private static float MouseY() => Axis("Mouse Y", x: false);
    private static bool _axisFailed;
    private static float Axis(string name, bool x)
    {
        if (!_axisFailed)
        {
            try { return Input.GetAxisRaw(name); }
            catch { _axisFailed = true; }
        }
        // The 0.1 factor brings the game's reads to the scale this class uses for the axis.
        return (x ? SemiFunc.InputMouseX() : SemiFunc.InputMouseY()) * 0.1f;
    }

    private GUIStyle _style;

    private void OnGUI()
    {
        if (!Active) return;
        if (_style == null)
        {
            _style = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = true };
            _style.normal.textColor = new Color(1f, 1f, 1f, 0.85f);
        }
        var close = REPOCinemaPlugin.DroneKey.Value;
        // The style is built even when help is hidden, so it exists when help is shown again.
        if (_hideHelp) return;
        string text = _playing
            ? $"<b>DRONE</b>  playing path  {Mathf.RoundToInt(_playT * 100)}%   <b>P</b> stop"
            : $"<b>DRONE</b>   speed {_speed:0.0}   zoom {Mathf.RoundToInt(_fov)}°   smooth {_smooth}   path {_path.Count} pts / {_pathSeconds:0}s\n"
            + "WASD move · Space/Ctrl up/down · Shift fast · Alt slow · Scroll speed · Right mouse + scroll zoom\n"
            + "Q/E roll · R reset · [ ] smoothing · K add point · P play path · , . path time · L clear · H hide · "
            + close + " exit";
        GUI.Label(new Rect(16f, Screen.height - 74, Screen.width - 32f, 70f), text, _style);
    }
}
