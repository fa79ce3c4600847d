// Stand-in for the engine (UnityEngine.Video): a video player without decoding; it prepares on the first engine
// tick after Prepare() with the driver's media size and length, and its time runs by the frame step while playing.
using System;

namespace UnityEngine.Video
{
    public enum VideoAspectRatio { FitInside = 3 }
    public enum VideoAudioOutputMode { AudioSource = 1 }
    public enum VideoRenderMode { RenderTexture = 2 }
    public enum VideoSource { Url = 1 }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        /// <summary>Driver: the length in seconds that prepared media reports (default 600).</summary>
        public static double MediaLength { get; set; } = 600;
        /// <summary>Driver: the width that prepared media reports (default 1280).</summary>
        public static uint MediaWidth { get; set; } = 1280;
        /// <summary>Driver: the height that prepared media reports (default 720).</summary>
        public static uint MediaHeight { get; set; } = 720;

        bool _preparing, _prepared, _playWhenPrepared;
        double _time;

        public event EventHandler prepareCompleted;
        public event ErrorEventHandler errorReceived;

        public VideoAspectRatio aspectRatio { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public VideoSource source { get; set; }
        public ushort controlledAudioTrackCount { get; set; }
        public bool isLooping { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public string url { get; set; } = "";
        public RenderTexture targetTexture { get; set; }
        public Texture texture => targetTexture;
        public bool isPlaying { get; private set; }
        public double length { get; private set; }
        public uint width { get; private set; }
        public uint height { get; private set; }
        public ushort audioTrackCount { get; private set; }

        public double time
        {
            get => _time;
            set => _time = _prepared ? Math.Max(0, Math.Min(value, length)) : Math.Max(0, value);
        }

        // No audio is decoded: the track settings have nothing to route.
        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
        public void SetTargetAudioSource(ushort trackIndex, AudioSource source) { }

        public void Prepare()
        {
            if (!_prepared) _preparing = true;
        }

        public void Play()
        {
            if (_prepared) isPlaying = true;
            else { _playWhenPrepared = true; Prepare(); }
        }

        public void Pause()
        {
            isPlaying = _playWhenPrepared = false;
        }

        public void Stop()
        {
            isPlaying = _playWhenPrepared = _preparing = _prepared = false;
            _time = length = 0;
            width = height = audioTrackCount = 0;
        }

        internal override void EngineTick()
        {
            if (_preparing)
            {
                _preparing = false;
                if (string.IsNullOrEmpty(url)) { errorReceived?.Invoke(this, "No URL set."); return; }
                _prepared = true;
                length = MediaLength;
                width = MediaWidth;
                height = MediaHeight;
                audioTrackCount = 1;
                if (_playWhenPrepared) { isPlaying = true; _playWhenPrepared = false; }
                prepareCompleted?.Invoke(this);
                return;
            }
            if (!isPlaying) return;
            _time += EngineDriver.Step;
            if (_time < length) return;
            if (isLooping) _time = length > 0 ? _time % length : 0;
            else { _time = length; isPlaying = false; }
        }
    }
}
