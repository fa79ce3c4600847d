/*
 * Keeps one world TV in step with state pushed by the host. Apply clones the state, builds or
 * moves the TV mesh, and then either hands the screen to the host's live stream or starts a file
 * load. The load coroutine first walks redirects with its own validation, then creates a render
 * texture and a VideoPlayer whose prepareCompleted callback records the prepared URL and forces a
 * sync. Update re-runs Sync once a second to correct drift, pushes volume and status text to the
 * TV, and reconnects a dropped stream viewer. Unload is the shared teardown for errors, reloads,
 * scene changes and destruction, and it clears _preparedUrl, which the readiness checks read.
 */
using System;
using System.Collections;
using REPOCinema.Core;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Video;

namespace REPOCinema
{
    /// <summary>
    /// Drives one world TV: synced playback with drift correction, error reporting, and
    /// display of the host's live stream.
    /// </summary>
    public class CinemaPlayback : MonoBehaviour
    {
        /// <summary>
        /// Size of the render target for file playback; FitInside scales the video into it without
        /// stretching.
        /// </summary>
        public const int TexWidth = 1280;
        public const int TexHeight = 720;
        /// <summary>
        /// Seconds of difference between player time and the host's expected position tolerated
        /// before an unforced Sync seeks. For example, a player at 10.5s with 11.3s expected
        /// differs by 0.8, which is over 0.75, so it seeks to 11.3.
        /// </summary>
        private const double DriftTolerance = 0.75;

        private CinemaWorldObject _tv;
        private VideoPlayer _vp;
        private RenderTexture _rt;
        /// <summary>
        /// Set just before Prepare; LoadRoutine polls it, and prepareCompleted or Unload clear it.
        /// </summary>
        private bool _preparing;
        private float _nextDriftCheck;
        /// <summary>
        /// Latest host state; CurrentTexture, ContentShowing and Sync all read it, including
        /// between Apply calls.
        /// </summary>
        private CinemaState _target = new CinemaState();
        private string _preparedUrl = "";               // url currently loaded into _vp (if any)
        /// <summary>
        /// Called on a worker thread in Preflight to validate the host of each redirect hop.
        /// </summary>
        private readonly CinemaUrlValidator _validator = new CinemaUrlValidator(null);

        public string Status { get; private set; } = "Idle";
        public string Error { get; private set; } = "";
        /// <summary>Live stream source, shown instead of a file while the host is streaming.</summary>
        public CinemaStream Stream;
        /// <summary>
        /// Whether the stream texture is on the TV yet; reset whenever the stream or TV changes so
        /// Update assigns it once when a frame arrives.
        /// </summary>
        private bool _streamShown;

        /// <summary>
        /// Reports 0 while no player exists or its length is unknown, and Sync treats 0 as having
        /// no end to check.
        /// </summary>
        public double Duration => _vp != null && _vp.length > 0 ? _vp.length : 0;
        public double Time => _vp != null ? _vp.time : 0;

        // ---------------- state from host ----------------

        public void Apply(CinemaState s)
        {
            _target = s.Clone();
            // EnsureTv runs before either branch, so an unplaced pose tears the TV down even while
            // a stream is live.
            EnsureTv(s);

            // A live stream replaces file playback; the picture switches over once the first frame arrives.
            if (s.StreamLive)
            {
                Unload();
                _streamShown = false;
                // The hosting machine produces the stream itself, so only non-hosts start viewing
                // it.
                if (Stream != null && !Stream.Hosting) Stream.StartViewer();
                SetStatus("Live");
                return;
            }

            // No live stream → stop any hosting or viewing.
            if (Stream != null && (Stream.Hosting || Stream.Viewing)) Stream.StopAll();
            _streamShown = false;

            // An empty URL is handled the same as an explicit stop.
            if (s.Status == PlaybackStatus.Stopped || s.Url.Length == 0)
            {
                Unload(); SetStatus("Stopped"); return;
            }
            // The same URL reuses the loaded player, or the load still running, and only resyncs.
            // Reloading would restart preparation and show a blank screen.
            if (s.Url != _preparedUrl && (_load == null || s.Url != _loadingUrl))
            {
                // _loadingUrl lets a repeat Apply with the same URL during preflight or
                // preparation skip a restart. The forced Sync in that case returns early because
                // _preparedUrl does not match yet, and prepareCompleted does the real sync.
                Unload();
                _loadingUrl = s.Url;
                _load = StartCoroutine(LoadRoutine(s.Url));
            }
            else Sync(force: true);
        }

        public void OnSceneChanged()
        {
            // The TV is destroyed here; the next Apply with a placed pose rebuilds it through
            // EnsureTv.
            Unload();
            if (_tv != null) Destroy(_tv.gameObject);
            _tv = null;
            _streamShown = false;
        }

        /// <summary>Build or update the TV mesh at the host-authored pose.</summary>
        private void EnsureTv(CinemaState s)
        {
            var f = s.TvPose;
            // An all-zero position means the host has not placed the TV. f[3] is used as yaw and
            // f[4] as the size value that PreviewPose takes as inches.
            bool placed = f[0] != 0 || f[1] != 0 || f[2] != 0;
            if (!placed)
            {
                if (_tv != null) { Unload(); Destroy(_tv.gameObject); _tv = null; _streamShown = false; }
                return;
            }
            var pos = new Vector3(f[0], f[1], f[2]);
            if (_tv == null)
                _tv = CinemaWorldObject.Create(pos, f[3], f[4]);
            else
            {
                _tv.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, f[3], 0));
                _tv.Layout(f[4]);
            }
            // Routes TV audio to the game's master sound group only when no group is assigned yet.
            if (AudioManager.instance != null && _tv.Audio.outputAudioMixerGroup == null)
                _tv.Audio.outputAudioMixerGroup = AudioManager.instance.SoundMasterGroup;
        }

        /// <summary>Placement preview: move the TV without going near the host's synced state.</summary>
        public void PreviewPose(Vector3 pos, float yaw, float inches)
        {
            // Moves only the local transform; the next Apply with a host pose puts it back.
            if (_tv == null) return;
            _tv.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0));
            _tv.Layout(inches);
        }

        /// <summary>
        /// These fall back to null or 0 when no TV exists, so a 0 height also means there is no TV.
        /// </summary>
        public Vector3? ScreenCenter => _tv != null ? _tv.Screen.transform.position : (Vector3?)null;
        public float TvFloorY => _tv != null ? _tv.transform.position.y : 0f;
        public Transform TvTransform => _tv != null ? _tv.transform : null;
        public float ScreenTopY => _tv != null ? _tv.Screen.bounds.max.y : 0f;
        public float ZoneSize => _target.ZoneSize;
        public AudioSource TvAudio => _tv != null ? _tv.Audio : null;

        public Texture CurrentTexture
        {
            get
            {
                if (!ContentShowing) return null;
                // The stream texture takes priority once a live frame exists; otherwise the player
                // texture is used.
                if (_target.StreamLive && Stream != null && Stream.HasFrame) return Stream.Texture;
                return _vp != null ? _vp.texture : null;
            }
        }

        public bool ContentShowing
        {
            get
            {
                if (_tv == null) return false;
                // A file counts as showing only after prepareCompleted sets _preparedUrl, not
                // merely when a player exists.
                bool file = _vp != null && _preparedUrl.Length > 0;
                bool live = _target.StreamLive && Stream != null && Stream.HasFrame;
                return file || live;
            }
        }

        /// <summary>
        /// True while content is showing and the camera is within 25 units of the screen.
        /// </summary>
        public bool IsWatching
        {
            get
            {
                // Same readiness test as ContentShowing, with the distance checked against
                // CinemaModeRender.WatchDistance.
                bool ready = (_vp != null && _preparedUrl.Length > 0) || (_target.StreamLive && Stream != null && Stream.HasFrame);
                if (_tv == null || !ready) return false;
                var cam = Camera.main;
                return cam != null && Vector3.Distance(cam.transform.position, _tv.Screen.transform.position) <= CinemaModeRender.WatchDistance;
            }
        }

        // ---------------- loading ----------------

        private IEnumerator LoadRoutine(string url)
        {
            SetStatus("Checking link...");
            // Preflight: validate host and scheme off the main thread, follow redirects, and
            // check that the final response is actually video.
            string finalUrl = null, err = null;
            // A coroutine cannot return values, so Preflight reports through the callback and sets
            // exactly one of finalUrl or err.
            yield return Preflight(url, (u, e) => { finalUrl = u; err = e; });
            if (err != null) { Fail(err); yield break; }
            // Apply starts a load even when EnsureTv left no TV because the pose was unplaced, so
            // that case ends here, before a player is created.
            if (_tv == null) { Fail("Television has not been placed (host: press " + REPOCinemaPlugin.PlaceKey.Value + ")."); yield break; }

            SetStatus("Preparing video...");

            _rt = new RenderTexture(TexWidth, TexHeight, 0)
            {
                name = "REPOCinemaRT",
                // Mipmaps with trilinear filtering reduce aliasing on the screen.
                useMipMap = true,
                autoGenerateMips = true,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 16,
            };
            _rt.Create();

            // The player lives on the TV object; Unload destroys it explicitly so a reload can
            // attach a fresh one.
            _vp = _tv.gameObject.AddComponent<VideoPlayer>();
            _vp.playOnAwake = false;
            _vp.source = VideoSource.Url;
            _vp.url = finalUrl;
            _vp.renderMode = VideoRenderMode.RenderTexture;
            _vp.targetTexture = _rt;
            _vp.aspectRatio = VideoAspectRatio.FitInside;
            // Lets the player drop late frames to keep time, which the drift correction relies on.
            _vp.skipOnDrop = true;
            _vp.isLooping = false;
            // Audio goes through the TV's source; volume above 100% is applied as extra gain.
            _vp.audioOutputMode = VideoAudioOutputMode.AudioSource;
            _vp.controlledAudioTrackCount = 1;
            _vp.EnableAudioTrack(0, true);
            _vp.SetTargetAudioSource(0, _tv.Audio);
            // Volume is split between two stages: 1.5 gives a source volume of 1 and a gain of
            // 1.5, while 0.4 gives a volume of 0.4 and a gain of 1.
            _tv.Audio.volume = Mathf.Min(1f, REPOCinemaPlugin.Volume.Value);
            CinemaWorldObject.CinemaGain.Gain = Mathf.Max(1f, REPOCinemaPlugin.Volume.Value);

            // Fail calls Unload, which stops this coroutine and destroys the player.
            _vp.errorReceived += (p, msg) => Fail("Playback error: " + msg);
            _vp.prepareCompleted += p =>
            {
                _preparing = false;
                // Records the URL as requested, not the redirected finalUrl, so that it matches
                // _target.Url in Sync and Apply.
                _preparedUrl = url;
                _tv.SetVideo(_rt);
                REPOCinemaPlugin.Log.LogInfo($"Prepared {p.width}x{p.height}, {p.length:F1}s, audio tracks {p.audioTrackCount}");
                Sync(force: true);
            };
            _preparing = true;
            _vp.Prepare();

            // Uses real time so a paused timescale cannot stall the timeout; the loop also exits
            // if the player was destroyed.
            float timeout = UnityEngine.Time.realtimeSinceStartup + 30f;
            while (_preparing && _vp != null)
            {
                if (UnityEngine.Time.realtimeSinceStartup > timeout) { Fail("Timed out preparing video (30s)."); yield break; }
                yield return null;
            }
        }

        // ---------------- preflight ----------------

        /// <summary>Follows redirects hop by hop, validating each host; HEAD first, ranged GET if HEAD is rejected.</summary>
        private IEnumerator Preflight(string url, Action<string, string> done)
        {
            var current = url;
            string contentType = null;
            // Allows the first request plus up to MaxRedirects redirect hops, and every hop's host
            // is validated again.
            for (int hop = 0; hop <= CinemaUrlValidator.MaxRedirects; hop++)
            {
                // Host validation can block on DNS — keep it off the main thread.
                var check = System.Threading.Tasks.Task.Run(() => _validator.Validate(current));
                while (!check.IsCompleted) yield return null;
                if (!check.Result.Ok) { done(null, check.Result.Error); yield break; }

                UnityWebRequest req = null;
                // Attempt 0 is HEAD; attempt 1 is a GET for only the first byte, so little data is
                // downloaded just to read headers.
                for (int method = 0; method < 2; method++)
                {
                    req?.Dispose();
                    req = method == 0 ? UnityWebRequest.Head(current)
                                       : UnityWebRequest.Get(current);
                    _req = req;                                 // interrupt if playback is abandoned
                    if (method == 1) req.SetRequestHeader("Range", "bytes=0-0");
                    req.redirectLimit = 0;                      // we walk hops ourselves
                    req.timeout = 15;
                    yield return req.SendWebRequest();
                    // 405/501 → retry with GET (some servers reject HEAD outright).
                    if (req.responseCode != 405 && req.responseCode != 501) break;
                }
                // Cleared before disposal so Unload will not dispose the same request again; the
                // using block disposes it.
                _req = null;
                using (req)
                {
                    long code = req.responseCode;
                    // A relative Location is resolved against the current URL, and the next
                    // iteration validates the new host.
                    if (code >= 300 && code < 400)
                    {
                        var loc = req.GetResponseHeader("Location");
                        if (string.IsNullOrEmpty(loc) ||
                            !Uri.TryCreate(new Uri(current), loc, out var next)) { done(null, "Bad redirect."); yield break; }
                        current = next.AbsoluteUri;
                        continue;
                    }
                    // A response code of 0 means no HTTP response arrived at all.
                    if (code == 0) { done(null, "Network error: " + req.error); yield break; }
                    if (code == 401 || code == 403) { done(null, $"Access denied by server (HTTP {code})."); yield break; }
                    if (code >= 400) { done(null, $"Server returned HTTP {code}."); yield break; }
                    // Only the final response, the one that is not a redirect, has its content
                    // type checked.
                    contentType = req.GetResponseHeader("Content-Type");

                    var type = CinemaUrlValidator.CheckContentType(contentType);
                    if (!type.Ok) { done(null, type.Error); yield break; }
                    done(current, null);
                    yield break;
                }
            }
            // Reached only when every allowed hop redirected.
            done(null, "Too many redirects.");
        }
        /// <summary>
        /// The in-flight preflight request, kept so Unload can dispose it mid-flight.
        /// </summary>
        private UnityWebRequest _req;
        private Coroutine _load;
        private string _loadingUrl;

        // ---------------- per-frame ----------------

        private void Update()
        {
            // && binds tighter than ||, so this reads as (option on and watching) or inside the
            // lobby room, in every case only while the window has focus.
            bool cinema = (REPOCinemaPlugin.CinemaMode.Value && IsWatching || CinemaLobbyRoom.Inside)
                          && Application.isFocused;
            CinemaModeRender.Apply(cinema);
            // Background limiting stays on while anything shows or while this machine hosts a
            // stream.
            CinemaBackgroundLimit.Apply(ContentShowing || (Stream != null && Stream.Hosting));

            // Reapplied every frame so volume changes in the config take effect during playback.
            if (_tv != null)
                _tv.Audio.volume = Mathf.Min(1f, REPOCinemaPlugin.Volume.Value);
            if (_tv != null) CinemaWorldObject.CinemaGain.Gain = Mathf.Max(1f, REPOCinemaPlugin.Volume.Value);
            // Status text is hidden while playing; the live branch below overwrites it.
            if (_tv != null) _tv.StatusText.text = Status.StartsWith("Playing") ? "" : Status;

            if (_tv != null && _target.StreamLive && Stream != null)
            {
                // The stream texture is swapped in only once per stream start.
                if (Stream.HasFrame && !_streamShown) { _tv.SetVideo(Stream.Texture); _streamShown = true; }
                if (Stream.Viewing) Stream.Audio.Attach(_tv.Audio);
                else if (!Stream.Hosting && UnityEngine.Time.unscaledTime >= _nextReconnect)
                {
                    // Attempts a reconnect at most every 3 seconds of unscaled time while neither
                    // viewing nor hosting.
                    _nextReconnect = UnityEngine.Time.unscaledTime + 3f;
                    Stream.StartViewer();
                }
                if (_tv != null) _tv.StatusText.text = Stream.HasFrame ? ""
                    : (Stream.Status.Length > 0 ? Stream.Status : "Waiting for live stream...");
            }

            // Unforced drift checks run once per second, and only after preparation has finished.
            if (_vp != null && _preparedUrl.Length > 0 && UnityEngine.Time.unscaledTime >= _nextDriftCheck)
            {
                _nextDriftCheck = UnityEngine.Time.unscaledTime + 1f;
                Sync(force: false);
            }
        }
        private float _nextReconnect;

        private void Sync(bool force)
        {
            // Ignores a player that was loaded for a URL other than the current target.
            if (_vp == null || _preparedUrl != _target.Url) return;
            var now = CinemaNetwork.Now;

            if (_target.Status == PlaybackStatus.Paused)
            {
                if (_vp.isPlaying) _vp.Pause();
                // While paused, only forced syncs seek, so the per-second check does not keep
                // seeking the frame.
                if (force) _vp.time = _target.MediaPosition;
                SetStatus("Paused");
                return;
            }
            // Before the host's reference time the player holds the start frame and shows a
            // countdown.
            if (now < _target.ReferenceTime)
            {
                if (_vp.isPlaying) _vp.Pause();
                _vp.time = _target.MediaPosition;                          // hold frame 1 during lead-in
                SetStatus($"Starting in {(_target.ReferenceTime - now):F1}s");
                return;
            }
            double expected = _target.ExpectedPosition(now);
            // Past the known end the player pauses and reports Finished; an unknown length (0)
            // skips this check.
            if (Duration > 0 && expected >= Duration) { if (_vp.isPlaying) _vp.Pause(); SetStatus("Finished"); return; }

            // Forced syncs always seek; unforced ones seek only beyond the tolerance.
            if (force || System.Math.Abs(_vp.time - expected) > DriftTolerance)
                _vp.time = expected;
            if (!_vp.isPlaying) _vp.Play();
            SetStatus("Playing");
        }

        // ---------------- lifecycle ----------------

        private void Fail(string msg)
        {
            REPOCinemaPlugin.Log.LogWarning("Cinema: " + msg);
            Unload();
            Error = msg;
            SetStatus("Error");
        }

        /// <summary>
        /// Error is kept when the status is unchanged or is "Error", and cleared on any other
        /// change. After Fail, for example, Error holds the message until a later status such as
        /// "Stopped" clears it.
        /// </summary>
        private void SetStatus(string s) { if (s != "Error") Error = s == Status ? Error : ""; Status = s; }

        private void Unload()
        {
            // The coroutine is stopped first so LoadRoutine cannot touch a player destroyed below.
            // Each step is guarded, so repeated calls do nothing further.
            if (_load != null) { StopCoroutine(_load); _load = null; }
            _preparing = false; _preparedUrl = "";
            if (_req != null) { _req.Dispose(); _req = null; }
            if (_vp != null) { _vp.Stop(); Destroy(_vp); _vp = null; }
            if (_rt != null) { _rt.Release(); Destroy(_rt); _rt = null; }
            // Blanks the TV screen so it does not keep showing the released texture.
            if (_tv != null) _tv.SetVideo(null);
        }

        private void OnDestroy()
        {
            Unload();
            // These toggles are static, so they are switched off here to avoid leaving them on
            // after this component is gone.
            CinemaModeRender.Apply(false);
            CinemaBackgroundLimit.Apply(false);
        }
    }
}
