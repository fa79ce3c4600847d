/*
 * A free-flying camera replaces the game's main view and, when this player may control the cinema,
 * shares its pose with the other players. Begin creates a second camera that copies the main one.
 * LateUpdate then blanks the main camera's culling mask and draws the drone into the same target
 * one depth higher. Update reads keys and moves the camera in one of three ways: path playback
 * (PlayPath), orbit or follow (Auto), or free flight. The static Feed fields hold the shared pose:
 * LateUpdate writes them on the controlling client and OnExtra writes them from the host's events
 * elsewhere. ShowSelf switches the local avatar's renderers on while the drone or a camera named
 * LiveCam is drawing, and Stop restores the main camera.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;

namespace REPOCinema
{
    /// <summary>
    /// A free camera you fly yourself, made for filming. An extra camera drawn over the game's own one, and while
    /// the player may control the cinema its pose is broadcast so everyone's live feed follows it.
    ///
    /// Controls: WASD move, Space/Ctrl up/down, Shift fast, Alt slow, scroll changes speed, right mouse + scroll
    /// changes the zoom, Q/E roll, R resets roll and zoom, [ ] adjusts smoothing, K adds a point to the path, P plays
    /// the path back, L clears it, O orbits the point in the middle of your view, F follows the nearest player
    /// (N picks the next one), , and . change how long the path takes, H hides the help text, Esc leaves.
    /// </summary>
    public class CinemaDrone : MonoBehaviour
    {
        /// <summary>
        /// Must be assigned before Start runs, because Start subscribes to its ExtraEvent;
        /// CanControl and HostIsOwner are also read from it every frame.
        /// </summary>
        public CinemaNetwork Net;

        /// <summary>
        /// Photon event code for pose packets; LateUpdate raises it and OnExtra matches it.
        /// </summary>
        public const byte PoseEvent = 187;

        /// <summary>
        /// The latest shared drone pose, written locally by LateUpdate while this client controls
        /// the cinema and by OnExtra otherwise.
        /// </summary>
        public static Vector3 FeedPos;
        public static Quaternion FeedRot;
        public static float FeedFov = 60f;
        /// <summary>
        /// Starting at -10 keeps FeedLive false until the first pose arrives, since the gap is then
        /// at least 10 s.
        /// </summary>
        public static float FeedAt = -10f;

        public static bool Active { get; private set; }

        /// <summary>
        /// True for 1.5 s after the last pose; at one send per 0.05 s that is about 30 lost
        /// packets.
        /// </summary>
        public static bool FeedLive => Time.unscaledTime - FeedAt < 1.5f;

        private Camera _cam;
        private Camera _main;
        /// <summary>
        /// The main camera's own mask, kept so that Stop can restore it after LateUpdate zeroes it.
        /// </summary>
        private int _mainMask;
        private float _sentAt;
        /// <summary>
        /// Smoothed velocity in world units per second, eased toward the input each frame.
        /// </summary>
        private Vector3 _vel;
        /// <summary>
        /// Look angles in degrees; pitch is kept signed within -89..89 so free flight never flips
        /// over the pole.
        /// </summary>
        private float _yaw;
        private float _pitch;
        private float _roll;
        private bool _hideHelp;
        private bool _playing;
        private float _playT;
        private GUIStyle _style;

        private Mode _mode;
        /// <summary>
        /// World point that orbit mode circles and looks at.
        /// </summary>
        private Vector3 _focus;
        private float _orbitAngle;
        private PlayerAvatar _target;

        private float _fov = 60f;
        /// <summary>
        /// Zoom target; _fov eases toward it at the smoothing rate.
        /// </summary>
        private float _targetFov = 60f;
        private float _speed = 4f;
        /// <summary>
        /// Index into SmoothLevels, kept within 0..4 by the bracket keys.
        /// </summary>
        private int _smooth = 2;
        /// <summary>
        /// Time constants in seconds for exponential smoothing; a larger value gives slower, softer
        /// motion.
        /// </summary>
        private static readonly float[] SmoothLevels = { 0.02f, 0.12f, 0.30f, 0.6f, 1.1f };
        /// <summary>
        /// Keyframes recorded with K; playback needs at least two.
        /// </summary>
        private readonly List<(Vector3 Pos, Quaternion Rot, float Fov)> _path = new List<(Vector3 Pos, Quaternion Rot, float Fov)>();
        /// <summary>
        /// Whole-path playback time, changed in steps of 3 s and kept within 3..120.
        /// </summary>
        private float _pathSeconds = 12f;
        private float _orbitRadius = 8f;
        private float _orbitHeight = 3f;
        private float _orbitSpeed = 12f;
        private float _followDist = 3.5f;
        private float _followHeight = 1.8f;

        /// <summary>
        /// Whether ShowSelf currently has the avatar forced visible; repeated calls with the same
        /// value return at once.
        /// </summary>
        private static bool _selfShown;
        private static bool _selfLogged;
        private static Transform _selfRoot;
        /// <summary>
        /// Time at which the cached renderer list is rebuilt.
        /// </summary>
        private static float _selfScanAt;
        /// <summary>
        /// Once GetAxisRaw has thrown, it is never tried again.
        /// </summary>
        private static bool _axisFailed;
        /// <summary>
        /// Reflection accessor for PlayerAvatar's playerAvatarVisuals field.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerAvatarVisuals> VisualsRef = AccessTools.FieldRefAccess<PlayerAvatar, PlayerAvatarVisuals>("playerAvatarVisuals");
        /// <summary>
        /// Record exactly which renderers ShowSelf changed, so hiding again reverts only those.
        /// </summary>
        private static readonly List<Renderer> _shownOff = new List<Renderer>();
        private static readonly List<Renderer> _shownShadow = new List<Renderer>();
        private static Renderer[] _selfRends = new Renderer[0];

        private enum Mode
        {
            Free = 0,
            Orbit = 1,
            Follow = 2,
        }

        /// <summary>
        /// The lambdas are attached to Unity's static camera events and act only on a camera named
        /// LiveCam: it shows the avatar before culling and hides it after rendering.
        /// </summary>
        private void Start()
        {
            Net.ExtraEvent += OnExtra;
            // The live feed camera should see the local player's body, which the game hides from its own view.
            Camera.onPreCull += c =>
            {
                if (c != null && c.name == "LiveCam") ShowSelf(true);
            };
            Camera.onPostRender += c =>
            {
                // While the drone is active the avatar stays shown, because the drone view needs
                // it too; Stop hides it.
                if (c != null && c.name == "LiveCam" && !Active) ShowSelf(false);
            };
        }

        /// <summary>
        /// When on, turns on disabled renderers and makes shadow-only renderers cast normally, for
        /// renderers under the local avatar in active objects. When off, it undoes exactly those
        /// changes.
        /// </summary>
        internal static void ShowSelf(bool on)
        {
            if (on == _selfShown) return;
            _selfShown = on;
            if (!on)
            {
                foreach (Renderer r in _shownOff)
                    if (r != null) r.enabled = false;
                foreach (Renderer r in _shownShadow)
                    if (r != null) r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                _shownOff.Clear();
                _shownShadow.Clear();
                return;
            }
            PlayerAvatar mine = PlayerAvatar.instance;
            if (mine == null) return;
            PlayerAvatarVisuals visuals = null;
            // A reflection failure is swallowed, and the avatar's own transform is used as the
            // root instead.
            try { visuals = VisualsRef(mine); }
            catch { }
            Transform root = visuals != null ? visuals.transform : mine.transform;
            // Rescans when the root changes or after 3 s, so new renderers show up without calling
            // GetComponentsInChildren on every LiveCam frame.
            if (_selfRoot != root || Time.unscaledTime > _selfScanAt)
            {
                _selfRoot = root;
                _selfScanAt = Time.unscaledTime + 3f;
                _selfRends = root.GetComponentsInChildren<Renderer>(true);
            }
            int total = 0, inactive = 0;
            foreach (Renderer r in _selfRends)
            {
                total++;
                // Renderers in inactive objects are skipped, because enabling them would not draw
                // anything.
                if (!r.gameObject.activeInHierarchy)
                {
                    inactive++;
                    continue;
                }
                // Only renderers that were off are recorded, so hiding never disables one the game
                // itself had on.
                if (!r.enabled)
                {
                    r.enabled = true;
                    _shownOff.Add(r);
                }
                if (r.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                {
                    r.shadowCastingMode = ShadowCastingMode.On;
                    _shownShadow.Add(r);
                }
            }
            // Logs once per session, the first time the avatar is shown.
            if (!_selfLogged)
            {
                _selfLogged = true;
                REPOCinemaPlugin.Log.LogInfo($"Drone self view: {total} renderers ({inactive} inactive), turned on {_shownOff.Count}, shadow-only {_shownShadow.Count}, layer {root.gameObject.layer}.");
            }
        }

        /// <summary>
        /// Takes a pose only when the host owns the cinema and the packet came from the master
        /// client. It needs 8 finite floats in LateUpdate's order (x, y, z, qx, qy, qz, qw, fov)
        /// and a fov within 1..179.
        /// </summary>
        private void OnExtra(byte code, int sender, object data)
        {
            if (code != PoseEvent || !Net.HostIsOwner || PhotonNetwork.MasterClient == null || sender != PhotonNetwork.MasterClient.ActorNumber) return;
            float[] pose = data as float[];
            if (pose == null || pose.Length < 8) return;
            for (int i = 0; i < 8; i++)
                if (float.IsNaN(pose[i]) || float.IsInfinity(pose[i])) return;
            if (pose[7] < 1f || pose[7] > 179f) return;
            FeedPos = new Vector3(pose[0], pose[1], pose[2]);
            FeedRot = new Quaternion(pose[3], pose[4], pose[5], pose[6]);
            FeedFov = pose[7];
            FeedAt = Time.unscaledTime;
        }

        /// <summary>
        /// Runs after Update has moved the camera. If the main camera has been destroyed, the drone
        /// stops.
        /// </summary>
        private void LateUpdate()
        {
            if (!Active || _cam == null) return;
            if (_main == null)
            {
                Stop();
                return;
            }
            // The mask is saved again whenever it is found non-zero, so a mask the game sets later
            // is the one Stop restores.
            if (_main.cullingMask != 0)
            {
                _mainMask = _main.cullingMask;
                _main.cullingMask = 0;
            }
            // Drawing into the main camera's target makes the drone image take the place of the
            // game's view.
            _cam.targetTexture = _main.targetTexture;
            _cam.depth = _main.depth + 1f;          // Always above what the game might draw on over it.
            if (Net != null && Net.CanControl)
            {
                Transform t = _cam.transform;
                FeedPos = t.position;
                FeedRot = t.rotation;
                FeedFov = _cam.fieldOfView;
                FeedAt = Time.unscaledTime;
                // Throttled to at most one send per 0.05 s (20 per second). Unreliable sending is
                // enough, because each pose replaces the one before.
                if (Time.unscaledTime - _sentAt > 0.05f && PhotonNetwork.InRoom)
                {
                    _sentAt = Time.unscaledTime;
                    // Others only, because the local Feed fields were already set just above.
                    PhotonNetwork.RaiseEvent(PoseEvent,
                        new[] { FeedPos.x, FeedPos.y, FeedPos.z, FeedRot.x, FeedRot.y, FeedRot.z, FeedRot.w, FeedFov },
                        new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                        ExitGames.Client.Photon.SendOptions.SendUnreliable);
                }
            }
        }

        private void Update()
        {
            // The toggle key is ignored while the cinema panel or chat is open, so typing cannot
            // switch the drone.
            if (Input.GetKeyDown(REPOCinemaPlugin.DroneKey.Value) && !CinemaController.PanelOpen && !CinemaIdentity.ChatActive)
            {
                if (Active) Stop();
                else Begin();
            }
            if (!Active) return;
            if (_main == null || PlayerController.instance == null)
            {
                Stop();
                return;
            }
            // Renewed every frame while the drone is on.
            PlayerController.instance.InputDisable(0.25f);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            // While the panel or chat is open, the camera holds its pose and no drone keys are
            // read.
            if (CinemaController.PanelOpen || CinemaIdentity.ChatActive) return;

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Stop();
                return;
            }
            if (Input.GetKeyDown(KeyCode.H)) _hideHelp = !_hideHelp;
            if (Input.GetKeyDown(KeyCode.LeftBracket)) _smooth = Mathf.Max(0, _smooth - 1);
            if (Input.GetKeyDown(KeyCode.RightBracket)) _smooth = Mathf.Min(SmoothLevels.Length - 1, _smooth + 1);
            if (Input.GetKeyDown(KeyCode.K)) _path.Add((_cam.transform.position, _cam.transform.rotation, _fov));
            if (Input.GetKeyDown(KeyCode.L))
            {
                _path.Clear();
                _playing = false;
            }
            // For example 12 → 9 → 6 → 3, and it stops at 3.
            if (Input.GetKeyDown(KeyCode.Comma)) _pathSeconds = Mathf.Max(3f, _pathSeconds - 3f);
            if (Input.GetKeyDown(KeyCode.Period)) _pathSeconds = Mathf.Min(120f, _pathSeconds + 3f);
            // At least two points are needed, because PlayPath always blends point i with point
            // i+1.
            if (Input.GetKeyDown(KeyCode.P) && _path.Count >= 2)
            {
                _playing = !_playing;
                _playT = 0f;
                // Playback forces free mode so orbit or follow does not fight the path. Stopping
                // it takes free flight from the pose reached, as the end of the path does.
                if (_playing) _mode = Mode.Free;
                else
                {
                    SetMode(Mode.Free);
                    float z = _cam.transform.eulerAngles.z;
                    // Converts Unity's 0..360 angle to a signed one, so 350° becomes a roll of
                    // -10°.
                    _roll = z > 180f ? z - 360f : z;
                    _targetFov = _fov;
                }
            }
            if (Input.GetKeyDown(KeyCode.R))
            {
                _roll = 0f;
                _targetFov = 60f;
            }
            // Pressing the key for the current mode returns to free flight.
            if (Input.GetKeyDown(KeyCode.O)) SetMode(_mode == Mode.Orbit ? Mode.Free : Mode.Orbit);
            if (Input.GetKeyDown(KeyCode.F)) SetMode(_mode == Mode.Follow ? Mode.Free : Mode.Follow);
            if (Input.GetKeyDown(KeyCode.N) && _mode == Mode.Follow) NextTarget(1);

            // Unscaled time keeps the drone moving at the same rate whatever the game's time scale
            // is.
            float dt = Time.unscaledDeltaTime;
            if (_playing)
            {
                PlayPath(dt);
                return;
            }
            if (_mode != Mode.Free)
            {
                Auto(dt);
                return;
            }

            // Turning scales with zoom: at a 30° fov one mouse unit turns half as far as at 60°.
            _yaw += MouseX() * 2f * (_fov / 60f);
            _pitch = Mathf.Clamp(_pitch - MouseY() * 2f * (_fov / 60f), -89f, 89f);
            if (Input.GetKey(KeyCode.Q)) _roll += 30f * dt;
            if (Input.GetKey(KeyCode.E)) _roll -= 30f * dt;
            float scroll = Input.mouseScrollDelta.y;
            if (scroll != 0f)
            {
                // Right mouse + scroll zooms 4° per notch within 10..100. Otherwise each notch
                // multiplies speed by 1.25 or 0.8, kept within 0.3..60.
                if (Input.GetMouseButton(1)) _targetFov = Mathf.Clamp(_targetFov - scroll * 4f, 10f, 100f);
                else _speed = Mathf.Clamp(_speed * (scroll > 0f ? 1.25f : 0.8f), 0.3f, 60f);
            }
            // Each component is -1, 0 or 1; opposite keys held together cancel.
            Vector3 input = new Vector3(
                (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0),
                (Input.GetKey(KeyCode.Space) ? 1 : 0) - (Input.GetKey(KeyCode.LeftControl) ? 1 : 0),
                (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0));
            float speed = _speed * (Input.GetKey(KeyCode.LeftShift) ? 3f : 1f) * (Input.GetKey(KeyCode.LeftAlt) ? 0.25f : 1f);
            // Horizontal input follows both yaw and pitch, so W flies where you look; Space and
            // Ctrl move along world up.
            Vector3 wanted = (Quaternion.Euler(_pitch, _yaw, 0f) * new Vector3(input.x, 0f, input.z) + Vector3.up * input.y) * speed;
            // Frame-rate independent smoothing. For example, level 2 (0.30 s) at dt 1/60 gives k ≈
            // 1 − e^-0.056 ≈ 0.054 per frame.
            float k = 1f - Mathf.Exp(-dt / SmoothLevels[_smooth]);
            _vel = Vector3.Lerp(_vel, wanted, k);
            _fov = Mathf.Lerp(_fov, _targetFov, k);
            Transform t = _cam.transform;
            t.position = t.position + _vel * dt;
            // Level 0 snaps the rotation; the other levels turn at 1.5k, a little faster than the
            // position follows.
            t.rotation = Quaternion.Slerp(t.rotation, Quaternion.Euler(_pitch, _yaw, _roll), _smooth == 0 ? 1f : k * 1.5f);
            _cam.fieldOfView = _fov;
        }

        /// <summary>
        /// Cancels playback. Orbit derives focus, height, radius and angle from the current pose so
        /// the circle begins where the camera is. Follow falls back to free flight when there are
        /// no players.
        /// </summary>
        private void SetMode(Mode m)
        {
            _playing = false;
            if (m == Mode.Orbit)
            {
                Transform t = _cam.transform;
                // The focus is whatever lies at the middle of the view within 80 m, or a point 8 m
                // ahead if the ray hits nothing.
                _focus = Physics.Raycast(t.position, t.forward, out RaycastHit hit, 80f, ~0, QueryTriggerInteraction.Ignore)
                    ? hit.point
                    : t.position + t.forward * 8f;
                Vector3 offset = t.position - _focus;
                _orbitHeight = Mathf.Clamp(offset.y, 0.5f, 40f);
                offset.y = 0f;
                _orbitRadius = Mathf.Clamp(offset.magnitude, 1.5f, 80f);
                // Measured from +z toward +x, as Auto uses it. For example, offset (0, 3, -6)
                // gives height 3, radius 6 and angle 180°, which Auto turns back into (0, 3, -6).
                _orbitAngle = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
            }
            else if (m == Mode.Follow)
            {
                _target = null;
                NextTarget(0);
                if (_target == null) m = Mode.Free;
            }
            // Resyncs the look angles from the current transform and clears the velocity, so free
            // flight carries on from the view without a jump.
            if (m == Mode.Free)
            {
                Vector3 euler = _cam.transform.eulerAngles;
                _yaw = euler.y;
                _pitch = euler.x > 180f ? euler.x - 360f : euler.x;
                _vel = Vector3.zero;
            }
            _mode = m;
        }

        /// <summary>
        /// With step 0 or no target, picks the player nearest the camera. Otherwise steps through
        /// PlayerGetAll's order and wraps: with 3 players, index 2 plus 1 gives 0.
        /// </summary>
        private void NextTarget(int step)
        {
            List<PlayerAvatar> players = new List<PlayerAvatar>();
            foreach (PlayerAvatar p in SemiFunc.PlayerGetAll())
                if (p != null) players.Add(p);
            if (players.Count == 0)
            {
                _target = null;
                return;
            }
            if (step == 0 || _target == null)
            {
                Vector3 from = _cam.transform.position;
                players.Sort((x, y) => (x.transform.position - from).sqrMagnitude.CompareTo((y.transform.position - from).sqrMagnitude));
                _target = players[0];
                return;
            }
            // A target that has gone gives IndexOf -1, which becomes 0, so the next one chosen is
            // players[step].
            _target = players[(Mathf.Max(0, players.IndexOf(_target)) + step) % players.Count];
        }

        /// <summary>
        /// Drives orbit and follow by easing toward a computed pose. The 0.05 s floor keeps
        /// smoothing level 0 from snapping. W moves closer and S moves further away.
        /// </summary>
        private void Auto(float dt)
        {
            Transform t = _cam.transform;
            float k = 1f - Mathf.Exp(-dt / Mathf.Max(0.05f, SmoothLevels[_smooth]));
            float scroll = Input.mouseScrollDelta.y;
            float up = (Input.GetKey(KeyCode.Space) ? 1f : 0f) - (Input.GetKey(KeyCode.LeftControl) ? 1f : 0f);
            float back = (Input.GetKey(KeyCode.S) ? 1f : 0f) - (Input.GetKey(KeyCode.W) ? 1f : 0f);
            Vector3 pos, look;
            if (_mode == Mode.Orbit)
            {
                // Each notch changes the orbit rate by 3 °/s, within -90..90; a negative rate
                // turns the other way.
                if (scroll != 0f && !Input.GetMouseButton(1)) _orbitSpeed = Mathf.Clamp(_orbitSpeed + scroll * 3f, -90f, 90f);
                _orbitRadius = Mathf.Clamp(_orbitRadius + back * 4f * dt, 1.5f, 80f);
                _orbitHeight = Mathf.Clamp(_orbitHeight + up * 3f * dt, -5f, 60f);
                _orbitAngle += _orbitSpeed * dt;
                float rad = _orbitAngle * Mathf.Deg2Rad;
                pos = _focus + new Vector3(Mathf.Sin(rad) * _orbitRadius, _orbitHeight, Mathf.Cos(rad) * _orbitRadius);
                look = _focus;
            }
            else
            {
                if (_target == null)
                {
                    SetMode(Mode.Free);
                    return;
                }
                _followDist = Mathf.Clamp(_followDist + back * 3f * dt, 1.2f, 25f);
                _followHeight = Mathf.Clamp(_followHeight + up * 2f * dt, -1f, 15f);
                Vector3 head = _target.transform.position + Vector3.up * 1.4f;
                // Points opposite the target's flat facing. If the avatar faces almost straight up
                // or down, the projection is near zero and -z is used instead.
                Vector3 behind = -Vector3.ProjectOnPlane(_target.transform.forward, Vector3.up).normalized;
                if (behind.sqrMagnitude < 0.1f) behind = -Vector3.forward;
                // With the default height of 1.8, the camera sits 0.8 m above the head point, 2.2
                // m above the avatar's origin.
                pos = head + behind * _followDist + Vector3.up * (_followHeight - 1f);
                // Pull the camera in front of walls between it and the player.
                Vector3 dir = pos - head;
                float dist = dir.magnitude;
                if (dist > 0.01f)
                {
                    dir /= dist;
                    // RaycastAll returns hits unordered, so the nearest hit outside the target is
                    // kept. The camera then sits 0.25 m in front of it, and never closer than 0.5
                    // m to the head.
                    foreach (RaycastHit hit in Physics.RaycastAll(head, dir, dist, ~0, QueryTriggerInteraction.Ignore))
                        if (!hit.transform.IsChildOf(_target.transform) && hit.distance < dist) dist = hit.distance;
                    pos = head + dir * Mathf.Max(0.5f, dist - 0.25f);
                }
                look = head;
            }
            if (scroll != 0f && Input.GetMouseButton(1)) _targetFov = Mathf.Clamp(_targetFov - scroll * 4f, 10f, 100f);
            _fov = Mathf.Lerp(_fov, _targetFov, k);
            t.position = Vector3.Lerp(t.position, pos, k);
            // Skips LookRotation when the camera is already at the look point, where the direction
            // would be zero.
            if ((look - t.position).sqrMagnitude > 0.0001f)
                t.rotation = Quaternion.Slerp(t.rotation, Quaternion.LookRotation(look - t.position) * Quaternion.Euler(0f, 0f, _roll), k * 1.5f);
            _cam.fieldOfView = _fov;
        }

        /// <summary>
        /// Eases the whole run with smoothstep and moves along a Catmull-Rom curve, reusing the end
        /// keyframes as the outer control points. For example, 4 points at _playT 0.5 give along
        /// 1.5, so i = 1 and s = 0.5, halfway between points 1 and 2.
        /// </summary>
        private void PlayPath(float dt)
        {
            _playT += dt / _pathSeconds;
            if (_playT >= 1f)
            {
                _playing = false;
                _playT = 1f;
            }
            float along = _playT * _playT * (3f - 2f * _playT) * (_path.Count - 1);
            // The clamp to Count-2 makes _playT 1 give i = Count-2 and s = 1, which lands exactly
            // on the last point.
            int i = Mathf.Min(Mathf.FloorToInt(along), _path.Count - 2);
            float s = along - i;
            Vector3 p0 = _path[Mathf.Max(0, i - 1)].Pos;
            Vector3 p1 = _path[i].Pos;
            Vector3 p2 = _path[i + 1].Pos;
            Vector3 p3 = _path[Mathf.Min(_path.Count - 1, i + 2)].Pos;
            Vector3 pos = 0.5f * (2f * p1 + (-p0 + p2) * s + (2f * p0 - 5f * p1 + 4f * p2 - p3) * s * s + (-p0 + 3f * p1 - 3f * p2 + p3) * s * s * s);
            // Rotation and fov use smoothstep inside each segment, so they ease in and out at
            // every keyframe.
            float eased = s * s * (3f - 2f * s);
            _cam.transform.SetPositionAndRotation(pos, Quaternion.Slerp(_path[i].Rot, _path[i + 1].Rot, eased));
            _cam.fieldOfView = _fov = Mathf.Lerp(_path[i].Fov, _path[i + 1].Fov, eased);
            // When playback ends, the free-flight state is seeded from the final pose, so flying
            // on from there does not jump.
            if (!_playing)
            {
                Vector3 euler = _cam.transform.eulerAngles;
                _yaw = euler.y;
                _pitch = euler.x > 180f ? euler.x - 360f : euler.x;
                _roll = euler.z > 180f ? euler.z - 360f : euler.z;
                _targetFov = _fov;
                _vel = Vector3.zero;
            }
        }

        /// <summary>
        /// Needs the main camera and the player controller. The drone object survives scene loads,
        /// copies the main camera, drops layer 5 (Unity's UI layer) and clears per-layer cull
        /// distances, so every layer uses the far clip of at least 600.
        /// </summary>
        private void Begin()
        {
            Camera main = Camera.main;
            if (main == null || PlayerController.instance == null) return;
            GameObject go = new GameObject("REPOCinema_Drone");
            DontDestroyOnLoad(go);
            _cam = go.AddComponent<Camera>();
            _cam.CopyFrom(main);
            _main = main;
            _mainMask = main.cullingMask;
            _cam.cullingMask = main.cullingMask & ~(1 << 5);
            _cam.nearClipPlane = 0.05f;
            _cam.farClipPlane = Mathf.Max(main.farClipPlane, 600f);
            _cam.layerCullDistances = new float[32];
            go.transform.SetPositionAndRotation(main.transform.position, main.transform.rotation);
            Vector3 euler = main.transform.eulerAngles;
            _yaw = euler.y;
            _pitch = euler.x > 180f ? euler.x - 360f : euler.x;
            _roll = 0f;
            _vel = Vector3.zero;
            _fov = _targetFov = main.fieldOfView;
            _playing = false;
            _mode = Mode.Free;
            _target = null;
            Active = true;
            ShowSelf(true);
            REPOCinemaPlugin.Log.LogInfo("Drone camera on.");
        }

        /// <summary>
        /// Restores the main mask only if it is still zero, so a mask the game set in the meantime
        /// is kept. Then it destroys the drone object.
        /// </summary>
        private void Stop()
        {
            Active = false;
            _playing = false;
            ShowSelf(false);
            if (_main != null && _main.cullingMask == 0) _main.cullingMask = _mainMask;
            _main = null;
            if (_cam != null) Destroy(_cam.gameObject);
            _cam = null;
            REPOCinemaPlugin.Log.LogInfo("Drone camera off.");
        }

        /// <summary>
        /// Restores the main camera if this component goes while the drone is on.
        /// </summary>
        private void OnDestroy()
        {
            if (Active) Stop();
        }

        private static float MouseX() => Axis("Mouse X", true);

        private static float MouseY() => Axis("Mouse Y", false);

        /// <summary>
        /// Uses Unity's raw axis until it throws once. After that it permanently uses the game's
        /// mouse input scaled by 0.1.
        /// </summary>
        private static float Axis(string name, bool x)
        {
            if (!_axisFailed)
            {
                try { return Input.GetAxisRaw(name); }
                catch { _axisFailed = true; }
            }
            return (x ? SemiFunc.InputMouseX() : SemiFunc.InputMouseY()) * 0.1f;
        }

        private void OnGUI()
        {
            if (!Active) return;
            // Built lazily, because GUI.skin can only be read inside OnGUI.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { fontSize = 15, richText = true };
                _style.normal.textColor = new Color(1f, 1f, 1f, 0.85f);
            }
            KeyCode exitKey = REPOCinemaPlugin.DroneKey.Value;
            if (_hideHelp) return;
            string text;
            if (_playing)
                text = $"<b>DRONE</b>  playing path  {Mathf.RoundToInt(_playT * 100f)}%   <b>P</b> stop";
            else if (_mode == Mode.Orbit)
                text = string.Format("<b>DRONE · ORBIT</b>   {0:0}°/s   radius {1:0.0} m\nScroll speed (below 0 turns the other way) · W/S closer/further · Space/Ctrl up/down · Right mouse + scroll zoom\n<b>O</b> back to free flight · H hide · ", _orbitSpeed, _orbitRadius)
                    + exitKey + " exit";
            else if (_mode == Mode.Follow)
            {
                // Angle brackets are removed so a player name cannot add rich-text tags to the
                // label.
                string name = _target != null ? (SemiFunc.PlayerGetName(_target) ?? "").Replace("<", "").Replace(">", "") : "";
                text = string.Format("<b>DRONE · FOLLOW</b>   {0}   {1:0.0} m\nN next player · W/S closer/further · Space/Ctrl higher/lower · Right mouse + scroll zoom\n<b>F</b> back to free flight · H hide · ", name, _followDist)
                    + exitKey + " exit";
            }
            else
                text = string.Format("<b>DRONE</b>   speed {0:0.0}   zoom {1}°   smooth {2}   path {3} pts / {4:0}s\n", _speed, Mathf.RoundToInt(_fov), _smooth, _path.Count, _pathSeconds)
                    + "WASD move · Space/Ctrl up/down · Shift fast · Alt slow · Scroll speed · Right mouse + scroll zoom · O orbit · F follow\nQ/E roll · R reset · [ ] smoothing · K add point · P play path · , . path time · L clear · H hide · "
                    + exitKey + " exit";
            // A 70 px high label whose top is 74 px above the bottom of the screen.
            GUI.Label(new Rect(16f, Screen.height - 74, Screen.width - 32, 70f), text, _style);
        }
    }
}
