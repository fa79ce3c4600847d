/*
 * Runs the cinema control panel as a Unity component. Each frame, Update polls keys to open or
 * close the window and to pick up, carry and drop the TV. It also sends slider changes to screen
 * size and float zone once they have settled. OnGUI draws the carry hint, then either the welcome
 * ticket or the viewer hint, then the window. Host actions build a new CinemaState from
 * _net.Current through CinemaCommands and share it with Publish, and Init hooks StateChanged to
 * CinemaPlayback.Apply so shared states reach playback. Init must run before Update or OnGUI,
 * because both read _net and _playback directly.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Photon.Pun;
using REPOCinema.Core;
using Steamworks;
using UnityEngine;

namespace REPOCinema
{
    /// <summary>
    /// Host controls for playback, stream startup and showroom settings.
    /// </summary>
    public class CinemaController : MonoBehaviour
    {
        /// <summary>
        /// Set by Init. It supplies the current state, the control rights (CanControl, Gate,
        /// InRoom) and Publish, which every host change goes through.
        /// </summary>
        private CinemaNetwork _net;
        private CinemaPlayback _playback;
        private bool _open;
        /// <summary>
        /// Cursor lock mode and visibility saved when the panel opens and put back when it closes,
        /// so the game gets its own cursor state back.
        /// </summary>
        private CursorLockMode _prevLock;
        private bool _prevVisible;

        /// <summary>
        /// Text of the video link field. IMGUI text fields keep no state of their own and return
        /// the edited string each call, so the value must live here between frames.
        /// </summary>
        private string _url = "";
        /// <summary>
        /// Error from local checks (link syntax, vote form, quiz form). DrawWindow shows it in
        /// preference to the playback error, and it is cleared by Clear or by the next successful
        /// check.
        /// </summary>
        private string _localError = "";
        /// <summary>
        /// Window position and size. OnGUI overwrites width and height every frame for the viewer
        /// or host layout, while x and y keep whatever GUI.DragWindow last moved them to.
        /// </summary>
        private Rect _window = new Rect(40f, 40f, WindowWidth, WindowHeight);
        private const float WindowHeight = 600f;
        /// <summary>
        /// Used here only for ValidateSyntax on typed links, before anything is sent to CinemaShow.
        /// </summary>
        private readonly CinemaUrlValidator _validator = new CinemaUrlValidator(null);

        /// <summary>True while the control window is open (used to hide the game's own screen).</summary>
        public static bool PanelOpen { get; private set; }

        /// <summary>
        /// Smaller window used for players who are neither host nor helper (see OnGUI).
        /// </summary>
        private const float ViewerWidth = 440f;
        private const float ViewerHeight = 560f;

        /// <summary>Dark slate skin for the window, built once.</summary>
        private static GUISkin _darkSkin;

        /// <summary>
        /// Builds the dark skin on the first call and returns the cached copy afterwards. The skin
        /// and its textures are HideAndDontSave, so they stay out of the hierarchy and are not
        /// unloaded as unused assets between scenes.
        /// </summary>
        private static GUISkin DarkSkin()
        {
            if (_darkSkin != null) return _darkSkin;
            // One-pixel texture of colour c. A GUI style stretches its background over any rect,
            // so this works as a flat colour fill.
            Texture2D Tex(Color c)
            {
                var t = new Texture2D(1, 1);
                t.hideFlags = HideFlags.HideAndDontSave;
                t.SetPixel(0, 0, c);
                t.Apply();
                return t;
            }
            // Gives normal the given background and text colour, and gives every hover, active,
            // focused and "on" state the over texture with white text. A style then only looks
            // different between idle and interacted.
            void Flat(GUIStyle st, Texture2D normal, Texture2D over, Color fg)
            {
                st.normal.background = normal;
                st.normal.textColor = fg;
                foreach (var s in new[] { st.hover, st.active, st.focused })
                {
                    s.background = over; s.textColor = Color.white;
                }
                foreach (var s in new[] { st.onNormal, st.onHover, st.onActive, st.onFocused })
                {
                    s.background = over; s.textColor = Color.white;
                }
            }
            // Matte dark panels; yellow cinema accent.
            Texture2D panel = Tex(new Color(0.09f, 0.09f, 0.11f, 0.97f));
            Texture2D frame = Tex(new Color(0.15f, 0.15f, 0.18f));
            Texture2D over = Tex(new Color(0.21f, 0.21f, 0.26f));
            Texture2D field = Tex(new Color(0.06f, 0.06f, 0.08f));
            Texture2D accent = Tex(new Color(0.85f, 0.65f, 0.1f));
            Color text = new Color(0.9f, 0.9f, 0.92f);
            // Copies the active skin instead of editing it, because OnGUI puts the previous skin
            // back after the window is drawn and the game's own GUI must stay unchanged.
            var sk = UnityEngine.Object.Instantiate(GUI.skin);
            sk.hideFlags = HideFlags.HideAndDontSave;
            Flat(sk.window, panel, panel, text);
            sk.window.onNormal.background = panel;
            // The top padding of 26 px leaves room for the window title above the first row of
            // controls.
            sk.window.padding = new RectOffset(10, 10, 26, 10);
            Flat(sk.box, frame, frame, text);
            Flat(sk.button, frame, over, text);
            Flat(sk.textField, field, field, Color.white);
            Flat(sk.textArea, field, field, Color.white);
            sk.settings.cursorColor = new Color(1f, 0.8f, 0.2f);
            sk.settings.selectionColor = new Color(0.85f, 0.65f, 0.1f, 0.4f);
            // Labels end up with no background in any state, so text never draws a box over the
            // panel behind it.
            Flat(sk.label, null, null, text);
            sk.label.normal.background = null;
            foreach (var s in new[] { sk.label.hover, sk.label.active, sk.label.focused }) s.background = null;
            Flat(sk.horizontalSlider, field, field, text);
            Flat(sk.horizontalSliderThumb, accent, accent, text);
            Flat(sk.verticalScrollbar, field, field, text);
            Flat(sk.verticalScrollbarThumb, over, over, text);
            Flat(sk.horizontalScrollbar, field, field, text);
            Flat(sk.horizontalScrollbarThumb, over, over, text);
            sk.scrollView.normal.background = null;
            // Toggles keep the base skin's checkbox graphics; only their text colour is changed in
            // all eight states.
            foreach (var s in new[] { sk.toggle.normal, sk.toggle.hover, sk.toggle.active, sk.toggle.focused,
                                      sk.toggle.onNormal, sk.toggle.onHover, sk.toggle.onActive, sk.toggle.onFocused })
                s.textColor = text;
            // The assignment both caches the skin for later calls and returns it.
            return _darkSkin = sk;
        }

        /// <summary>
        /// Title being edited in DrawNowTitle. Null means "reload from the state on the next draw",
        /// which is how DrawPlayback forces a refresh after Show title now.
        /// </summary>
        private string _nowTitle;
        /// <summary>
        /// Control name given to the link field, so DrawWindow can find it and give it focus again.
        /// </summary>
        private const string UrlField = "REPOCinemaUrl";
        /// <summary>
        /// Index into Sections that selects which page DrawWindow renders. Helpers are forced to 0.
        /// </summary>
        private int _section;
        private GUIStyle _side, _sideOn;

        /// <summary>Shows the scanned welcome ticket for the given number of seconds.</summary>
        internal static void ScanTicket(float seconds)
        {
            // Does nothing until some controller has run Init.
            if (Instance == null) return;
            // Setting both the length and the end time lets DrawBanner compute elapsed =
            // _bannerLen − remaining. For ScanTicket(6) at t = 100, the ticket ends at 106, and at
            // t = 100.3 it is 0.3 s in and faded in halfway.
            Instance._bannerLen = seconds;
            Instance._bannerUntil = Time.unscaledTime + seconds;
            // A non-negative _scanFrom turns on the green scanner sweep, timed from this moment.
            Instance._scanFrom = Time.unscaledTime;
            Instance._hintUntil = 0f;   // the big ticket replaces the small hint banner
        }

        /// <summary>
        /// Set from outside. CinemaShow receives Load, Play, Pause, Stop and Seek commands, votes
        /// and reactions, and its IsHelper decides the helper layout.
        /// </summary>
        public CinemaShow Show;
        public CinemaFun Fun;

        /// <summary>
        /// Set by Init so static callers such as ScanTicket can reach the live controller.
        /// </summary>
        internal static CinemaController Instance;

        /// <summary>
        /// Must be called once before the component updates. The StateChanged subscription is what
        /// lets each published or received state be applied to playback.
        /// </summary>
        public void Init(CinemaNetwork net, CinemaPlayback playback)
        {
            Instance = this;
            _net = net;
            _playback = playback;
            _net.StateChanged += _playback.Apply;
        }

        private bool _hintShown;
        private float _hintUntil;
        private float _bannerUntil;
        private const float BannerSeconds = 8f;
        private GUIStyle _bannerStyle;
        private GUIStyle _bannerSubStyle;
        private Texture2D _bannerFrame;

        /// <summary>
        /// Runs once per frame and handles key polling, carry movement and the delayed publishing
        /// of slider changes.
        /// </summary>
        private void Update()
        {
            // Everyone sees a hint once at lobby join (shown a little later by OnGUI so the player is in-scene).
            if (!CinemaIdentity.LocalIsOwner)
            {
                // Leaving the room clears the flag, so the hint appears again on the next join.
                if (!PhotonNetwork.InRoom)
                {
                    _hintShown = false;   // re-show next time someone hosts
                }
                else if (!_hintShown && _net.HostIsOwner && _net.Gate.Current != null)   // suppress until the host roster arrives
                {
                    _hintShown = true;
                    bool welcomeRoom = REPOCinemaPlugin.WelcomeRoomEnabled.Value;
                    _bannerLen = BannerSeconds;
                    // The scanner sweep belongs only to ScanTicket, so the join banner starts
                    // without it.
                    _scanFrom = -1f;
                    // With the welcome room on, the big ticket is not shown here (_bannerUntil of
                    // 0 has already passed), and only the small hint appears, for 4 s. Otherwise
                    // the ticket runs for 8 s and the hint follows it. 12 s are added as extra
                    // hint time in both cases; for example, without the welcome room the hint
                    // ends 8 + 12 = 20 s after joining.
                    _bannerUntil = welcomeRoom ? 0f : Time.unscaledTime + BannerSeconds;
                    _hintUntil = (welcomeRoom ? Time.unscaledTime + 4f : _bannerUntil) + 12f;
                }
            }

            // MenuKey switches between the owner's panel key and the viewer menu key.
            if (Input.GetKeyDown(MenuKey))
                SetOpen(!_open);
            if (_open && Input.GetKeyDown(KeyCode.Escape))
                SetOpen(false);

            // With control, one key does three jobs in order: drop if already carrying, place a
            // new TV if none exists, otherwise pick the existing one up.
            if (_net.CanControl && Input.GetKeyDown(REPOCinemaPlugin.PlaceKey.Value))
            {
                if (_carrying) DropScreen();
                else if (_playback.TvTransform == null) PlaceTv();
                else StartCarry();
            }

            // Moves the preview each frame while carrying. DropScreen or CancelCarry end it.
            if (_carrying) UpdateCarry();

            // Sends the size slider's value only after it has been still for 0.3 s. For example,
            // moves at t = 10.0, 10.1 and 10.2 produce one publish at the first frame after 10.5,
            // with the last value. Setting _pendingAt to MaxValue marks the value as sent, and
            // MaxValue also keeps the time difference negative so this block does not run again.
            if (_pendingInches > 0f && Time.unscaledTime - _pendingAt > 0.3f && _net.CanControl)
            {
                var cur = _net.Current;
                var next = CinemaCommands.Resize(cur, _pendingInches);
                // When Resize returns the same object nothing changed, so nothing is published.
                if (!ReferenceEquals(next, cur)) _net.Publish(next);
                _pendingAt = float.MaxValue;
            }
            // Same 0.3 s delay as above, applied to the float zone slider.
            if (_pendingZone > 0f && Time.unscaledTime - _pendingZoneAt > 0.3f && _net.CanControl)
            {
                var cur = _net.Current;
                var next = CinemaCommands.SetZone(cur, _pendingZone);
                if (!ReferenceEquals(next, cur)) _net.Publish(next);
                _pendingZoneAt = float.MaxValue;
            }
            // Once the value has been sent and the panel is closed, go back to −1 so DrawScreen
            // reads fresh values from the state next time. While the panel is open, or while a
            // change is still waiting, the local values are kept.
            if (!_open && _pendingZoneAt == float.MaxValue) _pendingZone = -1f;
            if (!_open && _pendingAt == float.MaxValue) _pendingInches = -1f;

            // Keep the cursor free while the panel is open.
            if (_open)
            {
                // Set every frame rather than once, in the same place where BlockGameInput renews
                // its 0.2 s input blocks, which run out unless renewed.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                BlockGameInput();
            }
        }

        /// <summary>
        /// While the panel is open, stop the game turning our WASD keystrokes into character movement or
        /// animations. Same native calls the game uses; they are no-ops until the player spawns and they
        /// auto-expire a fraction of a second after we stop calling, so nothing sticky is left behind.
        /// </summary>
        private static readonly List<InputKey> NoKeys = new List<InputKey>();

        /// <summary>
        /// Does nothing until the game's InputManager exists. Each call blocks movement, aiming and
        /// all controls for 0.2 s from now.
        /// </summary>
        private static void BlockGameInput()
        {
            InputManager input = InputManager.instance;
            if (input == null) return;
            input.DisableMovement(0.2f);
            input.DisableAiming(0.2f);
            input.DisableControlsExcept(0.2f, NoKeys);
        }

        /// <summary>
        /// Opens or closes the panel and mirrors the result into the static PanelOpen.
        /// </summary>
        private void SetOpen(bool open)
        {
            // Returning early on an unchanged state stops a second open from saving the panel's
            // own unlocked cursor over the game's saved state.
            if (open == _open) return;
            _open = open;
            PanelOpen = open;
            if (open)
            {
                _prevLock = Cursor.lockState;
                _prevVisible = Cursor.visible;
            }
            else
            {
                Cursor.lockState = _prevLock;
                Cursor.visible = _prevVisible;
                // Takes keyboard focus away from any text field, so keys typed after closing are
                // not entered into the panel.
                GUIUtility.keyboardControl = 0;
            }
        }

        /// <summary>Puts the TV about 4 m in front of the camera.</summary>
        private void PlaceTv()
        {
            // Does nothing without a main camera.
            var cam = Camera.main;
            if (cam == null) return;
            // The camera's forward direction with its vertical part removed, so the TV stays level
            // whatever the pitch. With the camera at (0, 1.7, 0) facing +z, the TV goes to (0,
            // floor, 4).
            Vector3 flat = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
            Vector3 pos = cam.transform.position + flat * 4f;
            pos.y = FloorY(pos, cam.transform.position.y);
            // The current state is cloned and its Revision bumped before the pose is replaced, so
            // the change goes out as a new state.
            var s = _net.Current.Clone();
            s.Revision++;
            // TvPose layout is x, y, z, yaw in degrees, screen size in inches. Size (index 4) is
            // kept from the current state, and the yaw is the camera's horizontal heading.
            s.TvPose = new[] { pos.x, pos.y, pos.z, Quaternion.LookRotation(flat).eulerAngles.y, s.TvPose[4] };
            _net.Publish(s);
        }

        // --- moving the screen ----------------------------------------------------

        private bool _carrying;
        /// <summary>
        /// Pose shown locally while carrying. None of it is published until DropScreen.
        /// </summary>
        private Vector3 _carryPos;
        private float _carryYaw;
        private float _carryDist;
        private float _carryInches;
        /// <summary>
        /// Height of the screen above the floor under it, clamped to ±MaxLift.
        /// </summary>
        private float _carryLift;

        /// <summary>
        /// −1 means "no local value, read the state". A time of MaxValue means nothing is waiting
        /// to be sent (see Update).
        /// </summary>
        private float _pendingInches = -1f;
        private float _pendingAt = float.MaxValue;
        private float _pendingZone = -1f;
        private float _pendingZoneAt = float.MaxValue;

        /// <summary>Picks the TV up at its current distance and height.</summary>
        private void StartCarry()
        {
            // Does nothing without both a camera and a TV.
            var cam = Camera.main;
            var tv = _playback.TvTransform;
            if (cam == null || tv == null) return;
            // Closes the panel first, so the mouse buttons go to UpdateCarry (left drops, right
            // cancels) instead of to the window.
            if (_open) SetOpen(false);
            _carrying = true;
            Vector3 f = Vector3.ProjectOnPlane(tv.position - cam.transform.position, Vector3.up);
            // Carry distance is the current horizontal distance clamped to 2–40 m, so a TV 1 m
            // away is carried at 2 m.
            _carryDist = Mathf.Clamp(f.magnitude, 2f, 40f);
            _carryInches = _net.Current.TvPose[4];
            // Pick up from the current height; the ± keys raise and lower from there.
            _carryLift = Mathf.Clamp(tv.position.y - FloorY(tv.position, cam.transform.position.y),
                                     -MaxLift, MaxLift);
        }

        /// <summary>
        /// Ground height under the placement spot, so a screen dropped while floating lands on the
        /// floor instead of staying at its old height mid-air.
        /// </summary>
        private static float FloorY(Vector3 pos, float eyeY)
        {
            // Casts straight down from 1 m above eye height for 4.5 m. With the eye at 1.7, floors
            // from 2.7 down to −1.8 are found. A miss falls back to 1.5 m below the eye.
            if (Physics.Raycast(new Vector3(pos.x, eyeY + 1f, pos.z), Vector3.down, out RaycastHit hit, 4.5f))
                return hit.point.y;   // feet on the floor
            return eyeY - 1.5f;       // nothing under us (off the edge): keep roughly table height
        }

        private const float MaxLift = 12f;

        private GUIStyle _carryStyle;

        private void UpdateCarry()
        {
            var cam = Camera.main;
            // Ends the carry if the camera or TV is gone or control was lost, putting the preview
            // back to the published pose.
            if (cam == null || _playback.TvTransform == null || !_net.CanControl) { CancelCarry(); return; }
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1)) { CancelCarry(); return; }
            if (Input.GetMouseButtonDown(0)) { DropScreen(); return; }   // LMB sets it down

            float wheel = Input.mouseScrollDelta.y;
            if (wheel != 0f)
            {
                bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                // Only one wheel action applies per frame, with Alt checked before Shift. Alt
                // changes height by 0.1 m per notch, and Shift changes distance by 0.5 m per notch
                // within 2–40 m.
                if (alt)                    // Alt+scroll: height above/below the floor by the feet
                    _carryLift = Mathf.Clamp(_carryLift + wheel * 0.1f, -MaxLift, MaxLift);
                else if (shift)             // Shift+scroll: distance toward/away from the camera
                    _carryDist = Mathf.Clamp(_carryDist + wheel * 0.5f, 2f, 40f);
                else                        // mouse wheel: size, in exact multiples of ±10%
                    _carryInches = Mathf.Clamp(Mathf.Round(_carryInches * (1f + 0.1f * Mathf.Sign(wheel))),
                                               CinemaState.MinInches, CinemaState.MaxInches);
            }

            Vector3 flat = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
            // When looking almost straight up or down, the flattened direction is too short to aim
            // with, so this frame leaves the preview where it was.
            if (flat.sqrMagnitude < 0.01f) return;
            Vector3 pos = cam.transform.position + flat * _carryDist;
            // The carried screen follows the floor under its new spot, and the lift is added on
            // top.
            pos.y = FloorY(pos, cam.transform.position.y);
            // PgUp/PgDn raise and lower the screen while held.
            if (Input.GetKey(KeyCode.PageUp)) _carryLift = Mathf.Min(MaxLift, _carryLift + Time.unscaledDeltaTime);
            // Holding PgUp or PgDn changes height by 1 m per second of unscaled time, within
            // ±MaxLift.
            if (Input.GetKey(KeyCode.PageDown)) _carryLift = Mathf.Max(-MaxLift, _carryLift - Time.unscaledDeltaTime);
            pos.y += _carryLift;
            _carryPos = pos;
            _carryYaw = Quaternion.LookRotation(flat).eulerAngles.y;
            // Only moves the local preview. Other players see the new pose only after DropScreen
            // publishes it.
            _playback.PreviewPose(_carryPos, _carryYaw, _carryInches);
        }

        private void DropScreen()
        {
            _carrying = false;
            var s = _net.Current;
            // Move builds the new state with position and yaw, and the carried size is then
            // written into index 4 of its pose. This way a wheel resize made during the carry is
            // published together with the move.
            var next = CinemaCommands.Move(s, _carryPos.x, _carryPos.y, _carryPos.z, _carryYaw);
            next.TvPose[4] = _carryInches;   // may already be resized separately
            _net.Publish(next);
            // Clearing the local size makes DrawScreen read the newly published size instead of an
            // older slider value.
            _pendingInches = -1f;
        }

        private void CancelCarry()
        {
            _carrying = false;
            var s = _net.Current;
            // Throws away the carried pose and puts the preview back to the last published one.
            _playback.PreviewPose(new Vector3(s.TvPose[0], s.TvPose[1], s.TvPose[2]), s.TvPose[3], s.TvPose[4]);
        }

        private void DrawCarryHint()
        {
            // The format "+0.0;-0.0;0" always shows a sign: a lift of 1.2 reads "+1.2", −0.5 reads
            // "-0.5", and zero reads "0".
            string text = "<b>Moving the screen</b>  (" + _carryInches.ToString("0") + "\", height "
                        + _carryLift.ToString("+0.0;-0.0;0") + " m)\n"
                        + "Scroll: size   Shift+Scroll: distance   Alt+Scroll or PgUp/PgDn: height   Click/"
                        + REPOCinemaPlugin.PlaceKey.Value + ": drop   Right-click/Esc: cancel";
            // 680 × 60 box centred horizontally, 120 px above the bottom of the screen.
            GUI.Box(new Rect(Screen.width / 2f - 340f, Screen.height - 120f, 680f, 60f), text, _carryStyle);
        }

        // --- welcome banner from the management TV --------------------------------

        private float _bannerLen = BannerSeconds;
        /// <summary>
        /// Negative means no scanner sweep. ScanTicket sets it to the start time, and the join
        /// banner in Update sets it back to −1.
        /// </summary>
        private float _scanFrom = -1f;
        /// <summary>
        /// Seat and entry time are chosen on the first banner draw and then kept for the life of
        /// this component.
        /// </summary>
        private string _seat = "";
        private string _entered = "";

        /// <summary>
        /// Draws the welcome ticket, timed against _bannerUntil and _bannerLen. It restores
        /// GUI.color at the end.
        /// </summary>
        private void DrawBanner()
        {
            // Styles are built inside OnGUI because GUI.skin can only be read during GUI calls.
            if (_bannerStyle == null)
            {
                _bannerStyle = new GUIStyle(GUI.skin.label);
                _bannerStyle.fontSize = 46;
                _bannerStyle.fontStyle = FontStyle.Bold;
                _bannerStyle.alignment = TextAnchor.MiddleCenter;
                _bannerStyle.richText = true;
                _bannerSubStyle = new GUIStyle(_bannerStyle);
                _bannerSubStyle.fontSize = 18;
                _bannerSubStyle.fontStyle = FontStyle.Normal;
                _bannerFrame = new Texture2D(1, 1);
                _bannerFrame.SetPixel(0, 0, Color.white);
                _bannerFrame.Apply();
                var rnd = new System.Random();
                // Row letter A–H (Next(8) gives 0–7) and seat 1–20, for example "Row C  Seat 7".
                // The double space is replaced with a line break on the stub.
                _seat = "Row " + (char)('A' + rnd.Next(8)) + "  Seat " + rnd.Next(1, 21);
                _entered = System.DateTime.Now.ToString("HH:mm");
            }
            float now = Time.unscaledTime;
            float remaining = _bannerUntil - now;
            float elapsed = _bannerLen - remaining;
            // Fades in and out over 0.6 s at both ends. For an 8 s ticket, fade is 0.5 at 0.3 s in
            // and again at 0.3 s before the end, and 1 in between.
            float fade = Mathf.Clamp01(Mathf.Min(elapsed, remaining) / 0.6f);
            // Starts 50 px above its place and slides down over the first 0.6 s.
            float slide = (1f - Mathf.Clamp01(elapsed / 0.6f)) * -50f;   // slides in from above
            Color old = GUI.color;
            float sw = Screen.width;
            // Up to 760 px wide, but always leaves 20 px on each side of a narrow screen.
            float width = Mathf.Min(760f, sw - 40f);
            var rect = new Rect((sw - width) / 2f, Screen.height * 0.16f + slide, width, 210f);
            // Physical ticket: perforated stub on the right with a serial number.
            const float stubWidth = 170f;
            var bodyRect = new Rect(rect.x, rect.y, rect.width - stubWidth, rect.height);
            var stubRect = new Rect(bodyRect.xMax, rect.y, stubWidth, rect.height);
            string rawTitle = CinemaWelcome.MyTitle;
            // Players with a title get a purple edge and text, others gold. Each colour is set
            // twice, once as a Color with fade and once as a rich-text hex, and the two must
            // match.
            Color edge = rawTitle.Length > 0
                ? new Color(0.68f, 0.4f, 1f, fade)
                : new Color(1f, 0.82f, 0.25f, fade);
            string hex = rawTitle.Length > 0 ? "#B57BFF" : "#FFD700";
            // Ticket base: dark body and a slightly lighter stub.
            GUI.color = new Color(0.06f, 0.05f, 0.1f, 0.9f * fade);
            GUI.DrawTexture(bodyRect, _bannerFrame);
            GUI.color = new Color(0.1f, 0.08f, 0.15f, 0.9f * fade);
            GUI.DrawTexture(stubRect, _bannerFrame);
            GUI.color = edge;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 4f), _bannerFrame);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 4f, rect.width, 4f), _bannerFrame);
            // Perforation holes between the two halves.
            for (float py = rect.y + 10; py < rect.yMax - 10; py += 14)
                GUI.DrawTexture(new Rect(stubRect.x - 1f, py, 2f, 7f), _bannerFrame);
            // Security ribbon: a light sweep along the top edge.
            float sweep = Mathf.Repeat(now * 0.45f, 1f) * (rect.width - 140f);
            GUI.color = new Color(1f, 1f, 1f, 0.75f * fade);
            GUI.DrawTexture(new Rect(rect.x + sweep, rect.y, 140f, 4f), _bannerFrame);
            GUI.color = new Color(1f, 1f, 1f, fade);
            // Uses the room name from the host roster when it has one, otherwise the local config
            // name.
            string where = _net.Gate.Current != null && _net.Gate.Current.RoomName.Length > 0
                ? _net.Gate.Current.RoomName : REPOCinemaPlugin.RoomName.Value;
            GUI.Label(new Rect(bodyRect.x, bodyRect.y + 14f, bodyRect.width, 26f),
                "<color=" + hex + "><b>A D M I T   O N E</b></color>   <size=15>" + Greeting() + ",</size>", _bannerSubStyle);
            GUI.Label(new Rect(bodyRect.x, bodyRect.y + 42f, bodyRect.width, 60f),
                CinemaText.Colorize(PlayerName(), CinemaText.VipPalette, (int)(now * 8)), _bannerStyle);
            if (rawTitle.Length > 0)
            {
                // VIP tag under the name.
                var tagRect = new Rect(bodyRect.x + bodyRect.width / 2f - 90f, bodyRect.y + 104f, 180f, 26f);
                GUI.color = new Color(0.45f, 0.2f, 0.8f, 0.95f * fade);
                GUI.DrawTexture(tagRect, _bannerFrame);
                GUI.color = new Color(1f, 1f, 1f, fade);
                GUI.Label(tagRect, "<b>" + rawTitle + "</b>", _bannerSubStyle);
            }
            // When a VIP tag is present, the welcome and now-playing rows move down to make room
            // for it.
            GUI.Label(new Rect(bodyRect.x, bodyRect.y + (rawTitle.Length > 0 ? 136f : 112f), bodyRect.width, 32f),
                "<size=24>Welcome to <b><color=" + hex + ">" + where + "</color></b> Room</size>", _bannerSubStyle);
            // The title is shown only when one is set and content is actually on the screen.
            string what = _net.Gate.Current != null && _net.Gate.Current.NowPlaying.Length > 0 && _playback.ContentShowing
                ? "<color=" + hex + ">Now playing:</color> <b>" + _net.Gate.Current.NowPlaying + "</b>"
                : "Enjoy the show";
            GUI.Label(new Rect(bodyRect.x, bodyRect.y + (rawTitle.Length > 0 ? 170f : 154f), bodyRect.width, 26f),
                "<size=15>" + what + "</size>", _bannerSubStyle);
            // Stub: logo, seat and serial number.
            GUI.Label(new Rect(stubRect.x, stubRect.y + 22f, stubRect.width, 24f),
                "<color=" + hex + "><b>REPO CINEMA</b></color>", _bannerSubStyle);
            GUI.Label(new Rect(stubRect.x, stubRect.y + 70f, stubRect.width, 50f),
                "<size=15>" + _seat.Replace("  ", "\n") + "</size>", _bannerSubStyle);
            GUI.Label(new Rect(stubRect.x, stubRect.y + 140f, stubRect.width, 44f),
                "<size=13>Entry</size>\n<b>" + _entered + "</b>", _bannerSubStyle);
            // "Door scanner": a second line sweeps over the body while the ticket appears.
            if (_scanFrom >= 0f)
            {
                // For the first 1.3 s a line sweeps over the ticket: down in about 0.45 s, back up
                // by 0.9 s, and partway down again. After that, ACCESS GRANTED appears under the
                // ticket.
                float scan = now - _scanFrom;
                GUI.color = new Color(0.3f, 1f, 0.45f, fade);
                if (scan < 1.3f)
                {
                    float y = rect.y + Mathf.PingPong(scan * 2.2f, 1f) * rect.height;
                    GUI.DrawTexture(new Rect(rect.x, y, rect.width, 3f), _bannerFrame);
                }
                else
                {
                    GUI.Label(new Rect(bodyRect.x, rect.yMax + 6f, rect.width, 40f),
                        "<size=30><b>ACCESS GRANTED</b></size>", _bannerSubStyle);
                }
            }
            // Confetti: little stars floating above and below the ticket.
            for (int s = 0; s < 12; s++)
            {
                float ph = Mathf.Abs(Mathf.Sin(now * 2.2f + s * 1.7f));
                GUI.color = new Color(edge.r, edge.g, edge.b, ph * fade);
                float fx = rect.x + ((s % 6) + 0.5f) / 6f * rect.width + Mathf.Sin(s * 3.1f) * 25f;
                float fy = s < 6 ? (rect.y - 20f) : rect.yMax;
                GUI.Label(new Rect(fx - 10f, fy, 20f, 20f), "<size=16>*</size>", _bannerSubStyle);
            }
            // Puts the tint back so later GUI in this frame is not coloured.
            GUI.color = old;
        }

        /// <summary>Greeting by local time.</summary>
        private static string Greeting()
        {
            // Uses local clock hours: 5–11 is morning, 12–17 is afternoon, and every other hour,
            // including 0–4, is evening.
            int h = System.DateTime.Now.Hour;
            if (h >= 5 && h < 12) return "Good morning";
            if (h >= 12 && h < 18) return "Good afternoon";
            return "Good evening";
        }

        /// <summary>
        /// Gives other classes the same cleaned Steam name.
        /// </summary>
        internal static string LocalName() => PlayerName();

        private static string PlayerName()
        {
            // Any exception from reading the Steam name falls back to the default.
            try
            {
                string n = SteamClient.Name;
                // Angle brackets are removed so a name cannot open rich-text tags in the labels
                // that show it.
                if (!string.IsNullOrEmpty(n)) return n.Replace("<", "").Replace(">", "").Trim();
            }
            catch (Exception) { }
            return "Movie fan";
        }

        /// <summary>
        /// The local owner opens the host panel with PanelKey, and everyone else uses the viewer
        /// key, which they can change in their menu.
        /// </summary>
        private static KeyCode MenuKey =>
            CinemaIdentity.LocalIsOwner ? REPOCinemaPlugin.PanelKey.Value : REPOCinemaPlugin.ViewerMenuKey.Value;

        private static string ViewerHint =>
            "Press " + REPOCinemaPlugin.ViewerMenuKey.Value + " for your cinema menu: TV volume, emojis on/off and more (you can change the key there).\n" +
            "React or vote: keys 1-4 (or [ ] ; ').   Float: hold Space in the zone in front of the screen.";

        /// <summary>
        /// Drawing order: carry hint, then either the ticket or the hint box (never both), then the
        /// window only while open.
        /// </summary>
        private void OnGUI()
        {
            if (_carrying)
            {
                if (_carryStyle == null)
                {
                    _carryStyle = new GUIStyle(GUI.skin.box);
                    _carryStyle.richText = true;
                    _carryStyle.fontSize = 14;
                    _carryStyle.alignment = TextAnchor.MiddleCenter;
                    _carryStyle.normal.textColor = Color.white;
                }
                DrawCarryHint();
            }
            // The ticket takes priority. The hint appears only after _bannerUntil has passed and
            // before _hintUntil.
            if (Time.unscaledTime < _bannerUntil)
            {
                DrawBanner();
            }
            else if (Time.unscaledTime < _hintUntil)
            {
                var hintStyle = new GUIStyle(GUI.skin.box);
                hintStyle.fontSize = 22;
                hintStyle.alignment = TextAnchor.MiddleCenter;
                hintStyle.wordWrap = true;
                float hw = Mathf.Min(720f, Screen.width - 40f);
                GUI.Box(new Rect((Screen.width - hw) / 2f, 60f, hw, 150f), ViewerHint, hintStyle);
            }

            if (!_open) return;

            // Everything drawn inside the window uses the dark slate skin.
            var previous = GUI.skin;
            // The dark skin applies only to the window. The previous skin is put back right after
            // GUILayout.Window returns.
            GUI.skin = DarkSkin();

            // Viewer means no host control and no helper role. This chooses the small layout here
            // and the viewer page in DrawWindow.
            bool viewer = !_net.CanControl && !(Show != null && Show.IsHelper);
            float w = viewer ? ViewerWidth : WindowWidth;
            float h = viewer ? ViewerHeight : WindowHeight;
            _window.width = w;
            _window.height = h;
            // The fixed window id keeps IMGUI's window identity the same from frame to frame.
            // DrawWindow fills the content.
            _window = GUILayout.Window(24257, _window, DrawWindow, "REPO Cinema",
                                        GUILayout.Width(w), GUILayout.Height(h));
            GUI.skin = previous;
        }

        private static readonly string[] Sections =
            { "Playback", "Stream", "Screen", "Show", "Audience", "People" };
        private Vector2 _scroll;
        private const float WindowWidth = 760f;
        private const float PanelHeight = 430f;
        private Vector2 _viewerScroll;
        private string _title = "";
        private string _lastFocus = "";

        /// <summary>
        /// Builds the panel styles once. _side is the marker, and all of them are created together,
        /// so a non-null _side means every style exists.
        /// </summary>
        private void EnsureStyles()
        {
            Texture2D Tex(Color c)
            {
                var t = new Texture2D(1, 1);
                t.SetPixel(0, 0, c);
                t.Apply();
                return t;
            }
            if (_side != null) return;
            _side = new GUIStyle(GUI.skin.button);
            _side.alignment = TextAnchor.MiddleLeft;
            _side.fontSize = 14;
            _side.fixedHeight = 34;
            _side.padding = new RectOffset(12, 6, 4, 4);
            _side.normal.background = Tex(new Color(0.13f, 0.13f, 0.16f));
            _side.normal.textColor = new Color(0.8f, 0.8f, 0.85f);
            _side.hover.background = Tex(new Color(0.2f, 0.2f, 0.25f));
            _side.hover.textColor = Color.white;
            // Gives every interactive state the hover look, so focus or a press does not make a
            // side button flicker.
            Calm(_side, _side.hover.background, Color.white);
            _sideOn = new GUIStyle(_side);
            _sideOn.normal.background = Tex(new Color(0.85f, 0.65f, 0.1f));
            _sideOn.normal.textColor = Color.black;
            _sideOn.fontStyle = FontStyle.Bold;
            Calm(_sideOn, _sideOn.normal.background, Color.black);
            _head = new GUIStyle(GUI.skin.label);
            _head.fontSize = 18;
            _head.fontStyle = FontStyle.Bold;
            _head.richText = true;
            _hint = new GUIStyle(GUI.skin.label);
            _hint.fontSize = 11;
            _hint.wordWrap = true;
            _hint.richText = true;
            _hint.normal.textColor = new Color(0.7f, 0.7f, 0.75f);
            _on = new GUIStyle(GUI.skin.button);
            _on.fontStyle = FontStyle.Bold;
            _on.fixedWidth = 52f;
            _on.normal.background = Tex(new Color(0.15f, 0.6f, 0.25f));
            _on.normal.textColor = Color.white;
            Calm(_on, _on.normal.background, Color.white);
            _off = new GUIStyle(_on);
            _off.normal.background = Tex(new Color(0.45f, 0.15f, 0.15f));
            Calm(_off, _off.normal.background, Color.white);
        }
        private GUIStyle _head, _hint, _on, _off;

        /// <summary>Gives every other state the same look, so neither hover nor focus change it.</summary>
        private static void Calm(GUIStyle st, Texture2D bg, Color text)
        {
            foreach (var s in new[] { st.hover, st.active, st.focused, st.onNormal, st.onHover, st.onActive, st.onFocused })
            { s.background = bg; s.textColor = text; }
        }

        /// <summary>
        /// Draws an ON/OFF button that publishes the flipped feature. It returns the value read
        /// before the click, so a click changes the extra controls only on a later frame, once the
        /// new state is in place.
        /// </summary>
        private bool Switch(CinemaState s, CinemaFeature f, string label, string hint)
        {
            bool on = s.Has(f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(on ? "ON" : "OFF", on ? _on : _off))
                _net.Publish(CinemaCommands.SetFeature(_net.Current, f, !on));
            GUILayout.Label("<b>" + label + "</b>", _head, GUILayout.Width(200f));
            GUILayout.Label(hint, _hint);
            GUILayout.EndHorizontal();
            return on;
        }

        /// <summary>
        /// Window body. It draws the status line and any error for everyone, then either the viewer
        /// page or the section menu with the chosen page.
        /// </summary>
        private void DrawWindow(int id)
        {
            EnsureStyles();
            bool host = _net.CanControl;
            // Players invited as cinema staff can run playback from the same window (not stream/settings).
            bool helper = !host && Show != null && Show.IsHelper;
            var s = _net.Current;
            // Network time is used only when the network is active, otherwise 0. This value is
            // passed to the stream and show pages.
            double now = _net.Active ? CinemaNetwork.Now : 0d;
            GUILayout.BeginHorizontal();
            // A status line such as "Playing 02:05 / 45:10", with the stream status added while
            // this client is hosting a stream.
            GUILayout.Label("<b>" + _playback.Status + "</b>   " + Fmt(_playback.Time) + " / " + Fmt(_playback.Duration) +
                             (_playback.Stream != null && _playback.Stream.Hosting
                                ? "   |   " + _playback.Stream.Status : ""), _hint);
            GUILayout.EndHorizontal();
            string err = _localError.Length > 0 ? _localError : _playback.Error;
            // Long errors are cut to 200 characters plus "..." so the label does not stretch the
            // window.
            if (err.Length > 0)
                GUILayout.Label("<color=#ff6060>" + (err.Length > 200 ? err.Substring(0, 200) + "..." : err) + "</color>",
                                GUILayout.Width(740f));

            // Viewers get their own page and can drag the window, then nothing else is drawn.
            if (!host && !helper)
            {
                DrawViewer(s);
                GUI.DragWindow();
                return;
            }

            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(GUILayout.Width(130f));
            for (int i = 0; i < Sections.Length; i++)
            {
                // Helpers only get the first (Playback) button.
                if (helper && i > 0) continue;   // helpers only get Playback
                if (GUILayout.Button(Sections[i], i == _section ? _sideOn : _side))
                    _section = i;
            }
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", _side)) SetOpen(false);
            GUILayout.EndVertical();

            GUILayout.BeginVertical();
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(PanelHeight));
            if (helper)
            {
                GUILayout.Label("<color=#FFD700>You are a host helper: you can control playback.</color>", _hint);
                // Forces the Playback page for helpers, whatever was last chosen.
                _section = 0;
            }
            switch (_section)
            {
                case 0: DrawPlayback(s, host); break;
                case 1: DrawStreamSection(s, now); break;
                case 2: DrawScreen(s); break;
                case 3: DrawShowSection(s, now); break;
                case 4: DrawAudience(s); break;
                case 5: DrawPeople(s); break;
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            // Key legend for the host controls, showing the current config values.
            GUILayout.Label("<size=11>Keys: " + REPOCinemaPlugin.PanelKey.Value + " panel  |  " +
                             REPOCinemaPlugin.PlaceKey.Value + " place TV  |  " + REPOCinemaPlugin.RemoteKey.Value + " remote</size>", _hint);
            // Click fields then drag the window: keep typing in the last-used field after a drag,
            // but let Escape close the panel once no field is focused.
            if ((host || helper) && _section == 0)
            {
                string focused = GUI.GetNameOfFocusedControl();
                // On Repaint, remember which control had focus. If a later MouseDown finds nothing
                // focused while the link field was the last focus (as after dragging the window),
                // focus the link field again. A click on empty space with no prior field focus
                // leaves nothing focused, so Escape can close the panel.
                if (Event.current.type == EventType.MouseDown && _lastFocus == UrlField
                    && focused.Length == 0 && GUIUtility.keyboardControl == 0)
                    GUI.FocusControl(UrlField);
                else if (Event.current.type == EventType.Repaint)
                    _lastFocus = focused;
            }
            // Called last, so the controls drawn earlier get their clicks before the whole-window
            // drag area does.
            GUI.DragWindow();
        }

        /// <summary>
        /// Ten buttons, F1–F10, in two rows of five, built as F1 + (f − 1) because Unity's F-key
        /// codes run in order. A key used by the other entry is greyed out unless this entry
        /// already holds it. For example, with the menu on F3 and the drone on F5, F5 is disabled
        /// in the menu picker.
        /// </summary>
        private static void KeyPicker(ConfigEntry<KeyCode> entry, ConfigEntry<KeyCode> other)
        {
            for (int row = 0; row < 2; row++)
            {
                GUILayout.BeginHorizontal();
                for (int f = row * 5 + 1; f <= row * 5 + 5; f++)
                {
                    KeyCode key = KeyCode.F1 + (f - 1);
                    bool on = entry.Value == key;
                    GUI.enabled = on || other.Value != key;   // the two shortcuts must differ
                    // Toggle is true for the current key every frame, so "&& !on" writes only when
                    // a different key is clicked.
                    if (GUILayout.Toggle(on, "F" + f, GUI.skin.button, GUILayout.Height(26f)) && !on)
                        entry.Value = key;
                    GUI.enabled = true;
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Viewer page. Every control writes straight into BepInEx config entries for this PC only,
        /// and only vote, quiz and reaction buttons reach CinemaShow or CinemaFun.
        /// </summary>
        private void DrawViewer(CinemaState s)
        {
            _viewerScroll = GUILayout.BeginScrollView(_viewerScroll, GUILayout.Height(470f));
            if (!_net.InRoom)
                GUILayout.Label("Join the host's lobby to watch.", _hint);
            else if (s.NowPlaying.Length > 0 && _playback.ContentShowing)
                GUILayout.Label("<b>Now playing:</b> " + s.NowPlaying, _hint);
            GUILayout.Label("<b>Sound and picture</b>", _head);
            GUILayout.BeginHorizontal();
            GUILayout.Label("TV volume", GUILayout.Width(110f));
            // Range 0–5, shown as 0–500%.
            REPOCinemaPlugin.Volume.Value = GUILayout.HorizontalSlider(REPOCinemaPlugin.Volume.Value, 0f, 5f);
            GUILayout.Label((REPOCinemaPlugin.Volume.Value * 100f).ToString("0") + "%", GUILayout.Width(44f));
            GUILayout.EndHorizontal();
            REPOCinemaPlugin.CinemaMode.Value = GUILayout.Toggle(REPOCinemaPlugin.CinemaMode.Value,
                " Cinema mode (clean, sharp picture near the TV)");
            REPOCinemaPlugin.CountdownBeep.Value = GUILayout.Toggle(REPOCinemaPlugin.CountdownBeep.Value, " Countdown beeps");
            GUILayout.Space(6f);
            GUILayout.Label("<b>Floating</b>", _head);
            REPOCinemaPlugin.FloatSeats.Value = GUILayout.Toggle(REPOCinemaPlugin.FloatSeats.Value,
                " Float in the zone in front of the screen (Space up, Ctrl down)");
            if (Show != null && Show.VoteOpen)
            {
                GUILayout.Space(6f);
                GUILayout.Label("<b>Vote for the next film</b>", _head);
                // VoteCounts is read in step with VoteTitles. The player's own choice is marked
                // with ">".
                for (int i = 0; i < s.VoteTitles.Length; i++)
                    if (GUILayout.Button((Show.MyVote == i ? "> " : "") + (i + 1) + ". " + s.VoteTitles[i] + "  (" + s.VoteCounts[i] + ")", GUILayout.Height(30f)))
                        Show.Vote(i);
            }
            if (Fun != null && Fun.QuizOpen)
            {
                GUILayout.Space(6f);
                GUILayout.Label("<b>Quiz:</b> " + s.QuizQuestion, _head);
                for (int i = 0; i < s.QuizAnswers.Length; i++)
                {
                    // Answer buttons are disabled once this player has answered (MyAnswer is −1
                    // until then).
                    GUI.enabled = Fun.MyAnswer < 0;
                    if (GUILayout.Button((Fun.MyAnswer == i ? "> " : "") + (i + 1) + ". " + s.QuizAnswers[i], GUILayout.Height(30f)))
                        Fun.Answer(i);
                    GUI.enabled = true;
                }
            }
            if (Show != null && Show.CanReact)
            {
                GUILayout.Space(6f);
                GUILayout.Label("<b>React</b>  <size=11>(or keys 1-4)</size>", _head);
                GUILayout.BeginHorizontal();
                string[] names = { "LOL", "<3", "WOW", "GG" };
                for (int i = 0; i < 4; i++)
                    if (GUILayout.Button(names[i], GUILayout.Height(34f))) Show.React(i);
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(6f);
            GUILayout.Label("<b>Menu key</b>", _head);
            // The two pickers pass each other as the other entry, so the menu key and the drone
            // key can never be the same.
            KeyPicker(REPOCinemaPlugin.ViewerMenuKey, REPOCinemaPlugin.DroneKey);
            GUILayout.Label("<b>Drone camera key</b>", _head);
            KeyPicker(REPOCinemaPlugin.DroneKey, REPOCinemaPlugin.ViewerMenuKey);
            GUILayout.Space(6f);
            GUILayout.Label("<b>On my screen</b>", _head);
            REPOCinemaPlugin.ShowReactions.Value = GUILayout.Toggle(REPOCinemaPlugin.ShowReactions.Value, " Show other players' reactions");
            REPOCinemaPlugin.ShowEmojiRain.Value = GUILayout.Toggle(REPOCinemaPlugin.ShowEmojiRain.Value, " Show emoji rain");
            GUILayout.EndScrollView();
            if (GUILayout.Button("Close", GUILayout.Height(30f))) SetOpen(false);
        }

        /// <summary>
        /// Title editor. It loads from the state whenever _nowTitle is null and compares the
        /// trimmed text with the state to enable Save.
        /// </summary>
        private void DrawNowTitle(CinemaState s)
        {
            GUILayout.Label("<b>What's playing</b>  <size=11>(shown on the welcome ticket)</size>", _head);
            if (_nowTitle == null) _nowTitle = s.NowPlaying;
            GUILayout.BeginHorizontal();
            // At most 64 characters.
            _nowTitle = GUILayout.TextField(_nowTitle, 64, GUILayout.Width(410f));
            bool dirty = (_nowTitle ?? "").Trim() != s.NowPlaying;
            GUI.enabled = dirty;
            if (GUILayout.Button(dirty ? "Save" : "Saved", GUILayout.Width(70f)))
                _net.Publish(CinemaCommands.SetNowPlaying(_net.Current, _nowTitle));
            // Clear is enabled only while the state holds a title.
            GUI.enabled = s.NowPlaying.Length > 0;
            if (GUILayout.Button("Clear", GUILayout.Width(55f)))
            {
                _nowTitle = "";
                _net.Publish(CinemaCommands.SetNowPlaying(_net.Current, ""));
            }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Space(8f);
        }

        /// <summary>
        /// Playback page, shared by host and helpers. Helpers get the link and transport controls,
        /// and the host also gets the title tools and placement.
        /// </summary>
        private void DrawPlayback(CinemaState s, bool host)
        {
            if (host) DrawNowTitle(s);
            GUILayout.Label("<b>Video link</b>", _head);
            // Shown to the user above the link field.
            GUILayout.Label("Direct HTTPS .mp4/.webm link (H.264 + AAC recommended).", _hint);
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName(UrlField);
            _url = GUILayout.TextField(_url, CinemaUrlValidator.MaxLength, GUILayout.Width(470f));
            if (GUILayout.Button("Paste", GUILayout.Width(55f))) _url = (GUIUtility.systemCopyBuffer ?? "").Trim();
            if (GUILayout.Button("Clear", GUILayout.Width(50f))) { _url = ""; _localError = ""; }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Load", GUILayout.Height(30f)))
            {
                // Only syntax is checked here. On failure the error shows and nothing is sent.
                var check = _validator.ValidateSyntax(_url);
                _localError = check.Ok ? "" : check.Error;
                if (check.Ok)
                {
                    // When the published pose is exactly the origin, the host places the TV in
                    // front of them before loading, so there is something to show the video on.
                    if (host && s.TvPose[0] == 0 && s.TvPose[1] == 0 && s.TvPose[2] == 0) PlaceTv();
                    // Sends the validator's absolute URI form rather than the raw typed text.
                    Show.Command(CinemaShow.Cmd.Load, check.Uri.AbsoluteUri, 0);
                }
            }
            // The button follows the shared status: Pause while Playing, Play in every other
            // status.
            if (GUILayout.Button(s.Status == PlaybackStatus.Playing ? "Pause" : "Play", GUILayout.Height(30f)))
                Show.Command(s.Status == PlaybackStatus.Playing ? CinemaShow.Cmd.Pause : CinemaShow.Cmd.Play, "", 0);
            if (GUILayout.Button("Stop", GUILayout.Height(30f))) Show.Command(CinemaShow.Cmd.Stop, "", 0);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Relative seeks of −30, −10, +10 and +30 seconds.
            foreach (int d in new[] { -30, -10, 10, 30 })
                if (GUILayout.Button((d > 0 ? "+" : "") + d + "s")) Show.Command(CinemaShow.Cmd.Seek, "", d);
            GUILayout.EndHorizontal();

            // Everything below is host only.
            if (!host) return;

            GUILayout.Space(8f);
            if (Switch(s, CinemaFeature.NowPlaying, "Now playing",
                "Film title shown in cinema style when the show starts."))
            {
                GUILayout.BeginHorizontal();
                // Fills the field from the state only while it is empty.
                if (_title.Length == 0 && s.NowPlaying.Length > 0) _title = s.NowPlaying;
                _title = GUILayout.TextField(_title, 64, GUILayout.Width(470f));
                if (GUILayout.Button("Show title now", GUILayout.Width(130f)))
                {
                    _net.Publish(CinemaCommands.ShowTitle(_net.Current, _title, CinemaNetwork.Now));
                    // Sending the title also resets the What's playing field, so it reloads from
                    // the new state.
                    _nowTitle = null;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(8f);
            if (GUILayout.Button("Place TV in front of me", GUILayout.Height(28f))) PlaceTv();
        }

        /// <summary>
        /// Screen page. Size and zone sliders change only local values here, and Update sends them
        /// once they have been still for 0.3 s.
        /// </summary>
        private void DrawScreen(CinemaState s)
        {
            GUILayout.Label("<b>Screen and room</b>", _head);
            // Shown instantly on every click: the scroll wheel sends a burst of changes, and only the
            // last one is applied (below).
            if (_pendingInches < 0f) _pendingInches = s.TvPose[4];
            GUILayout.BeginHorizontal();
            GUILayout.Label("Screen size: " + _pendingInches.ToString("0") + "\"", GUILayout.Width(140f));
            // Rounded to whole inches. A new value restarts the 0.3 s wait.
            float inches = Mathf.Round(GUILayout.HorizontalSlider(_pendingInches, CinemaState.MinInches, CinemaState.MaxInches));
            if (inches != _pendingInches) { _pendingInches = inches; _pendingAt = Time.unscaledTime; }
            GUILayout.EndHorizontal();
            if (_pendingZone < 0f) _pendingZone = s.ZoneSize;
            GUILayout.BeginHorizontal();
            GUILayout.Label("Float zone: " + _pendingZone.ToString("0") + " m", GUILayout.Width(140f));
            // Same handling as the size slider, in whole metres.
            float zone = Mathf.Round(GUILayout.HorizontalSlider(_pendingZone, CinemaState.MinZone, CinemaState.MaxZone));
            if (zone != _pendingZone) { _pendingZone = zone; _pendingZoneAt = Time.unscaledTime; }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            // Places a TV when none exists, otherwise starts carrying it, which also closes the
            // panel.
            if (GUILayout.Button(_playback.TvTransform == null ? "Place screen here" : "Move screen (" + REPOCinemaPlugin.PlaceKey.Value + ")", GUILayout.Height(26f)))
            {
                if (_playback.TvTransform == null) PlaceTv(); else StartCarry();
            }
            // Remove is available only while a TV exists.
            GUI.enabled = _playback.TvTransform != null;
            if (GUILayout.Button("Remove screen", GUILayout.Height(26f)))
                _net.Publish(CinemaCommands.RemoveScreen(_net.Current, CinemaNetwork.Now));
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // Dim lights is a separate flag in the state, not a CinemaFeature, so it has its own
            // button instead of Switch.
            if (GUILayout.Button(s.DimLights ? "ON" : "OFF", s.DimLights ? _on : _off))
                _net.Publish(CinemaCommands.SetDim(_net.Current, !s.DimLights));
            GUILayout.Label("<b>Dim the lights</b>", _head, GUILayout.Width(200f));
            GUILayout.Label("Lights near the TV go dark during shows.", _hint);
            GUILayout.EndHorizontal();
            // The result of Switch only adds a small gap when the spotlight is on.
            if (Switch(s, CinemaFeature.Spotlight, "Host spotlight", "A warm spotlight follows you during shows.")) { GUILayout.Space(2f); }
            GUILayout.Space(10f);
            GUILayout.Label("<b>This PC only</b>", _head);
            DrawLocal();
        }

        /// <summary>
        /// Settings stored in this PC's config only; nothing here is published.
        /// </summary>
        private void DrawLocal()
        {
            REPOCinemaPlugin.CinemaMode.Value = GUILayout.Toggle(REPOCinemaPlugin.CinemaMode.Value,
                " Cinema mode: clean, full-resolution picture while watching (this PC)");
            GUILayout.BeginHorizontal();
            GUILayout.Label("Volume (this PC)", GUILayout.Width(120f));
            REPOCinemaPlugin.Volume.Value = GUILayout.HorizontalSlider(REPOCinemaPlugin.Volume.Value, 0f, 5f);
            GUILayout.Label((REPOCinemaPlugin.Volume.Value * 100f).ToString("0") + "%", GUILayout.Width(44f));
            GUILayout.EndHorizontal();
            GUILayout.Label("Drone camera key", _hint);
            KeyPicker(REPOCinemaPlugin.DroneKey, REPOCinemaPlugin.ViewerMenuKey);
        }

        // --- show section: flow, staff help, reactions, vote, quiz, stats ---

        private string _announce = "";
        /// <summary>
        /// Length of the next break, 1–20 minutes.
        /// </summary>
        private int _breakMinutes = 5;

        /// <summary>
        /// Show page. Each Switch shows its extra controls only while its feature is on.
        /// </summary>
        private void DrawShowSection(CinemaState s, double now)
        {
            if (Switch(s, CinemaFeature.Countdown, "Countdown",
                "Big countdown with beeps before a film or stream."))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(REPOCinemaPlugin.CountdownSeconds.Value + " seconds", GUILayout.Width(120f));
                // Local config value, kept between 3 and 30 whole seconds.
                REPOCinemaPlugin.CountdownSeconds.Value = Mathf.RoundToInt(
                    GUILayout.HorizontalSlider(REPOCinemaPlugin.CountdownSeconds.Value, 3f, 30f));
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(8f);
            if (Switch(s, CinemaFeature.Intermission, "Intermission",
                "Pause for a break with a timer; the film resumes by itself."))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(_breakMinutes + " min", GUILayout.Width(60f));
                _breakMinutes = Mathf.RoundToInt(GUILayout.HorizontalSlider(_breakMinutes, 1f, 20f));
                // A break is running while IntermissionUntil is after network time, so the same
                // spot shows End or Start.
                if (s.IntermissionUntil > now)
                {
                    if (GUILayout.Button("End break now", GUILayout.Width(130f)))
                        _net.Publish(CinemaCommands.EndIntermission(_net.Current, now));
                }
                else if (GUILayout.Button("Start break", GUILayout.Width(130f)))
                    _net.Publish(CinemaCommands.StartIntermission(_net.Current, now, _breakMinutes));
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(8f);
            if (Switch(s, CinemaFeature.Announcements, "Announcements",
                "A message in the middle of everyone's screen for 8 s."))
            {
                GUILayout.BeginHorizontal();
                _announce = GUILayout.TextField(_announce, CinemaState.MaxLine, GUILayout.Width(470f));
                // Blank or whitespace-only messages are not sent. Each message stays up for 8 s.
                if (GUILayout.Button("Send", GUILayout.Width(80f)) && _announce.Trim().Length > 0)
                    _net.Publish(CinemaCommands.Announce(_net.Current, _announce, now, 8));
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(8f);
            // The && means the stats button is drawn only while the feature is on.
            if (Switch(s, CinemaFeature.Stats, "Show stats",
                "After a show of 1+ min: viewers, reactions, top reactor.") &&
                GUILayout.Button("Show stats now", GUILayout.Width(160f)))
                Fun.PublishStats();
        }

        /// <summary>
        /// Audience page: reactions, emoji rain, film vote and quiz.
        /// </summary>
        private void DrawAudience(CinemaState s)
        {
            Switch(s, CinemaFeature.Reactions, "Reactions",
                "Viewers press 1-4 (or [ ] ; ') : LOL, <3, WOW, GG on screen.");
            Switch(s, CinemaFeature.EmojiRain, "Emoji rain",
                "3 matching reactions within 2.5 s make it rain.");
            GUILayout.Space(8f);
            // A running vote or quiz blocks starting the other, and both count as busy.
            bool busy = s.VoteTitles.Length != 0 || s.QuizQuestion.Length > 0;
            if (Switch(s, CinemaFeature.Vote, "Film vote",
                "2-3 films; viewers vote with 1-3; the winner plays."))
            {
                for (int i = 0; i < 3; i++)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label((i + 1) + ".", GUILayout.Width(18f));
                    _voteTitles[i] = GUILayout.TextField(_voteTitles[i], CinemaState.MaxTitle, GUILayout.Width(150f));
                    _voteUrls[i] = GUILayout.TextField(_voteUrls[i], CinemaUrlValidator.MaxLength, GUILayout.Width(320f));
                    if (GUILayout.Button("Paste", GUILayout.Width(55f)))
                        _voteUrls[i] = (GUIUtility.systemCopyBuffer ?? "").Trim();
                    GUILayout.EndHorizontal();
                }
                GUILayout.BeginHorizontal();
                if (s.VoteTitles.Length != 0)
                {
                    // Cancel works on the state read at the start of this frame.
                    if (GUILayout.Button("Cancel vote")) _net.Publish(CinemaCommands.EndVote(s));
                }
                else if (!busy && GUILayout.Button("Start vote (" + REPOCinemaPlugin.VoteSeconds.Value + " s)"))
                {
                    // Rows missing a title or a link are skipped silently. The first invalid link
                    // stops the loop and clears the collected titles, so its error is shown
                    // instead of starting a short vote. With valid rows 1 and 3 and row 2 empty,
                    // two films start.
                    var titles = new List<string>();
                    var uris = new List<string>();
                    _localError = "";
                    for (int i = 0; i < 3; i++)
                    {
                        if (_voteTitles[i].Trim().Length == 0 || _voteUrls[i].Trim().Length == 0) continue;
                        var check = _validator.ValidateSyntax(_voteUrls[i]);
                        if (!check.Ok)
                        {
                            _localError = "Vote link " + (i + 1) + ": " + check.Error;
                            titles.Clear();
                            break;
                        }
                        titles.Add(_voteTitles[i]);
                        uris.Add(check.Uri.AbsoluteUri);
                    }
                    if (titles.Count >= 2) { _localError = ""; Show.StartVote(titles.ToArray(), uris.ToArray()); }
                    else if (_localError.Length == 0) _localError = "Fill in at least 2 films (name + link).";
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(8f);
            if (Switch(s, CinemaFeature.Quiz, "Quiz",
                "A question with 2-3 answers; points for correct answers."))
            {
                // Input for the question and answers; each answer is limited to 32 characters.
                _quizQ = GUILayout.TextField(_quizQ, CinemaState.MaxLine);
                for (int i = 0; i < 3; i++)
                {
                    GUILayout.BeginHorizontal();
                    // Clicking a toggle marks that row as correct, and only the marked row shows
                    // the word.
                    if (GUILayout.Toggle(_quizCorrect == i, i == _quizCorrect ? " correct" : "", GUILayout.Width(80f))) _quizCorrect = i;
                    _quizA[i] = GUILayout.TextField(_quizA[i], 32);
                    GUILayout.EndHorizontal();
                }
                GUILayout.BeginHorizontal();
                GUILayout.Label(_quizSeconds + " s", GUILayout.Width(50f));
                // Answer time, 10–60 whole seconds.
                _quizSeconds = Mathf.RoundToInt(GUILayout.HorizontalSlider(_quizSeconds, 10f, 60f));
                if (s.QuizQuestion.Length > 0)
                {
                    if (GUILayout.Button("Cancel quiz", GUILayout.Width(120f))) _net.Publish(CinemaCommands.EndQuiz(s));
                }
                else if (!busy && GUILayout.Button("Ask", GUILayout.Width(120f)))
                {
                    var answers = new List<string>();
                    // Empty answers are dropped, so the correct index must be mapped into the
                    // shorter list. With answers "", "Paris", "Rome" and row 2 marked, the list is
                    // [Paris, Rome] and ci = 1. IndexOf returns the first equal text, so two
                    // identical answers both map to the first one.
                    foreach (var a in _quizA) if (a.Trim().Length > 0) answers.Add(a);
                    // The marked row must be filled in, otherwise IndexOf would find nothing in
                    // the list.
                    if (_quizQ.Trim().Length == 0 || answers.Count < 2 || _quizA[_quizCorrect].Trim().Length == 0)
                        _localError = "Quiz: a question, 2+ answers and the correct one marked.";
                    else
                    {
                        _localError = "";
                        int ci = answers.IndexOf(_quizA[_quizCorrect]);
                        Fun.StartQuiz(_quizQ, answers.ToArray(), ci, _quizSeconds);
                    }
                }
                if (GUILayout.Button("Reset scores", GUILayout.Width(110f))) Fun.ResetScores();
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// People page: welcome options stored in this PC's config, and helper selection published
        /// in the state.
        /// </summary>
        private void DrawPeople(CinemaState s)
        {
            GUILayout.Label("<b>Welcome</b>", _head);
            REPOCinemaPlugin.WelcomeEnabled.Value = GUILayout.Toggle(REPOCinemaPlugin.WelcomeEnabled.Value,
                " Welcome line in chat (players without the mod, again after 1 h away)");
            REPOCinemaPlugin.ChatInvite.Value = GUILayout.Toggle(REPOCinemaPlugin.ChatInvite.Value,
                " Cinema invite in chat during shows");
            GUILayout.BeginHorizontal();
            REPOCinemaPlugin.WelcomeRoomEnabled.Value = GUILayout.Toggle(REPOCinemaPlugin.WelcomeRoomEnabled.Value,
                " Welcome room for modded players joining the lobby");
            // Preview only sets a request flag for CinemaLobbyRoom, and does so only while nobody
            // is inside already.
            if (GUILayout.Button(CinemaLobbyRoom.Inside ? "Inside..." : "Preview", GUILayout.Width(90f)) && !CinemaLobbyRoom.Inside)
                CinemaLobbyRoom.PreviewRequested = true;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Truck door: stand where it should go, look into the truck, then", _hint);
            if (GUILayout.Button("Put the truck door here", GUILayout.Width(180f)))
                CinemaLobbyRoom.PlaceTruckDoorRequested = true;
            GUILayout.EndHorizontal();
            GUILayout.Label("Pictures and music: BepInEx/config/REPOCinema/WelcomeRoom (see README.txt there).", _hint);
            GUILayout.Space(10f);
            GUILayout.Label("<b>Host helpers</b>", _head);
            GUILayout.Label("Ticked players can control playback (not streaming or settings).", _hint);
            // Works on a copy of the state's helper list, so the change goes out through
            // SetHelpers as a new array.
            var helpers = new List<string>(s.Helpers);
            foreach (var p in SemiFunc.PlayerGetAll())
            {
                // Skips the local player and any player without a view. Players with no Steam id
                // known to CinemaIdentity are not listed.
                if (p == null || p.photonView == null || p.photonView.IsMine) continue;
                string sid = CinemaIdentity.SteamIdOfActor(p.photonView.OwnerActorNr);
                if (sid == null) continue;
                bool on = helpers.Contains(sid);
                // Uses the Photon nickname, or the Steam id when there is no owner name.
                string nick = p.photonView.Owner?.NickName ?? sid;
                // A toggle whose value differs from the list was clicked this frame.
                if (GUILayout.Toggle(on, " " + nick) != on)
                {
                    if (on) helpers.Remove(sid); else helpers.Add(sid);
                    _net.Publish(CinemaCommands.SetHelpers(_net.Current, helpers.ToArray()));
                    // Stops after one change, so each frame publishes at most one new helper list.
                    break;
                }
            }
        }

        /// <summary>
        /// Quiz form buffers. There are always three answer slots, and _quizCorrect indexes into
        /// them.
        /// </summary>
        private string _quizQ = "";
        private readonly string[] _quizA = { "", "", "" };
        private int _quizCorrect;
        private int _quizSeconds = 20;
        /// <summary>
        /// Vote form buffers: three title and link pairs, read in order when a vote starts.
        /// </summary>
        private readonly string[] _voteTitles = { "", "", "" };
        private readonly string[] _voteUrls = { "", "", "" };

        // --- stream section ---

        private bool _pickingWindow;
        private List<KeyValuePair<IntPtr, string>> _windows;
        private Vector2 _windowScroll;

        /// <summary>
        /// Stream page. It draws nothing while playback has no stream object, and otherwise shows
        /// the title editor and a note pointing to Playback.
        /// </summary>
        private void DrawStreamSection(CinemaState s, double now)
        {
            CinemaStream st = _playback.Stream;
            if (st == null) return;
            DrawNowTitle(s);
            GUILayout.Label("Live window streaming is not part of this build. Play a direct video link from Playback instead.", _hint);
        }

        /// <summary>
        /// Minutes and seconds, both padded to two digits: 125.7 → "02:05". Zero or negative values
        /// show "--:--", and minutes are not wrapped, so 3725 → "62:05".
        /// </summary>
        private static string Fmt(double t)
            => t <= 0 ? "--:--" : ((int)t / 60).ToString("00") + ":" + ((int)t % 60).ToString("00");
    }
}
