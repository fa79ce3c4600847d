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
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace REPOCinema;

/// <summary>
/// Welcome room above the truck and the hidden cinema room behind the truck door.
/// Pictures and music come from the owner's folder and are sent to viewers in chunks.
/// </summary>
public class CinemaLobbyRoom : MonoBehaviour
{
    private readonly HashSet<string> _inRoom = new();

    // --- the cinema room decor ---
    private readonly List<(TextMesh, TextMesh, Transform)> _boards = new();
    private Camera _feedCam;
    private RenderTexture _feedTex;
    private Material _feedMat;
    private Material _feedOffMat;
    private readonly List<(Renderer, TextMesh, Transform)> _feeds = new();
    private readonly List<Renderer> _feedRends = new();
    private float _boardAt;
    private const float CubeY = 7.4f;
    private const float CubeW = 7f;
    private const float CubeH = 3.6f;
    private static bool _feedHooked;
    private bool _boardsReady;

    private enum Shot { Wide, Sweep, Fan }
    private Shot _shot;
    private float _shotUntil;
    private float _shotStart;
    private readonly System.Random _dirRng = new();
    private string _fanName;
    private string _fanTag;
    private PlayerAvatar _fanTarget;
    private Vector3 _sweepA;
    private Vector3 _sweepB;

    // --- vips ---
    public const byte VipEvent = 188;
    private float _vipSentAt;
    private readonly List<(string Name, string Group)> _vips = new();
    private readonly List<(TextMesh, Transform)> _vipBoards = new();
    private readonly List<Transform> _ribbonChars = new();
    private const string RibbonText = "NOVA   -   ORBIT 21   -   REPO CINEMA   -   ";
    private const float RibbonStep = 0.34f;
    private const float RibbonSpeed = 1.6f;
    private const float RibbonInset = 0.22f;

    // --- entrance doors ---
    private readonly List<Door> _doors = new();
    private string _truckSpot = "";
    private string _truckDoorSpot = "";
    private bool _envSaved;
    private bool _envFog;
    private AmbientMode _envMode;
    private Color _envAmbient;
    private float _envIntensity;
    private const float ViewDistance = 150f;
    private Camera _farCam;
    private float _farOld;
    private float[] _cullOld;

    // --- the cinema room (home) ---
    private const float CinemaHalf = 20f;
    private const float CinemaHeight = 10f;
    private GameObject _cinema;
    private GameObject _truckDoor;
    private int _truckDoorLevel;
    private bool _moving;
    private float _doorReadyAt;
    private string _doneRoom = "";
    private Transform _build;   // build parents into this; null builds into the welcome room
    private Transform _truckAnchor;
    public static bool PlaceTruckDoorRequested;
    public CinemaNetwork Net;

    // --- welcome room (lobby) ---
    public static bool PreviewRequested;
    private const float Lift = 250f;
    private const float Half = 6f;
    private const float Height = 5f;
    private const float MaxStay = 300f;

    private float _spawnedFor;

    private GameObject _root;
    private Vector3 _returnPos;
    private Quaternion _returnRot;
    private float _enteredAt;
    private bool _exiting;
    private float _fade;    // 1 = screen blacked out

    private AudioSource _music;
    private AudioClip _clip;
    private bool _clipLoading;

    private Transform _button;
    private Transform _arrow;
    private Transform _musicButton;
    private Renderer _musicRend;
    private TextMesh _musicLabel;
    private float _musicPressedAt;
    private Light _buttonLight;
    private readonly List<(TextMesh Board, string Text, float Skew)> _signs = new();
    private readonly List<(Light, float)> _candles = new();
    private readonly List<(Renderer, float)> _bulbs = new();
    private readonly Dictionary<string, Material> _picMats = new();

    private GUIStyle _hintStyle;
    private Texture2D _black;
    private bool _holdBlack;

    private static readonly Dictionary<string, int> Visits = new();
    private static readonly Vector3 CinemaPos = new(0f, 400f, 0f);
    private static Font _font;

    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> SpawnedRef =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("spawned");
    private static readonly AccessTools.FieldRef<PlayerAvatar, Vector3> SpawnPosRef =
        AccessTools.FieldRefAccess<PlayerAvatar, Vector3>("spawnPosition");
    private static readonly AccessTools.FieldRef<PlayerAvatar, Quaternion> SpawnRotRef =
        AccessTools.FieldRefAccess<PlayerAvatar, Quaternion>("spawnRotation");
    private static readonly AccessTools.FieldRef<PlayerAvatar, Rigidbody> AvatarRbRef =
        AccessTools.FieldRefAccess<PlayerAvatar, Rigidbody>("rb");

    // Cinema room: the bar, banners, the screen cube, the VIP screen and a starry ceiling
    private void CinemaDecor()
    {
        Bar();
        Banners();
        ScreenCube();
        VipScreen();
        var star = Glow(new Color(0.55f, 0.55f, 0.75f));
        var rng = new System.Random(7);
        for (var i = 0; i < 90; i++)
            Box("Star", new Vector3((float)rng.NextDouble() * 38f - 19f, CinemaHeight - 0.05f,
                        (float)rng.NextDouble() * 38f - 19f),
                    Vector3.one * (0.04f + (float)rng.NextDouble() * 0.05f), star, false)
                .transform.localRotation = Quaternion.Euler(45, 45, 0);
    }

    // The feed camera never sees its own screen: its own renderers hide while it draws
    private void HookFeed()
    {
        // Static flag: only one pair of global handlers ever exists, even when the cinema is built
        // many times.
        if (_feedHooked) return;
        _feedHooked = true;
        // The hooks are static-once, but they capture this instance's _feedCam and _feedRends,
        // which are rebuilt with each cinema.
        Camera.onPreCull += cam =>
        {
            // The screen quads are hidden only while the feed camera draws, so the feed never
            // shows itself in a loop; onPostRender shows them again.
            if (cam != null && cam == _feedCam)
                foreach (var r in _feedRends) if (r != null) r.enabled = false;
        };
        Camera.onPostRender += cam =>
        {
            if (cam != null && cam == _feedCam)
                foreach (var r in _feedRends) if (r != null) r.enabled = true;
        };
    }

    /// <summary>
    /// Clears every reference to cinema objects once they are destroyed, and frees the feed render
    /// texture, which does not go away with the GameObjects.
    /// </summary>
    private void DropCinemaDecor()
    {
        _feedRends.Clear();
        _ribbonChars.Clear();
        _boards.Clear();
        _feeds.Clear();
        _inRoom.Clear();
        _vipBoards.Clear();
        // A zero shot end makes the director pick a new shot as soon as the next cinema opens.
        _shotUntil = 0;
        // With _boardsReady false, the first board pass after opening does not greet everyone
        // already in the room; only the local player's own arrival counts.
        _boardsReady = false;
        _roomLights.Clear();
        if (_feedTex != null)
        {
            _feedTex.Release();
            Destroy(_feedTex);
        }
        _feedTex = null;
        _feedCam = null;
    }

    // Bar on the back wall: dark wood, shelves of bottles, stools, hanging lamps
    private void Bar()
    {
        var oak = Lit(new Color(0.22f, 0.11f, 0.05f));
        var darkWood = Lit(new Color(0.05f, 0.04f, 0.04f));
        var brass = Lit(new Color(0.12f, 0.1f, 0.09f));
        Box("BarCounter", new Vector3(-15.5f, 0.55f, 15.5f), new Vector3(7f, 1.1f, 0.8f), oak);
        Box("BarTop", new Vector3(-15.5f, 1.13f, 15.5f), new Vector3(7.3f, 0.06f, 1f), brass, false);
        Box("BarSide", new Vector3(-11.9f, 0.55f, 17.1f), new Vector3(0.8f, 1.1f, 4f), oak);

        // Bottles on three glowing shelves
        for (var s = 0; s < 3; s++)
        {
            var y = 1.3f + s * 0.6f;
            Box("Shelf", new Vector3(-15.5f, y, 19.65f), new Vector3(7f, 0.05f, 0.5f), darkWood, false);
            for (var b = 0; b < 14; b++)
            {
                var col = Color.HSVToRGB((b * 0.13f + s * 0.3f) % 1f, 0.7f, 0.55f);
                var h = 0.25f + (b % 3) * 0.05f;
                Cyl("Bottle", new Vector3(-18.7f + b * 0.48f, y + 0.03f + h / 2, 19.65f),
                    new Vector3(0.09f, h / 2, 0.09f), Glow(col * 0.6f), false);
            }
        }

        for (var i = 0; i < 6; i++)
        {
            var p = new Vector3(-18.3f + i * 1.1f, 0, 14.4f);
            Cyl("StoolLeg", p + new Vector3(0, 0.38f, 0), new Vector3(0.08f, 0.38f, 0.08f), darkWood, false);
            Cyl("StoolSeat", p + new Vector3(0, 0.78f, 0), new Vector3(0.42f, 0.04f, 0.42f), oak);
        }

        // Hanging lamps
        for (var i = 0; i < 3; i++)
        {
            var p = new Vector3(-17.9f + i * 2.4f, 2.6f, 15.5f);
            Cyl("Cord", p + new Vector3(0, 3.7f, 0), new Vector3(0.015f, 3.7f, 0.015f), darkWood, false);
            var bulb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(bulb.GetComponent<Collider>());
            bulb.transform.SetParent(_build, false);
            bulb.transform.localPosition = p;
            bulb.transform.localScale = Vector3.one * 0.18f;
            bulb.GetComponent<Renderer>().sharedMaterial = Glow(new Color(1f, 0.7f, 0.4f));
            Lamp(p + Vector3.down * 0.2f, new Color(1f, 0.62f, 0.3f), 5f, 0.9f);
        }

        Sign(new Vector3(-15.5f, CubeH, 19.85f), 0, "BAR", 0.05f, new Color(1f, 0.45f, 0.2f));
        Lamp(new Vector3(-15.5f, CubeH, 18.8f), new Color(1f, 0.45f, 0.2f), 6f, 1f);
    }

    // Hanging banners on the side walls, green and purple
    private void Banners()
    {
        // Ticker frame: a dark band around all four walls, letters run around the whole cinema
        var dark = Glow(new Color(0.02f, 0.02f, 0.04f));
        for (var wall = 0; wall < 4; wall++)
        {
            var rot = Quaternion.Euler(0, wall * 90, 0);
            var band = Box("Ribbon", Vector3.zero, new Vector3(CinemaHalf * 2 - 0.4f, 0.9f, 0.08f), dark, false);
            band.transform.localPosition = rot * new Vector3(0, CinemaHeight - 4f, CinemaHalf - 0.1f);
            band.transform.localRotation = rot;
            foreach (var dy in new[] { CinemaHeight - 4.45f, CinemaHeight - 3.55f })
            {
                var edge = Box("RibbonEdge", Vector3.zero, new Vector3(CinemaHalf * 2 - 0.4f, 0.04f, 0.1f),
                    Glow(new Color(0.5f, 0.35f, 1f)), false);
                edge.transform.localPosition = rot * new Vector3(0, dy, CinemaHalf - 0.1f);
                edge.transform.localRotation = rot;
            }
        }
        Marquee();

        var purple = new Color(0.32f, 0.12f, 0.6f);
        var green = new Color(0f, 0.42f, 0.21f);
        foreach (var (dist, s) in new[] { (-8f, 1), (8f, 1), (-8f, -1), (8f, -1) })
        {
            var yaw = s > 0 ? 90f : 270f;
            var axis = s * dist > 0;
            var pos = new Vector3(s * (CinemaHalf - 0.3f), CubeY, dist);
            Box("Banner", pos, new Vector3(0.05f, 4.6f, 2.4f), Glow(axis ? green : purple), false);
            Box("BannerRod", pos + new Vector3(0, 2.35f, 0), new Vector3(0.08f, 0.08f, 2.8f),
                Lit(new Color(0.6f, 0.5f, 0.2f)), false);
            Sign(pos + new Vector3(-s * 0.06f, 0.6f, 0), yaw, axis ? "ORBIT\n21" : "NOVA", 0.075f, Color.white);
            Lamp(pos + new Vector3(-s * 1.5f, 0, 0), axis ? new Color(0.3f, 1f, 0.5f) : new Color(0.6f, 0.4f, 1f),
                5f, 1.2f);
        }
    }

    // The big cube in the cinema, the boards read what it shows
    private void ScreenCube()
    {
        // Cables and a black cuboid
        var black = Lit(new Color(0.04f, 0.04f, 0.05f));
        var center = new Vector3(0, CubeY, 0);
        Box("Cube", center, new Vector3(6.8f, 4f, 6.8f), black, false);
        foreach (var x in new[] { -2.5f, 2.5f })
        foreach (var z in new[] { -2.5f, 2.5f })
            Cyl("Cable", new Vector3(x, CinemaHeight - 0.4f, z), new Vector3(0.03f, 0.4f, 0.03f), black, false);
        foreach (var ringY in new[] { CubeY + 1.96f + 0.06f, CubeY - 1.96f - 0.06f })
            Box("CubeRing", new Vector3(0, ringY, 0), new Vector3(7f, 0.08f, 7f),
                Glow(new Color(0.5f, 0.35f, 1f)), false);

        // The four faces: two live-cam screens with captions, two boards
        _feedTex = new RenderTexture(960, 540, 16) { name = "REPOCinema_LiveCam" };
        var camGo = new GameObject("LiveCam");
        camGo.transform.SetParent(_cinema.transform, false);
        _feedCam = camGo.AddComponent<Camera>();
        if (Camera.main != null)
        {
            _feedCam.CopyFrom(Camera.main);
            // CopyFrom takes the render layers too; layer 5 stays out of the feed
            _feedCam.cullingMask = ~(1 << 5);
        }
        _feedCam.targetTexture = _feedTex;
        // A low depth renders the feed before the main camera; it draws only into _feedTex.
        _feedCam.depth = -50;
        // Disabled until UpdateCinema runs, so it never renders before it has a position.
        _feedCam.enabled = false;
        _feedCam.farClipPlane = ViewDistance;
        // All zeros means every layer is drawn out to the far plane.
        _feedCam.layerCullDistances = new float[32];
        HookFeed();
        _feedMat = Glow(Color.white);
        SetTex(_feedMat, _feedTex);
        _feedOffMat = Glow(new Color(0.03f, 0.03f, 0.06f));

        for (var i = 0; i < 4; i++)
        {
            // A face sits half a cube width from the centre along rot*(0,0,-1) and looks outward;
            // i = 0 and 2 get feeds, 1 and 3 get boards.
            var yaw = i * 90f + 180f;   // faces point outwards from the cube
            var rot = Quaternion.Euler(0, yaw, 0);
            var face = new GameObject("Face").transform;
            face.SetParent(_cinema.transform, false);
            face.localPosition = center + rot * new Vector3(0, 0, -(CubeW / 2));
            face.localRotation = rot;

            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(quad.GetComponent<Collider>());
            quad.transform.SetParent(face, false);
            quad.transform.localPosition = new Vector3(0, 0, -0.01f);
            quad.transform.localScale = new Vector3(CubeW - 0.6f, CubeH, 1);
            var r = quad.GetComponent<Renderer>();
            if (i % 2 == 0)
            {
                // The live cam, caption along its bottom edge
                r.sharedMaterial = _feedOffMat;
                var bg = Box("Caption", Vector3.zero, new Vector3(CubeW - 0.6f, 0.42f, 0.01f),
                    Glow(new Color(0.02f, 0.02f, 0.05f)), false);
                bg.transform.SetParent(face, false);
                bg.transform.localPosition = new Vector3(0, -CubeH / 2 + 0.21f, -0.02f);
                var cap = FaceText(face, new Vector3(-(CubeW - 0.6f) / 2 + 0.2f, -CubeH / 2 + 0.21f, -0.03f),
                    TextAnchor.MiddleLeft, 0.02f);
                _feeds.Add((r, cap, face));
                _feedRends.Add(r);   // hidden while its own camera draws
            }
            else
            {
                // The boards
                r.sharedMaterial = Glow(new Color(0.02f, 0.02f, 0.05f));
                var left = FaceText(face, new Vector3(-(CubeW - 0.6f) / 2 + 0.25f, CubeH / 2 - 0.2f, -0.03f),
                    TextAnchor.UpperLeft, 0.025f);
                var right = FaceText(face, new Vector3(0.25f, CubeH / 2 - 0.2f, -0.03f),
                    TextAnchor.UpperLeft, 0.025f);
                _boards.Add((left, right, face));
            }
        }

        _boardAt = 0;
    }

    private void UpdateCinema()
    {
        var cam = Camera.main;
        // Board text shows only when the camera is in front of its face, so text is not seen
        // mirrored through the cube.
        foreach (var (left, right, face) in _boards)
        {
            var show = Facing(face, cam);
            left.gameObject.SetActive(show);
            right.gameObject.SetActive(show);
        }

        // Live cam: host drone when present, otherwise cycling AI drone shots
        var cap = "";
        if (_feedCam != null)
        {
            _feedCam.enabled = true;
            if (CinemaDrone.FeedLive)
            {
                _feedCam.transform.SetPositionAndRotation(CinemaDrone.FeedPos, CinemaDrone.FeedRot);
                _feedCam.fieldOfView = CinemaDrone.FeedFov;
                cap = "<color=#FF4D4D>● LIVE</color>  HOST DRONE";
            }
            else
            {
                cap = Direct();
            }
        }
        foreach (var (r, title, face) in _feeds)
        {
            r.sharedMaterial = _feedMat;
            title.text = cap;
            title.gameObject.SetActive(Facing(face, cam));
        }

        foreach (var (board, face) in _vipBoards)
            board.gameObject.SetActive(Facing(face, cam));
        SeeFar(cam);
        UpdateGreeting(cam);
        UpdateMarquee();
        UpdateVipText();
        // The lists, counts and greetings rebuild once per second, not every frame.
        if (Time.unscaledTime < _boardAt) return;
        _boardAt = Time.unscaledTime + 1f;

        var names = new List<string>();
        foreach (var p in SemiFunc.PlayerGetAll())
        {
            if (p == null) continue;
            var local = p.transform.position - CinemaPos;
            // The same box as InCinemaRoom but with a fixed ceiling of 12.
            if (Mathf.Abs(local.x) > CinemaHalf + 1 || Mathf.Abs(local.z) > CinemaHalf + 1 || local.y < -3
                || local.y > 12) continue;   // outside the cinema room
            var nm = Clean(SemiFunc.PlayerGetName(p));
            // Names that clean to empty are left off the lists and never greeted.
            if (nm.Length == 0) continue;
            names.Add(nm);
            // A name that was not in the room last pass counts as an arrival and one more visit;
            // names are the key, so two players with the same cleaned name count as one.
            if (!_inRoom.Contains(nm))
            {
                Visits[nm] = Visits.TryGetValue(nm, out var v) ? v + 1 : 1;
                // Before the first pass (_boardsReady false) only the local player is greeted, so
                // opening the cinema does not greet the whole crowd at once.
                if (_boardsReady || p == PlayerAvatar.instance) OnArrive(nm, p, Visits[nm] == 1);
            }
        }
        _inRoom.Clear();
        foreach (var n in names) _inRoom.Add(n);

        // The list shows at most 11 names, but the header counts everyone.
        var left2 = $"<color=#B9A6FF><b>IN THE CINEMA  {names.Count}</b></color>\n" + string.Join("\n", names.Take(11));
        // Ties in visit count are broken by name, so the order stays stable from one second to the
        // next.
        var topRoom = "<color=#FFD15A><b>TOP VIEWERS</b></color>\n" + string.Join("\n",
            Visits.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Take(10)
                .Select((kv, i) => $"{i + 1}. {kv.Key}  <color=#AAAAAA>x{kv.Value}</color>"));

        foreach (var (left, right, _) in _boards) { left.text = left2; right.text = topRoom; }
        _boardsReady = true;
        // Run again after the boards are rewritten, so an active VIP greeting is not hidden until
        // the next frame.
        UpdateGreeting(cam);
    }

    private string Direct()
    {
        var t = Time.unscaledTime;
        // A fan shot also ends early when its target is gone or has left the cinema room.
        if (t > _shotUntil || _shot == Shot.Fan &&
            (_fanTarget == null || !InCinemaRoom(_fanTarget.transform.position)))
            NextShot(t);

        // Progress 0 to 1 through the shot; the Max stops a near-zero length dividing by zero.
        var p = Mathf.Clamp01((t - _shotStart) / Mathf.Max(0.1f, _shotUntil - _shotStart));
        var cam = _feedCam.transform;
        switch (_shot)
        {
            case Shot.Sweep:
                // p*p*(3-2p) is smoothstep: the sweep eases in and out, half way at p = 0.5.
                cam.position = Vector3.Lerp(_sweepA, _sweepB, p * p * (3 - 2 * p));
                cam.rotation = Quaternion.Slerp(cam.rotation,
                    Quaternion.LookRotation(CinemaPos + new Vector3(0, 1.5f, 0) - cam.position), 0.05f);
                _feedCam.fieldOfView = 60;
                return "<color=#7FD8FF>AI DRONE</color>";
            case Shot.Wide:
            {
                // The start time sets the orbit angle, so each wide shot begins from a different
                // side; it then turns 40 degrees over the shot.
                var a = (_shotStart * 7 + p * 40) * Mathf.Deg2Rad;
                cam.position = CinemaPos + new Vector3(Mathf.Sin(a) * 14, 6, Mathf.Cos(a) * 14);
                cam.rotation = Quaternion.LookRotation(CinemaPos + new Vector3(0, 1.2f, 0) - cam.position);
                _feedCam.fieldOfView = 55;
                return "<color=#7FD8FF>AI DRONE</color>";
            }
            default:   // Fan: locked on someone's face, dollying in and drifting around them
            {
                var head = _fanTarget.transform.position + Vector3.up * 1.35f;
                var fwd = Vector3.ProjectOnPlane(_fanTarget.transform.forward, Vector3.up).normalized;
                // A target looking straight up or down has no horizontal forward; world forward is
                // used then.
                if (fwd.sqrMagnitude < 0.1f) fwd = Vector3.forward;
                var side = Vector3.Cross(Vector3.up, fwd);
                var goal = head + fwd * 2.3f + Vector3.up * 0.25f + side * Mathf.Lerp(-0.6f, 0.6f, p);
                // Lerp and Slerp by a fixed fraction per frame give a smooth chase toward the
                // goal.
                cam.position = Vector3.Lerp(cam.position, goal, 0.15f);
                cam.rotation = Quaternion.Slerp(cam.rotation, Quaternion.LookRotation(head - cam.position), 0.2f);
                _feedCam.fieldOfView = Mathf.Lerp(50, 38, p);
                return (_fanTag ?? "<color=#FF5FA2>♥ FAN CAM</color>") + "  " + _fanName;
            }
        }
    }

    private void NextShot(float t)
    {
        var people = new List<PlayerAvatar>();
        foreach (var x in SemiFunc.PlayerGetAll())
            if (x != null && InCinemaRoom(x.transform.position)) people.Add(x);

        var r = _dirRng.NextDouble();
        _fanTag = null;
        // With people present, a fan shot is picked 80% of the time, or 45% right after another
        // fan shot, so they do not repeat forever.
        if (people.Count > 0 && r < (_shot == Shot.Fan ? 0.45 : 0.8))
        {
            _shot = Shot.Fan;
            _fanTarget = people[_dirRng.Next(people.Count)];
            _fanName = Clean(SemiFunc.PlayerGetName(_fanTarget));
            _shotUntil = t + 5f + (float)_dirRng.NextDouble() * 2f;
            var head = _fanTarget.transform.position + Vector3.up * 1.35f;
            _feedCam.transform.position = head + _fanTarget.transform.forward * 2.3f;
            _feedCam.transform.rotation = Quaternion.LookRotation(head - _feedCam.transform.position);
        }
        else if (r < 0.9 || people.Count == 0 && r < 0.6)
        {
            _shot = Shot.Wide;
            _shotUntil = t + 8f;
        }
        else
        {
            _shot = Shot.Sweep;
            var a = (float)_dirRng.NextDouble() * Mathf.PI * 2;
            var dir = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
            // The sweep crosses through the centre, from 16 units on one side to 16 on the other,
            // 3 units up.
            _sweepA = CinemaPos + dir * (CubeW / 2 + 12.5f) + Vector3.up * 3;
            _sweepB = CinemaPos - dir * (CubeW / 2 + 12.5f) + Vector3.up * 3;
            _feedCam.transform.position = _sweepA;
            _shotUntil = t + 7f;
        }
        _shotStart = t;
    }

    /// <summary>
    /// Used by the director and fan checks; UpdateCinema uses an almost matching inline box.
    /// </summary>
    private static bool InCinemaRoom(Vector3 world)
    {
        var l = world - CinemaPos;
        // The cinema room's own space only (the welcome room is much higher)
        return Mathf.Abs(l.x) <= CinemaHalf + 1 && Mathf.Abs(l.z) <= CinemaHalf + 1
            && l.y >= -3 && l.y <= CinemaHeight + 2;
    }

    // Everyone's vips get sent on to the room (steam ids stay on this device)
    private void SendVips()
    {
        // The next send is in 3 s; PlaceTruckDoorHere sets this to zero to send at once.
        _vipSentAt = Time.unscaledTime + 3f;
        var cache = CinemaWelcome.Guests();
        var entries = new List<string>();
        foreach (var p in PhotonNetwork.PlayerList)
        {
            var sid = CinemaIdentity.SteamIdOfActor(p.ActorNumber);
            if (sid != null && cache.TryGetValue(sid, out var g))
                entries.Add(Clean(p.NickName).Replace("|", "") + "|" + g.Replace("|", ""));
        }
        var msg = string.Join("\n", entries);
        // The sender applies the list itself too, since ReceiverGroup.Others leaves it out.
        ApplyVips(msg);
        PhotonNetwork.RaiseEvent(VipEvent, new object[] { msg, REPOCinemaPlugin.TruckDoorSpot.Value ?? "" },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    private void OnVips(int sender, object data)
    {
        // Only lists from the master client are taken, and only while the host owns the cinema.
        if (!Net.HostIsOwner || PhotonNetwork.MasterClient == null ||
            sender != PhotonNetwork.MasterClient.ActorNumber) return;
        if (data is object[] msg && msg.Length >= 2 && msg[0] is string list && msg[1] is string spot)
        {
            ApplyVips(list);
            // The spot from the host is kept only up to 64 characters; ParseSpot rejects anything
            // malformed.
            if (spot.Length <= 64) _truckSpot = spot;   // trusted source only, and sanity capped
            return;
        }
        // An older single-string format is still accepted, without a door spot.
        if (data is string s) ApplyVips(s);
    }

    private void ApplyVips(string msg)
    {
        _vips.Clear();
        foreach (var line in msg.Split('\n'))
        {
            var f = line.Split('|');
            // Only entries with exactly a name and a group count, and at most 12 VIPs.
            if (f.Length == 2 && f[0].Length > 0 && _vips.Count < 12)
                _vips.Add((Clean(f[0]), Clean(f[1])));
        }
    }

    // VIP screen on the side wall: VIP players with their group, updated as they join
    private void VipScreen()
    {
        var pos = new Vector3(CinemaHalf - 0.15f, 3.3f, 0);
        Box("VipFrame", pos, new Vector3(0.06f, 4.7f, 8.4f), Glow(new Color(0.85f, 0.62f, 0.15f)), false);
        Box("VipPanel", pos + new Vector3(-0.04f, 0, 0), new Vector3(0.04f, 4.5f, 8.2f),
            Glow(new Color(0.03f, 0.02f, 0.04f)), false);
        var face = new GameObject("VipFace").transform;
        face.SetParent(_build, false);
        face.localPosition = pos + new Vector3(-0.08f, 0, 0);
        face.localRotation = Quaternion.Euler(0, 90, 0);
        var t = FaceText(face, new Vector3(-3.9f, 2.05f, 0), TextAnchor.UpperLeft, 0.032f);
        t.text = "<color=#FFD15A><b>VIP MEMBERS</b></color>";
        _vipBoards.Add((t, face));
        Lamp(pos + new Vector3(-1.5f, 0, 0), new Color(1f, 0.8f, 0.4f), 5f, 0.8f);
    }

    // Ticker around all four interior walls, near the top: chars sit on wall planes so
    // they stay straight, and a letter always lives on one wall only
    private void Marquee()
    {
        _ribbonChars.Clear();
        // Enough letter slots to fill the full wall run: 160 / 0.34 gives 470 slots, with spaces
        // left as null gaps.
        var walk = CinemaHalf * 8 / RibbonStep;
        for (int i = 0, n = Mathf.FloorToInt(walk); i < n; i++)
        {
            var c = RibbonText[i % RibbonText.Length];
            if (c == ' ') { _ribbonChars.Add(null); continue; }
            var go = new GameObject("RibbonChar");
            go.transform.SetParent(_build, false);
            var t = go.AddComponent<TextMesh>();
            t.font = TextFont;
            t.fontSize = 96;
            t.characterSize = 0.036f;
            t.fontStyle = FontStyle.Bold;
            t.anchor = TextAnchor.MiddleCenter;
            t.color = c == '-' ? new Color(0.7f, 0.55f, 1f) : new Color(1f, 0.82f, 0.35f);
            t.text = c.ToString();
            go.GetComponent<MeshRenderer>().sharedMaterial = TextFont.material;
            _ribbonChars.Add(go.transform);
        }
        UpdateMarquee();
    }

    private void UpdateMarquee()
    {
        var side = CinemaHalf * 2;
        var wrap = side * 4;
        var scroll = Time.unscaledTime * RibbonSpeed;
        for (var i = 0; i < _ribbonChars.Count; i++)
        {
            var tr = _ribbonChars[i];
            if (tr == null) continue;
            // Each letter's distance along the run, wrapped at 160 (four 40-unit walls), moves
            // backward by the scroll.
            var d = Mathf.Repeat(i * RibbonStep - scroll, wrap);
            // Min(3) guards d exactly at the wrap length; each letter sits on one wall only, so
            // none bends round a corner.
            var wall = Mathf.Min(3, Mathf.FloorToInt(d / side));
            var rot = Quaternion.Euler(0, wall * 90, 0);
            // Example: d = 55 gives wall 1, 15 units along it, starting from that wall's left end.
            tr.localPosition = rot * new Vector3(-CinemaHalf + (d - wall * side),
                CinemaHeight - 4f, CinemaHalf - RibbonInset);
            tr.localRotation = rot;
        }
    }

    private void UpdateVipText()
    {
        if (_vipBoards.Count == 0) return;
        var sb = new System.Text.StringBuilder("<color=#FFD15A><b>VIP MEMBERS</b></color>\n");
        if (_vips.Count == 0) sb.Append("<color=#888888>no VIPs online</color>");
        var t = Time.unscaledTime;
        for (var i = 0; i < _vips.Count; i++)
        {
            var (name, group) = _vips[i];
            // A green dot marks a VIP who is in the cinema right now, matched by cleaned name.
            sb.Append('\n').Append(_inRoom.Contains(name) ? "<color=#5CFF8A>●</color> " : "<color=#555555>●</color> ");
            for (var c = 0; c < name.Length; c++)
            {
                // Fire: mostly red, some spots hot orange-yellow, white where hottest
                var h = Mathf.PerlinNoise(c * 0.45f + i * 3.1f, t * 3.2f);
                var col = h < 0.5f
                    ? Color.Lerp(new Color(0.75f, 0.05f, 0.02f), new Color(1f, 0.45f, 0.08f), h * 2f)
                    : Color.Lerp(new Color(1f, 0.45f, 0.08f), Color.white, (h - 0.5f) * 2f);
                sb.Append("<b><color=#").Append(ColorUtility.ToHtmlStringRGB(col)).Append('>')
                  .Append(name[c]).Append("</color></b>");
            }
            sb.Append("  <color=#C9A2FF>").Append(group).Append("</color>");
        }
        var text = sb.ToString();
        foreach (var (board, _) in _vipBoards) board.text = text;
    }

    private void Brighten(bool on)
    {
        if (on)
        {
            // The scene's own fog and ambient are saved only once, so a second call does not
            // overwrite them with the cinema's values.
            if (!_envSaved)
            {
                _envSaved = true;
                _envFog = RenderSettings.fog;
                _envMode = RenderSettings.ambientMode;
                _envAmbient = RenderSettings.ambientLight;
                _envIntensity = RenderSettings.ambientIntensity;
            }
            RenderSettings.fog = false;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.34f, 0.32f, 0.42f);
            RenderSettings.ambientIntensity = 1f;
        }
        else if (_envSaved)
        {
            // Hand the main camera back its normal range and layers
            if (_farCam != null)
            {
                _farCam.farClipPlane = _farOld;
                if (_cullOld != null) _farCam.layerCullDistances = _cullOld;
            }
            _farCam = null;

            _envSaved = false;
            RenderSettings.fog = _envFog;
            RenderSettings.ambientMode = _envMode;
            RenderSettings.ambientLight = _envAmbient;
            RenderSettings.ambientIntensity = _envIntensity;
        }
    }

    // The cinema room is bigger than the normal view range: give the camera a longer far
    // plane (saved and handed back on close), and draw every layer out that far
    private void SeeFar(Camera cam)
    {
        if (cam == null) return;
        // When the main camera changes, the old one is restored before the new one's values are
        // saved.
        if (cam != _farCam)
        {
            if (_farCam != null)
            {
                _farCam.farClipPlane = _farOld;
                if (_cullOld != null) _farCam.layerCullDistances = _cullOld;
            }
            _farCam = cam;
            _farOld = cam.farClipPlane;
            _cullOld = cam.layerCullDistances;
        }
        if (cam.farClipPlane < ViewDistance) cam.farClipPlane = ViewDistance;
        // Any per-layer cull distance would hide parts of the room before ViewDistance, so all are
        // reset to zero.
        foreach (var d in cam.layerCullDistances)
            if (d > 0)
            {
                cam.layerCullDistances = new float[32];
                break;
            }
        // Fog is forced off every frame, in case the game turns it back on.
        RenderSettings.fog = false;
    }

    private static bool Facing(Transform face, Camera cam) =>
        cam != null && Vector3.Dot(cam.transform.position - face.position, -face.forward) > 0;

    private TextMesh FaceText(Transform face, Vector3 at, TextAnchor anchor, float size)
    {
        var go = new GameObject("Text");
        go.transform.SetParent(face, false);
        go.transform.localPosition = at;
        var t = go.AddComponent<TextMesh>();
        t.font = TextFont;
        t.fontSize = 96;
        t.characterSize = size;
        t.richText = true;
        t.anchor = anchor;
        t.alignment = anchor == TextAnchor.UpperLeft ? TextAlignment.Left : TextAlignment.Center;
        go.GetComponent<MeshRenderer>().sharedMaterial = TextFont.material;
        return t;
    }

    private void Sign(Vector3 at, float yaw, string text, float size, Color color)
    {
        var go = new GameObject("Sign");
        go.transform.SetParent(_build, false);
        go.transform.localPosition = at;
        go.transform.localRotation = Quaternion.Euler(0, yaw, 0);
        var t = go.AddComponent<TextMesh>();
        t.font = TextFont;
        t.fontSize = 96;
        t.characterSize = size;
        t.richText = true;
        t.fontStyle = FontStyle.Bold;
        t.anchor = TextAnchor.MiddleCenter;
        t.alignment = TextAlignment.Center;
        t.text = $"<color=#{ColorUtility.ToHtmlStringRGB(color)}>{text}</color>";
        go.GetComponent<MeshRenderer>().sharedMaterial = TextFont.material;
    }

    private void Lamp(Vector3 at, Color color, float range, float intensity)
    {
        var l = new GameObject("Lamp").AddComponent<Light>();
        l.transform.SetParent(_build, false);
        l.transform.localPosition = at;
        l.type = LightType.Point;
        l.range = range;
        l.intensity = intensity;
        l.color = color;
        l.shadows = LightShadows.None;
    }

    public static bool InCinema { get; private set; }

    // The truck door to the cinema room, and every door's walk-through/press check.
    // Returns true while the player is in the cinema room.
    private bool UpdateDoors(bool ready)
    {
        // Doors whose objects were destroyed along with their room are dropped first, so the loops
        // below never touch a dead transform.
        _doors.RemoveAll(d => d.T == null);

        // The cinema lives in every level's truck (not the main menu) while the host owns the cinema
        var inLevel = ready && Net.HostIsOwner && !SemiFunc.RunIsLobbyMenu() &&
                      (SemiFunc.RunIsLobby() || SemiFunc.RunIsLevel() || SemiFunc.RunIsShop());
        // The cached truck screen belongs to the level; it is forgotten off-level and found again
        // in the next one.
        if (!inLevel) _truckAnchor = null;
        if (inLevel && Net.CanControl && PlaceTruckDoorRequested) PlaceTruckDoorHere();
        // Only the controlling client sends; _vipSentAt throttles the broadcast to once every 3 s.
        if (inLevel && Net.CanControl && Time.unscaledTime > _vipSentAt) SendVips();

        if (InCinema)
        {
            // Leaving the level, or losing the room object, closes the cinema with no fade-out.
            if (!inLevel || _cinema == null)
            {
                CloseCinema();
                _fade = 0f;
                REPOCinemaPlugin.Log.LogInfo("Cinema room closed: level changed.");
                return false;
            }
            var pc = PlayerController.instance;
            // Falling below the cinema floor puts the player back at its spawn, unless a teleport
            // is already under way.
            if (!_moving && pc.rb.position.y < CinemaPos.y - 3f) Teleport(CinemaSpawn(), Quaternion.identity);
            UpdateCinema();
        }

        // Every truck looks different: drop the door when the level or its spot changes
        // and let it spawn again.
        var level = LevelGenerator.Instance != null ? LevelGenerator.Instance.GetInstanceID() : 0;
        // The truck door is rebuilt when the level changes (LevelGenerator instance id) or the
        // host moves its spot.
        if (_truckDoor != null && (!inLevel || level != _truckDoorLevel || _truckSpot != _truckDoorSpot))
        {
            Destroy(_truckDoor);
            _truckDoor = null;
        }
        // No door is built while the player is in the welcome room, and none until a pose can be
        // found.
        if (_truckDoor == null && inLevel && !Inside && TruckDoorPose(out var pos, out var rot))
        {
            _truckDoor = new GameObject("REPOCinema_TruckDoor");
            _truckDoorLevel = level;
            _truckDoorSpot = _truckSpot;
            _truckDoor.transform.SetPositionAndRotation(pos, rot);
            MakeDoor(_truckDoor.transform, Vector3.zero, 0, "CINEMA ROOM",
                new Color(0.55f, 0.35f, 1f), false, "Go to the cinema room",
                () => StartCoroutine(Move(GoCinema)));
            // Built while already in the cinema, the door starts hidden; CloseCinema shows it
            // again.
            if (InCinema) _truckDoor.SetActive(false);
        }

        // After any door fires, all doors stay inert for 2 s, so a player coming out of a doorway
        // does not go straight back through.
        if (!_moving && Time.time > _doorReadyAt && PlayerController.instance != null)
            foreach (var d in _doors)
            {
                if (!d.T.gameObject.activeInHierarchy) continue;
                var local = d.T.InverseTransformPoint(PlayerController.instance.rb.position);
                // Walking into the doorway box (1.2 wide, 0.5 deep, 3 high in door space) triggers
                // it just like pressing while looking at it.
                if (Mathf.Abs(local.x) < 0.6f && Mathf.Abs(local.z) < 0.25f && local.y > -0.6f && local.y < 2.4f ||
                    LookingAt(d.Center) && Pressed())
                {
                    _doorReadyAt = Time.time + 2f;
                    d.Go();
                    break;
                }
            }
        return InCinema;
    }

    // The truck's screen is the anchor the door spot is measured from
    private Transform TruckAnchor()
    {
        if (_truckAnchor != null) return _truckAnchor;
        var screen = TruckScreenText.instance;
        return _truckAnchor = screen != null ? screen.transform : null;
    }

    private static bool ParseSpot(string s, out Vector3 p, out float yaw)
    {
        p = Vector3.zero;
        yaw = 0;
        var f = (s ?? "").Split(',');
        // A spot is exactly four comma-separated invariant numbers: x, y, z in truck space and a
        // yaw in degrees; anything else means no spot.
        if (f.Length != 4) return false;
        var v = new float[4];
        for (var i = 0; i < 4; i++)
            if (!float.TryParse(f[i], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out v[i])) return false;
        p = new Vector3(v[0], v[1], v[2]);
        yaw = v[3];
        return true;
    }

    private bool TruckDoorPose(out Vector3 pos, out Quaternion rot)
    {
        // On the controlling client the configured spot is read fresh each time; viewers use the
        // spot the host broadcast with the VIP list.
        if (Net.CanControl) _truckSpot = REPOCinemaPlugin.TruckDoorSpot.Value ?? "";   // the host's own spot governs everyone

        var anchor = TruckAnchor();
        // A saved spot is measured in the truck screen's space, so it follows the truck in every
        // level.
        if (anchor != null && ParseSpot(_truckSpot, out var local, out var deg))
        {
            pos = anchor.TransformPoint(local);
            rot = Quaternion.Euler(0, anchor.eulerAngles.y + deg, 0);
            return true;
        }

        // Fallback: an offset from the player's spawn pose, using TruckDoorOffset.
        pos = SpawnPosRef(PlayerAvatar.instance);
        var facing = SpawnRotRef(PlayerAvatar.instance).eulerAngles.y;
        // A zero spawn position means the spawn is not known yet; no door is placed and the next
        // frame tries again.
        if (pos == Vector3.zero)
        {
            rot = Quaternion.identity;
            return false;
        }

        var o = TruckDoorOffset();
        rot = Quaternion.Euler(0, facing + o.z, 0);
        // Example with the default offset (-1.3, 1.8, -90): 1.3 to the spawn's left, 1.8 ahead,
        // turned 90 degrees left, then pulled 0.4 back along the door's own forward.
        pos = pos + Quaternion.Euler(0, facing, 0) * new Vector3(o.x, 0, o.y) - rot * Vector3.forward * 0.4f;
        return true;
    }

    private void PlaceTruckDoorHere()
    {
        // Cleared first, so a failed placement does not retry every frame.
        PlaceTruckDoorRequested = false;
        var anchor = TruckAnchor();
        var player = PlayerAvatar.instance;
        var cam = Camera.main;
        if (anchor == null || player == null || cam == null)
        {
            REPOCinemaPlugin.Log.LogWarning("Truck door: no truck here to place it in.");
            return;
        }
        var local = anchor.InverseTransformPoint(player.transform.position);
        // Stored as the yaw relative to the truck, turned 180 degrees so the door faces back
        // toward the player who placed it; Repeat keeps it in 0 to 360.
        var face = Mathf.Repeat(cam.transform.eulerAngles.y + 180f - anchor.eulerAngles.y, 360f);
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Written with the invariant culture so that ParseSpot, which also parses invariant, reads
        // it back the same on any locale.
        REPOCinemaPlugin.TruckDoorSpot.Value = string.Format(inv, "{0:0.00}, {1:0.00}, {2:0.00}, {3:0}",
            local.x, local.y, local.z, face);
        _vipSentAt = 0f;   // push the spot out to the room now
        REPOCinemaPlugin.Log.LogInfo("Truck door placed: " + REPOCinemaPlugin.TruckDoorSpot.Value);
    }

    // door_truck = "offsetX, offsetY, facing" (facing is the door's own yaw relative to the
    // player's spawn facing)
    private static Vector3 TruckDoorOffset()
    {
        var f = (REPOCinemaPlugin.TruckDoor.Value ?? "").Split(',');
        // Any field that fails to parse drops the whole setting back to the default offset.
        return f.Length == 3 &&
               float.TryParse(f[0], System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var x) &&
               float.TryParse(f[1], System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var y) &&
               float.TryParse(f[2], System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var z)
            ? new Vector3(x, y, z)
            : new Vector3(-1.3f, 1.8f, -90);
    }

    private string DoorHint()
    {
        foreach (var d in _doors)
            if (d.T != null && d.T.gameObject.activeInHierarchy && LookingAt(d.Center))
                return d.Hint;
        return null;
    }

    /// <summary>
    /// One move at a time: _moving blocks a second door, and the action runs only once the screen
    /// is fully black.
    /// </summary>
    private IEnumerator Move(Action move)
    {
        if (_moving) yield break;
        _moving = true;
        yield return FadeTo(1f, 0.5f);
        try
        {
            // An exception in the move is logged rather than thrown, so _moving is always reset
            // and the fade always lifts.
            if (PlayerController.instance != null) move();
        }
        catch (Exception e)
        {
            REPOCinemaPlugin.Log.LogError("Cinema door: " + e);
        }
        // A short pause in black lets the teleport settle before the screen fades back in.
        yield return new WaitForSecondsRealtime(0.25f);
        _moving = false;
        yield return FadeTo(0f, 0.8f);
    }

    /// <summary>
    /// Entering from the welcome room first stops its music and tears it down, so only one of the
    /// two rooms exists at a time.
    /// </summary>
    private void GoCinema()
    {
        if (Inside)
        {
            if (_music != null) _music.Stop();
            Cleanup();
        }
        BuildCinema();
        // InCinema is set before the teleport so the next UpdateDoors already runs the cinema
        // logic.
        InCinema = true;
        Brighten(true);
        Teleport(CinemaSpawn(), Quaternion.identity);
        if (_truckDoor != null) _truckDoor.SetActive(false);
        REPOCinemaPlugin.Log.LogInfo("Cinema room: entered.");
    }

    private void GoTruck()
    {
        // Back to the player's truck spawn point; the remembered return spot is only a fallback
        var avatar = PlayerAvatar.instance;
        var pos = avatar != null ? SpawnPosRef(avatar) : Vector3.zero;
        var rot = avatar != null ? SpawnRotRef(avatar) : Quaternion.identity;
        // A zero spawn position means unknown; the spot remembered on entering the welcome room is
        // used instead.
        if (pos == Vector3.zero)
        {
            pos = _returnPos;
            rot = _returnRot;
        }
        // The cinema is closed before teleporting, which also restores the lighting and the main
        // camera's far plane.
        CloseCinema();
        Teleport(pos, rot);
        REPOCinemaPlugin.Log.LogInfo("Cinema room: left to the truck.");
    }

    /// <summary>
    /// Closing shows the truck door again; it is hidden the whole time the player is in the cinema.
    /// </summary>
    private void CloseCinema()
    {
        Brighten(false);
        InCinema = false;
        if (_cinema != null) Destroy(_cinema);
        _cinema = null;
        DropCinemaDecor();
        if (_truckDoor != null) _truckDoor.SetActive(true);
    }

    // The cinema room hangs 400 above the level
    private static Vector3 CinemaSpawn() => CinemaPos + new Vector3(0, 0.2f, -17f);

    /// <summary>
    /// The room is parented to no scene and hidden from saving, so it survives scene loads until
    /// CloseCinema destroys it.
    /// </summary>
    private void BuildCinema()
    {
        if (_cinema != null) Destroy(_cinema);
        _cinema = new GameObject("REPOCinema_CinemaRoom");
        DontDestroyOnLoad(_cinema);
        _cinema.hideFlags = HideFlags.HideAndDontSave;
        _cinema.transform.position = CinemaPos;
        // Every helper below builds into _build; it is reset to null at the end so later builds go
        // back into the welcome room.
        _build = _cinema.transform;

        var floor = Lit(new Color(0.06f, 0.06f, 0.09f));
        var wall = Lit(new Color(0.05f, 0.05f, 0.1f));
        var ceiling = Lit(new Color(0.01f, 0.01f, 0.03f));
        var fullWide = CinemaHalf * 2;
        Box("Floor", new Vector3(0, -0.1f, 0), new Vector3(fullWide, 0.2f, fullWide), floor);
        Box("Ceiling", new Vector3(0, CinemaHeight + 0.1f, 0), new Vector3(fullWide, 0.2f, fullWide), ceiling);
        for (var i = 0; i < 4; i++)
        {
            var r = Quaternion.Euler(0, i * 90, 0);
            var w = Box("Wall", Vector3.zero, new Vector3(fullWide, CinemaHeight, 0.2f), wall);
            w.transform.localPosition = r * new Vector3(0, CinemaHeight / 2f, CinemaHalf + 0.1f);
            w.transform.localRotation = r;
            var strip = Box("Strip", Vector3.zero, new Vector3(fullWide, 0.05f, 0.05f),
                Glow(new Color(0.35f, 0.25f, 0.8f)), false);
            strip.transform.localPosition = r * new Vector3(0, 0.1f, CinemaHalf - 0.05f);
            strip.transform.localRotation = r;
        }
        foreach (var pos in new[]
                 {
                     new Vector3(-10, 8, -10), new Vector3(CinemaHeight, 8, -10),
                     new Vector3(-10, 8, CinemaHeight), new Vector3(CinemaHeight, 8, CinemaHeight),
                     new Vector3(0, 8, 0)
                 })
        {
            var l = new GameObject("Light").AddComponent<Light>();
            l.transform.SetParent(_cinema.transform, false);
            l.transform.localPosition = pos;
            l.type = LightType.Point;
            l.range = 26;
            l.intensity = 1.6f;
            l.color = new Color(0.6f, 0.55f, 1f);
            l.shadows = LightShadows.None;
        }

        // Back door: straight back to the truck
        MakeDoor(_cinema.transform, new Vector3(0, 0, -19.5f), 180, "TO TRUCK",
            new Color(1f, 0.6f, 0.2f), true, "Go to the truck", () => StartCoroutine(Move(GoTruck)));

        CinemaDecor();
        // Called after all the decor is built, so every lamp's base colour is recorded for the VIP
        // flash to return to.
        RememberRoomLights();
        _build = null;
    }

    private class Door
    {
        public Transform T;
        public Transform Center;
        public string Hint;
        public Action Go;
        public Material Way;
        public Light Glow;
        public Light Scanner;
        public Color Base;
    }

    // One door under the given parent.
    // Frame + doorway portal, sign above, its own light, and a hint the prompt can show.
    private void MakeDoor(Transform parent, Vector3 at, float yaw, string label,
        Color color, bool solid, string hint, Action go)
    {
        // MakeDoor builds into the door's own transform and then restores the previous build
        // target, so it can be called while the cinema or welcome room is being built.
        var parentWas = _build;
        var d = new GameObject("Door_" + label).transform;
        d.SetParent(parent, false);
        d.localPosition = at;
        d.localRotation = Quaternion.Euler(0, yaw, 0);
        _build = d;

        var frame = Lit(new Color(0.12f, 0.1f, 0.1f));
        Box("PostL", new Vector3(-0.8f, 1.25f, 0), new Vector3(0.15f, 2.5f, 0.3f), frame, solid);
        Box("PostR", new Vector3(0.8f, 1.25f, 0), new Vector3(0.15f, 2.5f, 0.3f), frame, solid);
        Box("Lintel", new Vector3(0, 2.55f, 0), new Vector3(1.75f, 0.15f, 0.3f), frame, solid);

        var way = Glow(color * 0.45f);
        Box("Doorway", new Vector3(0, 1.22f, 0.05f), new Vector3(1.45f, 2.44f, 0.02f), way, false);

        Box("SignBack", new Vector3(0, 3.05f, 0.06f), new Vector3(2.3f, 0.55f, 0.04f),
            Glow(new Color(0.04f, 0.03f, 0.06f)), false);
        var sign = new GameObject("Sign");
        sign.transform.SetParent(d, false);
        sign.transform.localPosition = new Vector3(0, 3.05f, 0);
        var t = sign.AddComponent<TextMesh>();
        t.font = TextFont;
        t.fontSize = 96;
        t.characterSize = 0.021f;
        t.richText = true;
        t.fontStyle = FontStyle.Bold;
        t.anchor = TextAnchor.MiddleCenter;
        t.alignment = TextAlignment.Center;
        t.text = $"<color=#{ColorUtility.ToHtmlStringRGB(Color.Lerp(color, Color.white, 0.55f))}>{label}</color>";
        sign.GetComponent<MeshRenderer>().sharedMaterial = TextFont.material;

        var signLight = new GameObject("SignLight").AddComponent<Light>();
        signLight.transform.SetParent(d, false);
        signLight.transform.localPosition = new Vector3(0, 3.05f, -0.7f);
        signLight.type = LightType.Point;
        signLight.range = 3.5f;
        signLight.intensity = 2.5f;
        signLight.color = color;
        signLight.shadows = LightShadows.None;

        var light = new GameObject("DoorLight").AddComponent<Light>();
        light.transform.SetParent(d, false);
        light.transform.localPosition = new Vector3(0, 1.2f, -0.8f);
        light.type = LightType.Point;
        light.range = 3f;
        light.intensity = 1.2f;
        light.color = color;
        light.shadows = LightShadows.None;

        var center = new GameObject("Center").transform;
        center.SetParent(d, false);
        center.localPosition = new Vector3(0, 1.2f, 0);

        var door = new Door { T = d, Center = center, Hint = hint, Go = go, Way = way, Glow = light, Base = color };
        // Doors labelled "CINEMA ROOM" replace their action with the ticket scan, which then runs
        // the given move itself.
        if (label == "CINEMA ROOM")
        {
            // Cinema room doors only: scan your ticket before stepping through
            Box("Scanner", new Vector3(0.8f, 1.25f, -0.2f), new Vector3(0.2f, 0.3f, 0.12f),
                Lit(new Color(0.1f, 0.1f, 0.12f)), false);
            Box("ScannerGlass", new Vector3(0.8f, 1.25f, -0.27f), new Vector3(0.14f, 0.2f, 0.01f),
                Glow(new Color(0.2f, 0.5f, 1f)), false);
            door.Scanner = new GameObject("ScannerLight").AddComponent<Light>();
            door.Scanner.transform.SetParent(d, false);
            door.Scanner.transform.localPosition = new Vector3(0.8f, 1.25f, -0.5f);
            door.Scanner.type = LightType.Point;
            door.Scanner.range = 1.5f;
            door.Scanner.intensity = 1.5f;
            door.Scanner.color = new Color(0.2f, 0.5f, 1f);
            door.Scanner.shadows = LightShadows.None;
            // The lambda captures the Door object so the gate can tint and restore this door's own
            // lights.
            door.Go = () => StartCoroutine(TicketGate(door));
            door.Hint = "Scan your ticket";
        }
        _doors.Add(door);
        _build = parentWas;
    }

    public static bool Inside { get; private set; }

    // The owner's pictures and music for the welcome room
    public static string Folder => Path.Combine(Paths.ConfigPath, "REPOCinema", "WelcomeRoom");

    private void Start()
    {
        Net.ExtraEvent += OnExtra;
        try
        {
            Directory.CreateDirectory(Folder);
            var guide = Path.Combine(Folder, "README.txt");
            if (!File.Exists(guide))
                File.WriteAllText(guide,
                    "REPO Cinema welcome room (owner)\r\n\r\n" +
                    "Pictures (PNG or JPG, any size, 16:9 looks best):\r\n" +
                    "  front         - wall with \"Welcome <name> to <room> Room\" (the wall you face)\r\n" +
                    "  right, left   - side walls\r\n" +
                    "  back1, back2  - wall behind you\r\n" +
                    "  e.g. front.png, back2.jpg\r\n\r\n" +
                    "Music: music.ogg, music.wav or music.mp3 (loops, max 8 MB).\r\n" +
                    "Viewers don't need these files: the mod sends them from the owner when they join.\r\n");
        }
        catch (Exception e)
        {
            REPOCinemaPlugin.Log.LogWarning("Welcome room folder: " + e.Message);
        }
    }

    private void Update()
    {
        // Received pictures and music belong to the owner of the room just left; they are dropped
        // so a different host never shows them.
        if (!Net.InRoom && (Received.Count > 0 || _receivedMusic != null))   // left the server: drop guest copies
        {
            foreach (var t in Received.Values)
                if (t != null) Destroy(t);
            Received.Clear();
            _receivedMusic = null;
            _clip = null;
            _parts.Clear();
        }

        var avatar = PlayerAvatar.instance;
        var pc = PlayerController.instance;
        // Ready only once the local avatar has spawned, the level is generated and the game is in
        // its main state; doors, the cinema and the welcome room all wait for it.
        var ready = Net.InRoom && avatar != null && pc != null && SpawnedRef(avatar)
                    && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated
                    && GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main;

        // While the player is in the cinema room, the welcome room logic is skipped entirely.
        if (UpdateDoors(ready)) return;

        // Turning the welcome room off in the config while inside walks the player out through the
        // normal exit.
        if (!REPOCinemaPlugin.WelcomeRoomEnabled.Value && !PreviewRequested)
        {
            if (Inside && !_exiting) StartCoroutine(Exit());
            return;
        }

        if (Inside)
        {
            // A level change or the room vanishing ends the visit on the spot, without the exit
            // animation.
            if (!ready || _root == null)
            {
                Abort("level changed");
                return;
            }

            Animate();
            if (!_exiting)
            {
                // Music switch: on the music stand, or anywhere with the M key (panel and chat closed)
                if (LookingAt(_musicButton) && Pressed() ||
                    !CinemaController.PanelOpen && !CinemaIdentity.ChatActive &&
                    Input.GetKeyDown(KeyCode.M))
                {
                    REPOCinemaPlugin.WelcomeRoomMuted.Value =
                        !REPOCinemaPlugin.WelcomeRoomMuted.Value;
                    if (_music != null) _music.mute = REPOCinemaPlugin.WelcomeRoomMuted.Value;
                    if (_musicButton != null) _musicButton.localPosition += Vector3.down * 0.03f;
                    _musicPressedAt = Time.time;
                }
            }
            // MaxStay is 300 s; after five minutes the viewer is sent back to the truck on their
            // own.
            if (!_exiting && !_moving && Time.time - _enteredAt > MaxStay) StartCoroutine(Exit());

            // Falling through the floor puts the player back on the spawn spot, 3 units being the
            // margin below the floor.
            if (!_exiting && pc.rb.position.y < _root.transform.position.y - 3f)
                Teleport(RoomSpawn(), _root.transform.rotation);   // keep them on the stage
            return;
        }

        // Outside a room the remembered room name is cleared, so rejoining the same room shows the
        // welcome room again.
        if (!PhotonNetwork.InRoom) _doneRoom = "";

        // Counts up only while ready, and resets to zero otherwise.
        _spawnedFor = ready ? _spawnedFor + Time.deltaTime : 0f;

        if (PreviewRequested && ready)
        {
            PreviewRequested = false;
            Enter(avatar);
            return;
        }

        var room = PhotonNetwork.CurrentRoom?.Name ?? "";
        // Each Photon room gets the welcome room only once per session (_doneRoom), and only in
        // the lobby, level or shop, never in the main menu.
        if (!ready || room == _doneRoom || SemiFunc.RunIsLobbyMenu() ||
            !(SemiFunc.RunIsLobby() || SemiFunc.RunIsLevel() || SemiFunc.RunIsShop()))
        {
            if (_holdBlack)
            {
                _holdBlack = false;
                _fade = 0f;
            }
            return;
        }

        // Viewers in the owner's room: keep the screen black until the welcome room is built
        if (Net.HostIsOwner && !Net.CanControl && REPOCinemaPlugin.WelcomeRoomEnabled.Value)
        {
            _fade = 1f;
            _holdBlack = true;
        }

        // The 0.3 s wait lets the game finish its own spawn placement, which would otherwise
        // override the teleport.
        if (_spawnedFor < 0.3f) return;   // give the spawn time to finish first

        if (!Net.HostIsOwner) return;
        // Marked done before entering, so a failed entry is not retried every frame.
        _doneRoom = room;

        // Ask the owner for the room's pictures and music
        if (Net.HostIsOwner && !Net.CanControl && PhotonNetwork.MasterClient != null)
            PhotonNetwork.RaiseEvent(AssetRequestEvent, null,
                new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } },
                SendOptions.SendReliable);

        // Viewers in the owner's room get the welcome room
        if (Net.HostIsOwner && !Net.CanControl)
            Enter(avatar);
    }

    private void Enter(PlayerAvatar avatar)
    {
        _holdBlack = false;
        try
        {
            EnterRoom(avatar);
        }
        catch (Exception e)
        {
            REPOCinemaPlugin.Log.LogError("Welcome room failed: " + e);
            // A failed build is torn down and the fade cleared, so the viewer is never left on a
            // black screen.
            Cleanup();
            _fade = 0f;
        }
    }

    private void EnterRoom(PlayerAvatar avatar)
    {
        _returnPos = SpawnPosRef(avatar);
        _returnRot = SpawnRotRef(avatar);
        // A zero spawn position is taken as "not set", and the player's current position is used
        // instead.
        if (_returnPos == Vector3.zero)
        {
            _returnPos = PlayerController.instance.rb.position;
            _returnRot = PlayerController.instance.transform.rotation;
        }

        // The room is built 250 units above the return spot and turned only about the vertical
        // axis, so its floor stays level.
        Build(_returnPos + Vector3.up * Lift, Quaternion.Euler(0, _returnRot.eulerAngles.y, 0));
        // _root is created by Build just above, so RoomSpawn can be used right away.
        Teleport(RoomSpawn(), _root.transform.rotation);

        Inside = true;
        _exiting = false;
        _enteredAt = Time.time;
        _fade = 1f;
        StartCoroutine(FadeTo(0, 1.2f));
        StartCoroutine(PlayMusic());
        REPOCinemaPlugin.Log.LogInfo("Welcome room: entered.");
    }

    // Near the back wall of the welcome room, facing the doors
    private Vector3 RoomSpawn() => _root.transform.TransformPoint(new Vector3(0, 0.2f, -Half + 1.8f));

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

        var startVol = _music != null ? _music.volume : 0f;
        for (float t = 0; t < 1.4f; t += Time.unscaledDeltaTime)
        {
            if (_music != null) _music.volume = Mathf.Lerp(startVol, 0, t / 1.4f);
            if (_button != null) _button.localScale = new Vector3(0.35f, 0.06f, 0.35f) *
                                                      (1 + Mathf.Sin(t * 20) * 0.08f);
            // The screen starts to darken after 0.5 s and is fully black at 1.4 s, while the music
            // fades out over the whole 1.4 s.
            _fade = Mathf.Clamp01((t - 0.5f) / 0.9f);
            yield return null;
        }

        _fade = 1f;
        // The teleport happens while the screen is black, before the room is destroyed.
        if (PlayerController.instance != null) Teleport(_returnPos, _returnRot);
        Cleanup();
        yield return new WaitForSecondsRealtime(0.25f);
        yield return FadeTo(0f, 1f);
    }

    private void Abort(string why)
    {
        REPOCinemaPlugin.Log.LogInfo("Welcome room closed: " + why + ".");
        Cleanup();
        _fade = 0f;
    }

    /// <summary>
    /// Destroying _root removes every welcome-room object, so only the references and lists are
    /// cleared here.
    /// </summary>
    private void Cleanup()
    {
        Inside = false;
        _exiting = false;
        if (_root != null) Destroy(_root);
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
        var start = _fade;
        for (float t = 0; t < seconds; t += Time.unscaledDeltaTime)
        {
            _fade = Mathf.Lerp(start, target, t / seconds);
            yield return null;
        }
        _fade = target;
    }

    /// <summary>
    /// The controller, its rigidbody, the avatar and its rigidbody are all moved with velocity
    /// zeroed; moving only one would let the physics pull the player back.
    /// </summary>
    private static void Teleport(Vector3 pos, Quaternion rot)
    {
        var pc = PlayerController.instance;
        pc.transform.position = pos;
        pc.transform.rotation = rot;
        pc.rb.position = pos;
        pc.rb.rotation = rot;
        pc.rb.velocity = Vector3.zero;

        // Move the avatar's own rigidbody and transform too, then turn the camera aim
        var avatar = PlayerAvatar.instance;
        if (avatar != null)
        {
            var rb = AvatarRbRef(avatar);
            if (rb != null)
            {
                rb.position = pos;
                rb.rotation = rot;
                rb.velocity = Vector3.zero;
            }
            avatar.transform.position = pos;
            avatar.transform.rotation = rot;
        }

        // The camera aim is turned too, so the player looks the way the new rotation faces.
        if (CameraAim.Instance != null) CameraAim.Instance.SetPlayerAim(rot, true);
    }

    private static bool Pressed() =>
        !CinemaController.PanelOpen && !CinemaIdentity.ChatActive &&
        (SemiFunc.InputDown(InputKey.Grab) || Input.GetMouseButtonDown(0));

    private static bool LookingAt(Transform target, float angle = 22f)
    {
        var cam = Camera.main;
        if (cam == null || target == null) return false;
        var to = target.position - cam.transform.position;
        // Doors and buttons react only within 2.6 units and inside the given cone (22 degrees by
        // default).
        return to.magnitude < 2.6f && Vector3.Angle(cam.transform.forward, to) < angle;
    }

    // ----------------------------------------------------------------- world

    private static Font TextFont =>
        _font != null ? _font : _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

    private void Build(Vector3 pos, Quaternion rot)
    {
        Cleanup();

        _root = new GameObject("REPOCinema_WelcomeRoom");
        DontDestroyOnLoad(_root);
        _root.hideFlags = HideFlags.HideAndDontSave;
        _root.transform.SetPositionAndRotation(pos, rot);

        var wood = Lit(new Color(0.28f, 0.14f, 0.07f));
        var carpet = Lit(new Color(0.35f, 0.06f, 0.08f));
        var dark = Lit(new Color(0.08f, 0.05f, 0.04f));
        var trim = Glow(new Color(0.9f, 0.65f, 0.15f));

        Box("Floor", new Vector3(0, -0.1f, 0), new Vector3(Half * 2, 0.2f, Half * 2), wood);
        Box("Ceiling", new Vector3(0, Height + 0.1f, 0), new Vector3(Half * 2, 0.2f, Half * 2), dark);
        // Wall panelling
        Box("WallFront", new Vector3(0, Height / 2, Half + 0.1f), new Vector3(Half * 2, Height, 0.2f), carpet);
        Box("WallBack", new Vector3(0, Height / 2, -Half - 0.1f), new Vector3(Half * 2, Height, 0.2f), carpet);
        Box("WallRight", new Vector3(Half + 0.1f, Height / 2, 0), new Vector3(0.2f, Height, Half * 2), carpet);
        Box("WallLeft", new Vector3(-Half - 0.1f, Height / 2, 0), new Vector3(0.2f, Height, Half * 2), carpet);
        // Wooden panels along the bottom of the walls
        for (var i = 0; i < 4; i++)
        {
            var r = Quaternion.Euler(0, i * 90, 0);
            var panel = Box("Panel", Vector3.zero, new Vector3(Half * 2, 1f, 0.06f), wood, false);
            panel.transform.localPosition = r * new Vector3(0, 0.5f, Half - 0.03f);
            panel.transform.localRotation = r;
        }

        var room = REPOCinemaPlugin.RoomName.Value;
        var fmt = REPOCinemaPlugin.WelcomeRoomFront.Value;
        // The stock greeting is cut down to the room name, since the player's name already hangs
        // above the carpet.
        if (fmt == "Welcome {name} to {room} Room") fmt = "{room} Room";
        var front = fmt.Replace("{name}", Clean(CinemaController.LocalName())).Replace("{room}", room);
        Wall(new[] { "front" }, 0, front, trim);
        Wall(new[] { "right" }, 90, REPOCinemaPlugin.WelcomeRoomRight.Value, trim);
        Wall(new[] { "back1", "back2" }, 180, REPOCinemaPlugin.WelcomeRoomBack.Value, trim);
        Wall(new[] { "left" }, 270, REPOCinemaPlugin.WelcomeRoomLeft.Value, trim);

        Lighting();
        Furniture(wood, dark);
        Button();
        RedCarpet();

        // Music player is local only
        _music = _root.AddComponent<AudioSource>();
        _music.loop = true;
        _music.spatialBlend = 0;
        _music.playOnAwake = false;
        if (AudioManager.instance != null) _music.outputAudioMixerGroup = AudioManager.instance.MusicMasterGroup;
    }

    // Wall slot(s): picture quads + one caption; the back wall holds two pictures side by side
    private void Wall(string[] keys, float yaw, string line, Material frame)
    {
        var r = Quaternion.Euler(0, yaw, 0);
        // One key gives one large centred picture; two keys give two smaller ones at x = -2.6 and
        // 2.6.
        bool one = keys.Length == 1;
        var size = one ? new Vector2(5.4f, 3.1f) : new Vector2(3.1f, 1.75f);
        float y = one ? 2.35f : 2.2f;

        for (var k = 0; k < keys.Length; k++)
        {
            float x = one ? 0 : (k == 0 ? -2.6f : 2.6f);
            var f = Box("Frame", Vector3.zero, new Vector3(size.x + 0.2f, size.y + 0.2f, 0.05f), frame, false);
            f.transform.localPosition = r * new Vector3(x, y, Half - 0.03f);
            f.transform.localRotation = r;

            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(quad.GetComponent<Collider>());
            quad.transform.SetParent(_root.transform, false);
            quad.transform.localPosition = r * new Vector3(x, y, Half - 0.07f);
            quad.transform.localRotation = r;
            quad.transform.localScale = new Vector3(size.x, size.y, 1);
            var pic = Glow(Color.white);   // self-lit so it stays readable in the dark
            var tex = Picture(keys[k]);
            // Received pictures first, then the local folder, then a generated gradient.
            SetTex(pic, tex != null ? tex : Placeholder(yaw, k));
            quad.GetComponent<Renderer>().sharedMaterial = pic;
            // Kept by key so a picture that arrives later can swap onto this wall.
            _picMats[keys[k]] = pic;
        }

        var sign = new GameObject("Sign");
        sign.transform.SetParent(_root.transform, false);
        sign.transform.localPosition = r * new Vector3(0, one ? 4.3f : 3.95f, Half - 0.12f);
        sign.transform.localRotation = r;
        var t = sign.AddComponent<TextMesh>();
        t.font = TextFont;
        t.fontSize = 96;
        t.characterSize = 0.045f;
        t.richText = true;
        t.anchor = TextAnchor.MiddleCenter;
        t.alignment = TextAlignment.Center;
        t.fontStyle = FontStyle.Bold;
        sign.GetComponent<MeshRenderer>().sharedMaterial = TextFont.material;
        var text = Clean(line);
        // Lines over 30 characters shrink in proportion: 45 characters gives 2/3 of the size.
        if (text.Length > 30) t.characterSize *= 30f / text.Length;   // long lines still fit the wall
        // Skew is the wall's quarter turn (0 to 3) and offsets its rainbow and pulse.
        _signs.Add((t, text, yaw / 90f));
    }

    private void Lighting()
    {
        foreach (var pos in new[] { new Vector3(-2.5f, Height - 0.4f, 0), new Vector3(2.5f, Height - 0.4f, 0) })
        {
            var l = new GameObject("Lamp").AddComponent<Light>();
            l.transform.SetParent(_root.transform, false);
            l.transform.localPosition = pos;
            l.type = LightType.Point;
            l.range = 9;
            l.intensity = 1.6f;
            l.color = new Color(1f, 0.72f, 0.45f);
        }

        // Marquee bulbs along the ceiling edges, cycling through colours
        var mat = Glow(Color.white);
        for (var side = 0; side < 4; side++)
        {
            var r = Quaternion.Euler(0, side * 90, 0);
            for (var i = 0; i <= 11; i++)
            {
                var at = -5.5f + i;
                // The droop repeats every 4 bulbs: 0, 0.18, 0.25, 0.18 units.
                var droop = Mathf.Sin(i % 4 / 4f * Mathf.PI) * 0.25f;
                var bulb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Destroy(bulb.GetComponent<Collider>());
                bulb.transform.SetParent(_root.transform, false);
                bulb.transform.localPosition = r * new Vector3(at, Height - 0.3f - droop, Half - 0.25f);
                bulb.transform.localScale = Vector3.one * 0.12f;
                var rend = bulb.GetComponent<Renderer>();
                // Every bulb gets its own material copy (material, not sharedMaterial), so each
                // can cycle its colour on its own.
                rend.material = mat;
                // The offset runs through all 48 bulbs, so the colour wave goes round the whole
                // room.
                _bulbs.Add((rend, (side * 12 + i) * 0.13f));
            }
        }
    }

    private void Furniture(Material wood, Material dark)
    {
        var linen = Lit(new Color(0.95f, 0.9f, 0.8f));
        var flame = Glow(new Color(1f, 0.6f, 0.15f));
        var cloth = Lit(new Color(0.15f, 0.02f, 0.03f));

        // Tables and chairs
        foreach (var spot in new[] { new Vector2(-3.4f, 2.2f), new Vector2(3.4f, 2.2f), new Vector2(-3.4f, -2.2f), new Vector2(3.4f, -2.2f) })
        {
            var p = new Vector3(spot.x, 0, spot.y);
            Cyl("TableLeg", p + new Vector3(0, 0.38f, 0), new Vector3(0.12f, 0.38f, 0.12f), dark);
            Cyl("TableTop", p + new Vector3(0, 0.78f, 0), new Vector3(1.1f, 0.03f, 1.1f), cloth);
            for (var s = -1; s <= 1; s += 2) Chair(p + new Vector3(s * 0.95f, 0, 0), s > 0 ? -90 : 90, wood);
            Candle(p + new Vector3(0, 0.81f, 0), linen, flame);
        }

        // Bar against the back wall
        Box("Bar", new Vector3(0, 0.55f, -Half + 0.6f), new Vector3(5f, 1.1f, 0.7f), wood);
        Box("BarTop", new Vector3(0, 1.12f, -Half + 0.6f), new Vector3(5.2f, 0.05f, 0.85f), dark, false);
        for (var i = 0; i < 3; i++)
            Candle(new Vector3(-2 + i * 2, 1.15f, -Half + 0.6f), linen, flame, 0.18f);

        // Candles: one clump per corner
        foreach (var corner in new[] { new Vector2(1, 1), new Vector2(-1, 1), new Vector2(1, -1), new Vector2(-1, -1) })
            for (var i = 0; i < 3; i++)
                Candle(new Vector3(corner.x * (Half - 0.5f) - corner.x * i * 0.18f, 0,
                        corner.y * (Half - 0.5f) - (i == 2 ? corner.y * 0.2f : 0)),
                    linen, flame, 0.3f + i * 0.12f);
    }

    private void Chair(Vector3 at, float yaw, Material m)
    {
        var r = Quaternion.Euler(0, yaw, 0);
        Box("Seat", at + new Vector3(0, 0.45f, 0), new Vector3(0.45f, 0.06f, 0.45f), m).transform.localRotation = r;
        Box("Back", at + r * new Vector3(0, 0.75f, -0.21f), new Vector3(0.45f, 0.6f, 0.05f), m, false)
            .transform.localRotation = r;
        foreach (var leg in new[] { new Vector3(-0.19f, 0, -0.19f), new Vector3(0.19f, 0, -0.19f),
                     new Vector3(-0.19f, 0, 0.19f), new Vector3(0.19f, 0, 0.19f) })
            Box("Leg", at + r * leg + new Vector3(0, 0.22f, 0), new Vector3(0.04f, 0.44f, 0.04f), m, false);
    }

    private void Candle(Vector3 at, Material wax, Material flame, float height = 0.18f)
    {
        Cyl("Candle", at + new Vector3(0, height / 2, 0), new Vector3(0.06f, height / 2, 0.06f), wax, false);
        var f = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        Destroy(f.GetComponent<Collider>());
        f.transform.SetParent(_root.transform, false);
        f.transform.localPosition = at + new Vector3(0, height + 0.035f, 0);
        f.transform.localScale = new Vector3(0.035f, 0.06f, 0.035f);
        f.GetComponent<Renderer>().sharedMaterial = flame;

        // Only the first 10 candles get a light; the rest show a flame only.
        if (_candles.Count >= 10) return;   // a few flickering lights, not a light per candle
        var l = new GameObject("CandleLight").AddComponent<Light>();
        l.transform.SetParent(_root.transform, false);
        l.transform.localPosition = at + new Vector3(0, height + 0.15f, 0);
        l.type = LightType.Point;
        l.range = 3.5f;
        l.intensity = 1.2f;
        l.color = new Color(1f, 0.6f, 0.25f);
        l.shadows = LightShadows.None;
        // A random seed per light keeps the flickers out of step.
        _candles.Add((l, UnityEngine.Random.value * 100));
    }

    // Two doors (to the truck, to the cinema room) and the music button between them
    private void Button()
    {
        var metal = Lit(new Color(0.25f, 0.25f, 0.28f));
        MakeDoor(_root.transform, new Vector3(-1.9f, 0, 1.4f), 0, "TO TRUCK",
            new Color(1f, 0.6f, 0.2f), true, "Go to the truck", () => StartCoroutine(Exit()));
        MakeDoor(_root.transform, new Vector3(1.9f, 0, 1.4f), 0, "CINEMA ROOM",
            new Color(0.55f, 0.35f, 1f), true, "Go to the cinema room",
            () => StartCoroutine(Move(GoCinema)));
        Cyl("MusicStand", new Vector3(0, 0.45f, 0.6f), new Vector3(0.35f, 0.45f, 0.35f), metal);
        var btn = Cyl("MusicButton", new Vector3(0, 0.93f, 0.6f), Vector3.one, Glow(Color.green), false);
        btn.transform.localScale = new Vector3(0.24f, 0.04f, 0.24f);
        _musicButton = btn.transform;
        _musicRend = btn.GetComponent<Renderer>();

        var label = new GameObject("MusicLabel");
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
        var t = Time.time;

        // Wall captions: rainbow letters that gently pulse
        foreach (var (board, text, skew) in _signs)
        {
            // No sign is built with a negative skew, so this red pulse branch is never taken by
            // the walls built here.
            if (skew < 0)
                board.text = $"<color=#{ColorUtility.ToHtmlStringRGB(Color.Lerp(Color.white, new Color(1f, 0.3f, 0.3f), Mathf.PingPong(t * 2f, 1f)))}>{text}</color>";
            else
            {
                board.text = Rainbow(text, t * 0.35f + skew * 0.25f);
                var bob = 1 + Mathf.Sin(t * 1.6f + skew) * 0.04f;
                board.transform.localScale = new Vector3(bob, bob, bob);
            }
        }

        // Candle flame
        foreach (var (l, seed) in _candles)
            l.intensity = 0.9f + Mathf.PerlinNoise(seed, t * 6f) * 0.7f;

        // Marquee lights
        foreach (var (rend, offset) in _bulbs)
        {
            var c = Color.HSVToRGB(Mathf.Repeat(t * 0.15f + offset * 0.3f, 1f), 0.8f, 1f);
            SetGlow(rend.material, c * (0.7f + Mathf.Sin(t * 3f + offset * 8f) * 0.3f));
        }

        // Music switch light follows its state
        if (_musicButton != null)
        {
            var muted = REPOCinemaPlugin.WelcomeRoomMuted.Value;
            // The button pops back up 0.15 s after a press.
            if (Time.time - _musicPressedAt > 0.15f) _musicButton.localPosition = new Vector3(0, 0.93f, 0.6f);
            SetGlow(_musicRend.material,
                muted ? new Color(0.35f, 0.35f, 0.35f) : Color.Lerp(new Color(0.1f, 0.8f, 0.2f), new Color(0.4f, 1f, 0.5f), Mathf.PingPong(t, 1f)));
            _musicLabel.text = muted
                ? "<color=#AAAAAA>MUSIC: OFF</color>\n<size=50>press to turn on</size>"
                : "<color=#66FF88>MUSIC: ON</color>\n<size=50>press to turn off</size>";
        }

        if (_arrow != null)
            _arrow.localPosition = new Vector3(0, 1.75f + Mathf.Sin(t * 4f) * 0.08f, 0.6f);
        if (_buttonLight != null && !_exiting)
            _buttonLight.intensity = 1.5f + Mathf.Sin(t * 5f) * 1f;
        if (_button != null && !_exiting) _button.Rotate(0, 40f * Time.deltaTime, 0, Space.World);
    }

    private static string Rainbow(string s, float shift)
    {
        var sb = new System.Text.StringBuilder(s.Length * 24);
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == ' ' || s[i] == '\n') { sb.Append(s[i]); continue; }
            var c = Color.HSVToRGB(Mathf.Repeat(shift + i * 0.035f, 1f), 0.65f, 1f);
            sb.Append("<color=#").Append(ColorUtility.ToHtmlStringRGB(c)).Append('>')
              .Append(s[i]).Append("</color>");
        }
        return sb.ToString();
    }

    // -------------------------------------------------------- pictures from the owner

    public const byte AssetEvent = 184;
    public const byte AssetRequestEvent = 185;
    public const byte AssetAckEvent = 186;
    /// <summary>
    /// 32 KB chunks; OnExtra rejects any part larger than this.
    /// </summary>
    private const int ChunkSize = 32 * 1024;
    private const int Window = 6;              // chunks in flight per room member

    private static readonly string[] PictureKeys = { "front", "right", "left", "back1", "back2" };
    private static readonly Dictionary<string, Texture2D> Received = new();
    /// <summary>
    /// Holds the extension of the music received from the owner; null means the local folder is
    /// used.
    /// </summary>
    private string _receivedMusic;   // ".ogg" / ".wav" / ".mp3", saved for this session only
    private readonly Dictionary<int, Transfer> _sendingTo = new();
    private readonly Dictionary<string, byte[][]> _parts = new();

    private List<(string, byte[])> _outgoing;   // files from this device, encoded once

    private class Transfer
    {
        public int Inflight;
        public float LastAck;
    }

    private void OnAssetRequest(int actor)
    {
        // Only the owner sends, and only one transfer per actor at a time; a repeated request
        // during a transfer is ignored.
        if (!Net.CanControl || !REPOCinemaPlugin.WelcomeRoomEnabled.Value || _sendingTo.ContainsKey(actor)) return;
        // Files are read and encoded once, on the first request, and then reused for every later
        // viewer; changes in the folder after that are not picked up.
        _outgoing ??= PrepareAssets();
        if (_outgoing.Count > 0) StartCoroutine(SendAssets(actor));
    }

    private static List<(string, byte[])> PrepareAssets()
    {
        var list = new List<(string, byte[])>();
        foreach (var key in PictureKeys)
        {
            var tex = LoadPicture(key);
            // Pictures are scaled to at most 1280 wide and re-encoded as JPG at quality 82 to keep
            // the chunk count down.
            if (tex != null) list.Add((key, Shrink(tex, 1280).EncodeToJPG(82)));
        }
        foreach (var ext in new[] { ".ogg", ".wav", ".mp3" })
        {
            var file = Path.Combine(Folder, "music" + ext);
            if (!File.Exists(file)) continue;
            var bytes = File.ReadAllBytes(file);
            // 8 << 20 is 8 MB, the size named in the README; larger music is left out, with a
            // warning.
            if (bytes.Length > 8 << 20) REPOCinemaPlugin.Log.LogWarning("Welcome room music is over 8 MB; viewers won't get it.");
            else list.Add(("music" + ext, bytes));
            // Only the first music file found, in the order ogg, wav, mp3, is used, even when it
            // is too large to send.
            break;
        }
        var total = list.Sum(x => (long)x.Item2.Length);
        REPOCinemaPlugin.Log.LogInfo($"Welcome room assets ready: {list.Count} files, {total / 1024} KB.");
        return list;
    }

    private static Texture2D Shrink(Texture2D src, int maxWidth)
    {
        // A picture that is already narrow enough is returned as it is, not copied.
        if (src.width <= maxWidth) return src;
        var w = maxWidth;
        // Height keeps the aspect ratio: 1920x1080 shrinks to 1280x720.
        var h = Mathf.RoundToInt(src.height * (maxWidth / (float)src.width));
        var rt = RenderTexture.GetTemporary(w, h);
        Graphics.Blit(src, rt);
        // The active render texture is set, read back and then restored, so other rendering is not
        // left drawing into rt.
        var old = RenderTexture.active;
        RenderTexture.active = rt;
        var copy = new Texture2D(w, h, TextureFormat.RGB24, false);
        copy.ReadPixels(new Rect(0, 0, w, h), 0, 0);
        copy.Apply();
        RenderTexture.active = old;
        RenderTexture.ReleaseTemporary(rt);
        return copy;
    }

    private IEnumerator SendAssets(int actor)
    {
        var transfer = new Transfer { LastAck = Time.unscaledTime };
        _sendingTo[actor] = transfer;
        var opts = new RaiseEventOptions { TargetActors = new[] { actor } };
        foreach (var (key, data) in _outgoing)
        {
            // Ceiling division: a 70,000-byte file gives (70000 + 32767) / 32768 = 3 chunks, the
            // last one 4,464 bytes long.
            var total = (data.Length + ChunkSize - 1) / ChunkSize;
            for (var i = 0; i < total; i++)
            {
                // Flow control: at most Window (6) chunks, about 192 KB, wait unacknowledged per
                // receiver; the coroutine waits a frame at a time until an ack frees a slot.
                while (transfer.Inflight >= Window)
                {
                    // The transfer stops if no ack arrived for 15 seconds, if this client left the
                    // room, or if the receiver is gone; removing it from _sendingTo lets a later
                    // request start over.
                    if (Time.unscaledTime - transfer.LastAck > 15f || !Net.InRoom ||
                        PhotonNetwork.CurrentRoom?.GetPlayer(actor) == null)
                    {
                        REPOCinemaPlugin.Log.LogInfo($"Welcome room transfer to actor {actor} stopped (no answer or left).");
                        _sendingTo.Remove(actor);
                        yield break;
                    }
                    yield return null;
                }
                // Only the last chunk is shorter; every other chunk is exactly ChunkSize.
                var len = Mathf.Min(ChunkSize, data.Length - i * ChunkSize);
                var chunk = new byte[len];
                Buffer.BlockCopy(data, i * ChunkSize, chunk, 0, len);
                PhotonNetwork.RaiseEvent(AssetEvent, new object[] { key, i, total, chunk }, opts, SendOptions.SendReliable);
                transfer.Inflight++;
            }
        }
        _sendingTo.Remove(actor);
        REPOCinemaPlugin.Log.LogInfo($"Welcome room assets sent to actor {actor}.");
    }

    private void OnExtra(byte code, int sender, object data)
    {
        if (code == AssetRequestEvent) { OnAssetRequest(sender); return; }
        if (code == VipEvent) { OnVips(sender, data); return; }
        if (code == AssetAckEvent)
        {
            if (_sendingTo.TryGetValue(sender, out var t))
            {
                // Clamped at zero so a late or extra ack can never push the in-flight count
                // negative and open the window wider than Window.
                t.Inflight = Mathf.Max(0, t.Inflight - 1);
                t.LastAck = Time.unscaledTime;
            }
            return;
        }
        if (code != AssetEvent || data is not object[] msg || msg.Length != 4) return;
        // Assets are taken only from the master client while the host owns the cinema; events from
        // anyone else are ignored.
        if (!Net.HostIsOwner || PhotonNetwork.MasterClient == null ||
            sender != PhotonNetwork.MasterClient.ActorNumber) return;
        if (msg[0] is not string key || msg[1] is not int idx || msg[2] is not int total || msg[3] is not byte[] part)
            return;
        // Bounds checks before indexing: at most 400 chunks of 32 KB each (about 12.5 MB), and no
        // chunk longer than the sender's chunk size.
        if (total <= 0 || total > 400 || idx < 0 || idx >= total || part.Length > ChunkSize) return;
        // Only the fixed picture keys and the three music names are accepted, so the key can never
        // name another file or temp path.
        if (Array.IndexOf(PictureKeys, key) < 0 && key != "music.ogg" && key != "music.wav" && key != "music.mp3") return;

        // Every accepted chunk is acknowledged, even a duplicate, because the sender only frees a
        // window slot per ack; without it the sender stalls and gives up after 15 seconds.
        PhotonNetwork.RaiseEvent(AssetAckEvent, null,
            new RaiseEventOptions { TargetActors = new[] { sender } }, SendOptions.SendReliable);

        // A chunk count that differs from the stored set means a new transfer of that key began:
        // the old partial parts are dropped and collection restarts, so stale chunks never mix
        // with new ones.
        if (!_parts.TryGetValue(key, out var chunks) || chunks.Length != total) _parts[key] = chunks = new byte[total][];
        chunks[idx] = part;
        // Any missing index means the file is not complete yet; duplicate chunks just overwrite
        // their slot, so a resend never corrupts the result.
        foreach (var c in chunks) if (c == null) return;
        _parts.Remove(key);

        var all = new List<byte>();
        foreach (var c in chunks) all.AddRange(c);
        Complete(key, all.ToArray());
    }

    private void Complete(string key, byte[] data)
    {
        // Received music is written to one temp file per extension, and PlayMusic loads it back
        // from disk through a file URI.
        if (key.StartsWith("music."))
        {
            var ext = key.Substring(5);
            // Substring(5) keeps the dot, so "music.ogg" gives ".ogg".
            if (ext != ".ogg" && ext != ".wav" && ext != ".mp3") return;   // only the formats the player knows
            try
            {
                File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "repocinema_welcome" + ext), data);
            }
            catch (Exception e)
            {
                REPOCinemaPlugin.Log.LogWarning("Welcome room music save: " + e.Message);
                return;
            }
            _receivedMusic = ext;
            // Clearing the clip makes the next PlayMusic load the newly received file instead of
            // the old one.
            _clip = null;
            // Music that arrives after the viewer entered starts at once; otherwise it waits until
            // the next entry.
            if (Inside && !_exiting) StartCoroutine(PlayMusic());
            return;
        }
        if (Array.IndexOf(PictureKeys, key) < 0) return;
        var tex = new Texture2D(2, 2);
        // LoadImage resizes the 2x2 texture to the decoded image; on failure the texture is
        // destroyed and the old picture stays.
        if (!tex.LoadImage(data))
        {
            Destroy(tex);
            return;
        }
        // The replaced texture is destroyed so repeated transfers do not pile up textures;
        // Received is static and outlives this component.
        if (Received.TryGetValue(key, out var old) && old != null) Destroy(old);
        Received[key] = tex;
        // A picture that is already on the wall is swapped in place, so a viewer who entered
        // before the transfer finished sees it appear.
        if (_picMats.TryGetValue(key, out var m)) SetTex(m, tex);
    }

    // ------------------------------------------------------------- pictures
    // Received from the owner first, else from the local welcome-room folder.

    private static Texture2D Picture(string key) =>
        Received.TryGetValue(key, out var tex) ? tex : LoadPicture(key);

    private static Texture2D LoadPicture(string name)
    {
        // Only exact key names
        foreach (var ext in new[] { ".png", ".jpg", ".jpeg" })
        {
            var file = Path.Combine(Folder, name + ext);
            if (!File.Exists(file)) continue;
            try
            {
                var tex = new Texture2D(2, 2);
                if (tex.LoadImage(File.ReadAllBytes(file))) return tex;
            }
            catch (Exception e)
            {
                REPOCinemaPlugin.Log.LogWarning($"Welcome room picture {file}: {e.Message}");
            }
        }
        return null;
    }

    // Generated fallback so a missing picture is never a blank wall
    private static Texture2D Placeholder(float yaw, int i)
    {
        var tex = new Texture2D(64, 36);
        var hue = Mathf.Repeat(yaw / 360f + i * 0.12f, 1f);
        for (var y = 0; y < 36; y++)
            for (var x = 0; x < 64; x++)
                tex.SetPixel(x, y, Color.HSVToRGB(Mathf.Repeat(hue + x / 400f, 1f), 0.6f, 0.25f + y / 36f * 0.35f));
        tex.Apply();
        return tex;
    }

    // ------------------------------------------------------------------ music

    private IEnumerator PlayMusic()
    {
        if (_clip == null && !_clipLoading)
            foreach (var (ext, type) in new[]
                     { (".ogg", AudioType.OGGVORBIS), (".wav", AudioType.WAV), (".mp3", AudioType.MPEG) })
            {
                var file = _receivedMusic != null
                    ? Path.Combine(Path.GetTempPath(), "repocinema_welcome" + ext)   // received from the owner
                    : Path.Combine(Folder, "music" + ext);
                // With received music, only the one extension that arrived is tried, so an older
                // temp file of another format is never played.
                if (_receivedMusic != null && ext != _receivedMusic) continue;   // one received file, one format
                if (!File.Exists(file)) continue;
                // _clipLoading stops a second PlayMusic from loading at the same time; that one
                // just skips loading.
                _clipLoading = true;
                // The web request loads a local file through its file URI; the using disposes it
                // even when the coroutine stops.
                using var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, type);
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                    _clip = DownloadHandlerAudioClip.GetContent(req);
                else
                    REPOCinemaPlugin.Log.LogWarning("Welcome room music: " + req.error);
                _clipLoading = false;
                break;
            }
        if (_clip == null || _music == null || _exiting) yield break;
        // An already playing source is left alone, so a second call does not restart the track.
        if (_music.isPlaying) yield break;
        _music.clip = _clip;
        _music.mute = REPOCinemaPlugin.WelcomeRoomMuted.Value;
        _music.volume = 0;
        _music.Play();
        // Fade in; a muted room fades in the same way, silently
        var target = REPOCinemaPlugin.WelcomeRoomMusicVolume.Value;
        // The fade-in stops if the room is left or begins its exit.
        for (float t = 0; t < 2f && _music != null && !_exiting; t += Time.unscaledDeltaTime)
        {
            _music.volume = target * t / 2f;
            yield return null;
        }
        if (_music != null && !_exiting) _music.volume = target;
    }

    // ------------------------------------------------------------ drawing

    private GameObject Box(string name, Vector3 pos, Vector3 size, Material m, bool collide = true) =>
        Part(name, PrimitiveType.Cube, pos, size, m, collide);

    private GameObject Cyl(string name, Vector3 pos, Vector3 size, Material m, bool collide = true) =>
        Part(name, PrimitiveType.Cylinder, pos, size, m, collide);

    private GameObject Part(string name, PrimitiveType type, Vector3 pos, Vector3 size, Material m, bool collide)
    {
        var go = GameObject.CreatePrimitive(type);
        go.name = name;
        if (!collide) Destroy(go.GetComponent<Collider>());
        // Parts go under _build when set, otherwise under the welcome room root.
        go.transform.SetParent(_build != null ? _build : _root.transform, false);
        go.transform.localPosition = pos;
        go.transform.localScale = size;
        go.GetComponent<Renderer>().sharedMaterial = m;
        return go;
    }

    private static Material Lit(Color c)
    {
        var m = new Material(Shader.Find("Standard")) { color = c };
        m.SetFloat("_Glossiness", 0.25f);
        return m;
    }

    private static Material Glow(Color c)
    {
        // Unlit shaders are tried first; if none exists, a black Standard material with emission
        // gives the same self-lit look.
        foreach (var name in new[] { "Unlit/Texture", "UI/Default", "Sprites/Default" })
        {
            var shader = Shader.Find(name);
            if (shader != null) return new Material(shader) { color = c };
        }
        var fallback = new Material(Shader.Find("Standard")) { color = Color.black };
        fallback.EnableKeyword("_EMISSION");
        fallback.SetColor("_EmissionColor", c);
        return fallback;
    }

    private static void SetGlow(Material m, Color c)
    {
        // Emission materials from the fallback are tinted through their emission colour, the
        // others through the main colour.
        if (m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION")) m.SetColor("_EmissionColor", c);
        else m.color = c;
    }

    private static void SetTex(Material m, Texture tex)
    {
        m.mainTexture = tex;
        // For the emission fallback the texture must also drive the emission map, or the picture
        // would show as black.
        if (m.IsKeywordEnabled("_EMISSION"))
        {
            m.SetTexture("_EmissionMap", tex);
            m.SetColor("_EmissionColor", Color.white);
        }
    }

    /// <summary>
    /// Angle brackets are removed so names cannot inject rich-text tags into the boards and signs.
    /// </summary>
    private static string Clean(string s) => (s ?? "").Replace("<", "").Replace(">", "").Trim();

    private void OnGUI()
    {
        // The full-screen black overlay draws whenever fade is above zero, in both rooms.
        if (_fade > 0.001f)
        {
            if (_black == null)
            {
                _black = new Texture2D(1, 1);
                _black.SetPixel(0, 0, Color.black);
                _black.Apply();
            }
            var old = GUI.color;
            GUI.color = new Color(1, 1, 1, _fade);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _black);
            GUI.color = old;
        }

        // No hints while moving or leaving
        if (_exiting || _moving) return;
        _hintStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter, richText = true };
        _hintStyle.normal.textColor = Color.white;
        var hint = DoorHint();
        if (hint != null)
        {
            GUI.Label(new Rect(0, Screen.height * 0.6f, Screen.width, 40), "<b>[E]</b>  " + hint, _hintStyle);
            return;
        }

        if (!Inside) return;
        if (LookingAt(_musicButton, 12))
            GUI.Label(new Rect(0, Screen.height * 0.6f, Screen.width, 40),
                REPOCinemaPlugin.WelcomeRoomMuted.Value ? "<b>[E]</b>  Turn the music on" : "<b>[E]</b>  Turn the music off",
                _hintStyle);
    }

    // Red carpet with gold edges and ropes, and the player's own name lit above it
    private void RedCarpet()
    {
        var carpet = Lit(new Color(0.5f, 0.03f, 0.05f));
        var gold = Glow(new Color(0.85f, 0.62f, 0.15f));
        Box("Carpet", new Vector3(0, 0.012f, -2.725f), new Vector3(1.6f, 0.02f, 5.75f), carpet, false);
        foreach (var side in new[] { -0.82f, 0.82f })
            Box("CarpetEdge", new Vector3(side, 0.015f, -2.725f), new Vector3(0.05f, 0.025f, 5.75f), gold, false);

        // Red velvet rope and gold posts along both sides of the runner
        foreach (var side in new[] { -1.05f, 1.05f })
        {
            for (var i = 0; i < 4; i++)
                Cyl("RopePost", new Vector3(side, 0.45f, -Half + 1f + i * 1.6f), new Vector3(0.07f, 0.45f, 0.07f), gold, false);
            Box("Rope", new Vector3(side, 0.82f, -2.6f), new Vector3(0.04f, 0.04f, 4.8f), carpet, false);
        }

        var who = Clean(CinemaController.LocalName());
        var marker = new GameObject("CarpetName");
        marker.transform.SetParent(_root.transform, false);
        marker.transform.localPosition = new Vector3(0, 3.95f, 1.4f);
        var tm = marker.AddComponent<TextMesh>();
        tm.font = TextFont;
        tm.fontSize = 96;
        tm.characterSize = 0.03f;
        tm.richText = true;
        tm.fontStyle = FontStyle.Bold;
        tm.anchor = TextAnchor.MiddleCenter;
        tm.alignment = TextAlignment.Center;
        tm.text = $"<color=#FFFFFF>Welcome,</color> <color=#FFD15A>{who}</color>";
        marker.GetComponent<MeshRenderer>().sharedMaterial = TextFont.material;
        var l = new GameObject("CarpetNameLight").AddComponent<Light>();
        l.transform.SetParent(_root.transform, false);
        l.transform.localPosition = new Vector3(0, 3.95f, 0.6f);
        l.type = LightType.Point;
        l.range = 3.5f;
        l.intensity = 2;
        l.color = new Color(1f, 0.8f, 0.4f);
        l.shadows = LightShadows.None;
    }

    // Ticket scan at a cinema door: beep, the door turns green, then through
    private IEnumerator TicketGate(Door d)
    {
        // Shares _moving with Move, so a scan cannot start while a teleport runs, and the other
        // way round.
        if (_moving) yield break;
        _moving = true;
        CinemaController.ScanTicket(3.2f);
        // InputDisable holds the player for 1.6 s, covering the 1.3 s before the beep and part of
        // the green light.
        PlayerController.instance?.InputDisable(1.6f);   // scanning holds you still
        yield return new WaitForSecondsRealtime(1.3f);
        Sfx(Beep());
        var green = new Color(0.2f, 1f, 0.4f);
        if (d.T != null)
        {
            SetGlow(d.Way, green * 0.6f);
            if (d.Glow != null)
            {
                d.Glow.color = green;
                d.Glow.intensity = 2.5f;
            }
            if (d.Scanner != null) d.Scanner.color = green;
        }
        yield return new WaitForSecondsRealtime(0.8f);   // show the green light for a moment
        // _moving is freed just before Move, which would otherwise refuse to run.
        _moving = false;
        yield return Move(GoCinema);
        // The door may be destroyed by the move (the cinema or welcome room closing), so every
        // restore step checks it.
        if (d.T != null)
        {
            SetGlow(d.Way, d.Base * 0.45f);
            if (d.Glow != null)
            {
                d.Glow.color = d.Base;
                d.Glow.intensity = 1.2f;
            }
            if (d.Scanner != null) d.Scanner.color = new Color(0.2f, 0.5f, 1f);
        }
    }

    // ------------------------------------------------------------ arrivals
    // Vips get a gold flash (a fanfare, the room lights wash gold, the boards show them),
    // and anyone coming in for the first time gets the camera on their face.

    private float _vipFlashAt = -10f;
    private float _vipShowUntil;
    private string _vipShowText = "";
    private readonly List<(Light, Color)> _roomLights = new();

    private void OnArrive(string name, PlayerAvatar avatar, bool firstVisit)
    {
        string group = null;
        // The last matching entry wins if a name is listed twice.
        foreach (var (n, g) in _vips) if (n == name) group = g;
        var t = Time.unscaledTime;
        if (group != null)
        {
            // The boards show the VIP's name for a few seconds
            _vipShowUntil = t + 6;
            _vipShowText = $"<color=#FFD15A><b>VIP</b></color>\n<size=150><b>{name}</b></size>\n" +
                           $"<color=#C9A2FF>{group}</color>";
            _vipFlashAt = t;
            // The fanfare plays only for the local player inside the cinema.
            if (InCinema) Sfx(Fanfare());
            Spotlight(avatar, name, "<color=#FFD15A>★ VIP</color>");
        }
        else if (firstVisit) Spotlight(avatar, name, "<color=#5CFF8A>NEW GUEST</color>");
    }

    // Live-cam spotlight on one arrival; the AI drone shot cycle resumes after it
    private void Spotlight(PlayerAvatar avatar, string name, string tag)
    {
        // Without a feed camera, that is outside the cinema, there is nothing to aim.
        if (avatar == null || _feedCam == null) return;
        var t = Time.unscaledTime;
        _shot = Shot.Fan;
        _fanTarget = avatar;
        _fanName = name;
        _fanTag = tag;
        _shotStart = t;
        _shotUntil = t + 6;
        var head = avatar.transform.position + Vector3.up * 1.35f;
        _feedCam.transform.position = head + avatar.transform.forward * 2.3f;
        _feedCam.transform.rotation = Quaternion.LookRotation(head - _feedCam.transform.position);
    }

    private void UpdateGreeting(Camera cam)
    {
        var since = Time.unscaledTime - _vipFlashAt;
        if (since < 2.6f)
        {
            // The gold wash ramps up over 0.3 s, holds until 2 s, and fades out by 2.6 s.
            var k = since < 0.3f ? since / 0.3f : since < 2f ? 1f : 1f - (since - 2f) / 0.6f;
            foreach (var (l, baseCol) in _roomLights)
                if (l != null)
                    l.color = Color.Lerp(baseCol, new Color(1f, 0.78f, 0.3f), k);
        }
        else if (since < 3f)   // restore right after the flash ends
            foreach (var (l, baseCol) in _roomLights) if (l != null) l.color = baseCol;

        // During a VIP greeting, the left board column shows the VIP and the right one is blanked,
        // overriding the per-second lists.
        if (Time.unscaledTime < _vipShowUntil)
            foreach (var (board, right, _) in _boards)
            {
                board.text = _vipShowText;
                right.text = "";
            }
    }

    // Every light in the cinema room, with its own colour to return to
    private void RememberRoomLights()
    {
        _roomLights.Clear();
        foreach (var l in _cinema.GetComponentsInChildren<Light>(true))
            _roomLights.Add((l, l.color));
    }

    // ------------------------------------------------------------------ sound
    // Two synthesized cues (no assets needed): a scanner beep for the ticket gate
    // and a short rising fanfare for a vip arrival, both played locally and routed
    // through the game's sound mixer group when one is available.

    private AudioSource _sfx;
    private static AudioClip _beep;
    private static AudioClip _fanfare;

    private void Sfx(AudioClip clip)
    {
        if (_sfx == null)
        {
            _sfx = gameObject.AddComponent<AudioSource>();
            _sfx.spatialBlend = 0;
            _sfx.playOnAwake = false;
            if (AudioManager.instance != null) _sfx.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        }
        _sfx.PlayOneShot(clip, 0.6f);
    }

    private static AudioClip Beep() => _beep != null ? _beep :
        _beep = Tones("TicketBeep", new[] { 1320f, 0f, 1760f }, 0.09f);

    private static AudioClip Fanfare() => _fanfare != null ? _fanfare :
        _fanfare = Tones("VipFanfare", new[] { 523f, 659f, 784f, 1047f, 0f, 784f, 1047f }, 0.14f);

    private static AudioClip Tones(string name, float[] notes, float noteSeconds)
    {
        // 44.1 kHz mono: a 0.09 s note is 3969 samples, so the three-note beep lasts about 0.27 s.
        var n = (int)(44100 * noteSeconds);
        var d = new float[n * notes.Length];
        for (var k = 0; k < notes.Length; k++)
        {
            if (notes[k] <= 0) continue;   // 0 = rest
            for (var i = 0; i < n; i++)
            {
                // A 5 ms linear attack (220.5 samples) stops clicks, then an exponential decay to
                // e^-3 by the end of the note.
                var env = Mathf.Min(1f, i / 220.5f) * Mathf.Exp(-3f * i / n);
                var ph = 2 * Mathf.PI * notes[k] * i / 44100f;
                // The fundamental plus a quieter octave, halved to keep the peak under 0.5.
                d[k * n + i] = (Mathf.Sin(ph) * 0.7f + Mathf.Sin(ph * 2) * 0.2f) * env * 0.5f;
            }
        }
        // Clips are cached statically by Beep and Fanfare, so they are synthesized only once.
        var clip = AudioClip.Create(name, d.Length, 1, 44100, false);
        clip.SetData(d, 0);
        return clip;
    }
}
