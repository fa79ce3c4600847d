/*
 * Offers a capture object for one process id whose members give fixed results: Running is false,
 * Error is null, Read copies nothing and returns 0, and Start and Dispose do nothing.
 */
using System;

namespace REPOCinema
{
    // Stand-in for native audio capture: it never runs and yields no data.
    internal sealed class CinemaAudioCapture : IDisposable
    {
        public const int SampleRate = 48000;
        public const int Channels = 2;
        /// <summary>
        /// Two channels of 16-bit samples make four bytes per frame.
        /// </summary>
        public const int BytesPerFrame = Channels * sizeof(short);

        public string Error => null;

        public bool Running => false;

        public CinemaAudioCapture(uint processId) { }

        public static uint GetWindowThreadProcessId(nint hwnd, out uint pid)
        {
            pid = 0;
            return 0;
        }

        public void Start() { }

        public int Read(byte[] dst, int max) => 0;

        public void Dispose() { }
    }
}
