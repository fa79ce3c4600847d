// Stand-in for the engine (UnityEngine, UnityEngine.Audio): audio sources and clips. No sound is mixed; a source
// keeps its settings and play state, a clip keeps its samples, and one-shots are recorded for a run to read.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType
    {
        MPEG = 13,
        OGGVORBIS = 14,
        WAV = 20
    }

    public static class AudioSettings
    {
        public static int outputSampleRate => 48000;
    }

    public class AudioClip : Object
    {
        internal float[] Samples = new float[0];
        internal int Channels = 1, Frequency = 44100;

        AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples < 0 || channels < 1 || frequency < 1) throw new ArgumentException("Stand-in: bad clip size.");
            return new AudioClip { name = name, Channels = channels, Frequency = frequency, Samples = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data is null || offsetSamples < 0) return false;
            int start = offsetSamples * Channels, n = Math.Min(data.Length, Samples.Length - start);
            if (n <= 0) return false;
            Array.Copy(data, 0, Samples, start, n);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        bool _playing;

        /// <summary>Driver: every clip given to PlayOneShot, in order.</summary>
        public List<AudioClip> OneShots { get; } = new List<AudioClip>();

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => _playing && clip;

        public void Play() => _playing = true;
        public void Stop() => _playing = false;
        public void PlayOneShot(AudioClip clip, float volumeScale) => OneShots.Add(clip);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
