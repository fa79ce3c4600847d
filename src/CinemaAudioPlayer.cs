/*
 * Converts 16-bit stereo PCM handed to Push into a float ring buffer and plays it through a Unity
 * AudioSource. Attach loops a clip of constant 1.0 on the source and adds a Tap whose
 * OnAudioFilterRead, on Unity's audio thread, calls Fill to multiply each output sample by the
 * resampled ring value. Push and Fill share the ring, read position and frame count under _lock:
 * Push re-anchors the read position and Fill advances it. Detach unhooks the tap and empties the
 * buffer.
 */
using UnityEngine;
using UnityEngine.Audio;

namespace REPOCinema
{
    // Plays the decoded show through an existing audio source: a constant
    // carrier clip keeps the source running and the tap multiplies it by the
    // buffered stream.
    internal sealed class CinemaAudioPlayer
    {
        private const int InRate = 48000;   // rate the ring is filled at
        private const int TargetFrames = 12000;  // 250 ms primed before pulling
        private const int MaxFrames = 33600;  // 700 ms, anything beyond is drift

        /// <summary>
        /// Holds 96000 interleaved left/right frames, which is two seconds at InRate; cap in Push
        /// and Fill is this length over two.
        /// </summary>
        private readonly float[] _ring = new float[InRate * 2 * 2];
        private readonly object _lock = new object();
        private int _write;
        /// <summary>
        /// Kept fractional so Fill can advance by Step and interpolate between neighbouring frames.
        /// </summary>
        private double _read;
        private int _count;   // frames available
        private bool _primed;

        private AudioSource _source;
        private AudioClip _ones; // carrier: the mixer can only run our hook if a clip is playing
        private Tap _tap;

        // Hang the tap off the given source and start the carrier on it.
        public void Attach(AudioSource source)
        {
            if (_source == source && _tap != null) return;
            Detach();
            _source = source;

            int r = AudioSettings.outputSampleRate;
            // One second of mono samples at the output rate, all 1, so the tap's multiply yields
            // exactly the stream value.
            _ones = AudioClip.Create("REPOCinemaStreamCarrier", r, 1, r, false);
            var ones = new float[r];
            for (var i = 0; i < ones.Length; i++) ones[i] = 1f;
            _ones.SetData(ones, 0);

            _tap = source.gameObject.GetComponent<Tap>() ?? source.gameObject.AddComponent<Tap>();
            _tap.Player = this;
            // Ring frames consumed per output frame, e.g. 48000/44100 ≈ 1.088 when output runs at
            // 44.1 kHz.
            _tap.Step = (double)InRate / r;

            source.clip = _ones;
            source.loop = true;
            source.Play();
        }

        public void Detach()
        {
            // Clearing Player stops the tap from calling Fill; the source is stopped only if it
            // still plays the carrier.
            if (_tap != null) _tap.Player = null;
            if (_source != null && _source.clip == _ones)
            {
                _source.Stop();
                _source.clip = null;
            }
            if (_ones != null) Object.Destroy(_ones);
            _ones = null;
            _source = null;
            _tap = null;
            lock (_lock) { _count = 0; _primed = false; }
        }

        public void Push(byte[] pcm, int offset, int length)
        {
            int frames = length / 4;  // stereo 16-bit -> 4 bytes per frame
            int cap = _ring.Length / 2;
            lock (_lock)
            {
                for (var i = 0; i < frames; i++)
                {
                    int o = offset + i * 4;
                    // Little-endian signed 16-bit sample scaled into [-1, 1).
                    _ring[_write * 2] = (short)(pcm[o] | (pcm[o + 1] << 8)) / 32768f;
                    _ring[_write * 2 + 1] = (short)(pcm[o + 2] | (pcm[o + 3] << 8)) / 32768f;
                    _write = (_write + 1) % cap;
                }
                _count = System.Math.Min(_count + frames, cap - 1);
                // Past 700 ms of backlog only the newest 250 ms are kept, trading a skip for lower
                // latency.
                if (_count > MaxFrames)
                {
                    _count = TargetFrames;
                }
                // Puts the read position count frames behind write, e.g. write 500, count 12000
                // gives 84500; any fractional position is dropped.
                _read = (_write - _count + cap) % cap;
            }
        }

        private void Fill(float[] data, int channels, double step)
        {
            int cap = _ring.Length / 2;
            lock (_lock)
            {
                // Output stays silent until 250 ms are buffered.
                if (!_primed && _count >= TargetFrames) _primed = true;
                for (var o = 0; o < data.Length; o += channels)
                {
                    float l = 0f, r = 0f;
                    if (_primed && _count > 1)
                    {
                        int i0 = (int)_read, i1 = (i0 + 1) % cap;
                        float f = (float)(_read - i0);
                        l = _ring[i0 * 2] + (_ring[i1 * 2] - _ring[i0 * 2]) * f;
                        r = _ring[i0 * 2 + 1] + (_ring[i1 * 2 + 1] - _ring[i0 * 2 + 1]) * f;
                        double next = _read + step;
                        // Whole frames crossed this step; with step 1.088 this is usually 1 and
                        // sometimes 2.
                        int used = (int)next - (int)_read;
                        _read = next % cap;
                        _count -= used;
                    }
                    if (channels == 1)
                    {
                        data[o] *= (l + r) * 0.5f;
                    }
                    else
                    {
                        data[o] *= l;
                        data[o + 1] *= r;
                        for (var c = 2; c < channels; c++) data[o + c] *= (l + r) * 0.5f;
                    }
                }
                // After draining, playback waits for a fresh 250 ms instead of playing each frame
                // as it trickles in.
                if (_count <= 1) _primed = false;
            }
        }

        internal sealed class Tap : MonoBehaviour
        {
            public volatile CinemaAudioPlayer Player;
            public double Step = 1.0;

            private const float StreamBoost = 1.5f;

            void OnAudioFilterRead(float[] data, int channels)
            {
                // Player is read once into p, so a Detach clearing it mid-callback cannot cause a
                // null call.
                if (Player is { } p)
                {
                    p.Fill(data, channels, Step);
                    CinemaWorldObject.CinemaGain.Apply(data, StreamBoost);
                }
            }
        }
    }
}
