/*
 * Decodes JPEG frames into bottom-up 32-bit pixel buffers on a background thread and hands the
 * newest result to a caller polling from another thread. Submit stores the latest input and
 * signals the worker loop, which decodes outside the lock and publishes the pixels with their size
 * and a fresh flag. TryTake copies out the published frame once and clears the flag. GDI+ startup
 * state is static, so it is shared by every instance.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace REPOCinema {
    // Host-side JPEG decoder. Frames are decoded on the decoder's own thread,
    // off the main thread.
    //
    // Decoding goes through GDI+ via DllImport. The JPEG bytes are wrapped in
    // an in-memory stream from shlwapi. GdiplusStartup is called once, with
    // its input marshalled as version 1.
    internal sealed class CinemaJpegDecoder : IDisposable {
        /// <summary>
        /// Static, so GdiplusStartup runs for the first instance whose startup succeeds, and later
        /// instances reuse its token.
        /// </summary>
        private static IntPtr _token;
        private static bool _started;

        [DllImport("gdiplus.dll", EntryPoint = "GdiplusStartup")]
        private static extern int GdiplusStartup(out IntPtr token, ref StartupInput input, IntPtr output);
        [DllImport("gdiplus.dll", EntryPoint = "GdipCreateBitmapFromStream")]
        private static extern int GdipCreateBitmapFromStream(IntPtr stream, out IntPtr bitmap);
        [DllImport("gdiplus.dll", EntryPoint = "GdipGetImageWidth")]
        private static extern int GdipGetImageWidth(IntPtr image, out uint w);
        [DllImport("gdiplus.dll", EntryPoint = "GdipGetImageHeight")]
        private static extern int GdipGetImageHeight(IntPtr image, out uint h);
        [DllImport("gdiplus.dll", EntryPoint = "GdipBitmapLockBits")]
        private static extern int GdipBitmapLockBits(IntPtr bmp, ref GpRect rect, int flags,
            int format, [In, Out] BitmapData data);
        [DllImport("gdiplus.dll", EntryPoint = "GdipBitmapUnlockBits")]
        private static extern int GdipBitmapUnlockBits(IntPtr bmp, [In, Out] BitmapData data);
        [DllImport("gdiplus.dll", EntryPoint = "GdipDisposeImage")]
        private static extern int GdipDisposeImage(IntPtr image);
        [DllImport("shlwapi.dll", EntryPoint = "#12")]
        private static extern IntPtr SHCreateMemStream(byte[] data, uint size);

        private const int ImageLockModeRead = 1;
        private const int PixelFormat32bppARGB = 0x26200A;

        [StructLayout(LayoutKind.Sequential)]
        private struct StartupInput {
            public int GdiplusVersion;
            public IntPtr DebugEventCallback;
            public int SuppressBackgroundThread;
            public int SuppressExternalCodecs;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct GpRect {
            public int X, Y, Width, Height;
        }
        [StructLayout(LayoutKind.Sequential)]
        private class BitmapData {
            public int Width, Height, Stride, PixelFormat;
            public IntPtr Scan0, Reserved;
        }

        /// <summary>
        /// Guards the handoff fields _input, _output, _outW, _outH and _fresh between Submit,
        /// TryTake and the worker loop.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Auto-reset, so several Set calls before the worker waits collapse into one wake, which
        /// then finds only the newest input.
        /// </summary>
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private readonly Thread _thread;
        private volatile bool _running = true;
        /// <summary>
        /// Set on startup failure, on a decode that returns false, or on an exception, and never
        /// cleared in this class.
        /// </summary>
        public volatile bool Failed;

        private byte[] _input;
        private byte[] _output;
        private int _outW, _outH;
        /// <summary>
        /// True only between publishing a frame and the next successful TryTake, so each decoded
        /// frame is handed out at most once.
        /// </summary>
        private bool _fresh;

        public CinemaJpegDecoder() {
            if (!_started) {
                StartupInput si = new StartupInput { GdiplusVersion = 1 };
                if (GdiplusStartup(out _token, ref si, IntPtr.Zero) != 0) {
                    Failed = true;
                    // Returns before the thread is created, so this instance never decodes
                    // anything.
                    return;
                }
                _started = true;
            }
            _thread = new Thread(Loop) { IsBackground = true, Name = "REPOCinemaDecode" };
            _thread.Start();
        }

        // A frame submitted while the previous one is still decoding replaces
        // it, so the decoder never works through a backlog of stale frames.
        public void Submit(byte[] jpg) {
            lock (_lock) _input = jpg;
            _signal.Set();
        }

        // Called from the main thread. Copies into the caller's buffer so the
        // decoder can keep writing without handing the render thread a buffer
        // mid-blit.
        public bool TryTake(ref byte[] dst, out int w, out int h) {
            lock (_lock) {
                // The size is written before the fresh check, so a false return still reports the
                // last decoded size, or 0 by 0 before any frame.
                w = _outW; h = _outH;
                if (!_fresh) return false;
                // Reallocates only when the size changes; a 640 by 360 frame needs 921,600 bytes.
                if (dst == null || dst.Length != _output.Length) dst = new byte[_output.Length];
                Buffer.BlockCopy(_output, 0, dst, 0, _output.Length);
                _fresh = false;
                return true;
            }
        }

        private void Loop() {
            byte[] px = null;
            while (_running) {
                // The 200 ms timeout lets the loop recheck _running even when no frame arrives.
                if (!_signal.WaitOne(200)) continue;
                byte[] src;
                lock (_lock) { src = _input; _input = null; }
                if (src == null) continue;
                try {
                    // px is reused across frames, and decoding runs outside the lock so Submit and
                    // TryTake never wait on GDI+. A failed frame sets Failed but the loop keeps
                    // serving later frames.
                    if (!Decode(src, ref px, out int w, out int h)) { Failed = true; continue; }
                    lock (_lock) {
                        if (_output == null || _output.Length != px.Length) _output = new byte[px.Length];
                        Buffer.BlockCopy(px, 0, _output, 0, px.Length);
                        _outW = w; _outH = h; _fresh = true;
                    }
                } catch (Exception) {
                    Failed = true;
                }
            }
        }

        // Memory-stream path + LockBits; rows are written bottom-up.
        private static bool Decode(byte[] jpg, ref byte[] pixels, out int w, out int h) {
            w = h = 0;
            IntPtr stream = SHCreateMemStream(jpg, (uint)jpg.Length);
            if (stream == IntPtr.Zero) return false;
            IntPtr bmp = IntPtr.Zero;
            try {
                if (GdipCreateBitmapFromStream(stream, out bmp) != 0) return false;
                GdipGetImageWidth(bmp, out uint uw); GdipGetImageHeight(bmp, out uint uh);
                w = (int)uw; h = (int)uh;
                // Rejects empty images and anything over 4096 pixels per side before allocating
                // the buffer.
                if (w <= 0 || h <= 0 || w > 4096 || h > 4096) return false;
                GpRect r = new GpRect { Width = w, Height = h };
                BitmapData d = new BitmapData();
                if (GdipBitmapLockBits(bmp, ref r, ImageLockModeRead, PixelFormat32bppARGB, d) != 0) return false;
                try {
                    // Four bytes per pixel, matching the 32-bit format requested from LockBits.
                    int rowBytes = w * 4;
                    if (pixels == null || pixels.Length != rowBytes * h) pixels = new byte[rowBytes * h];
                    // Source rows advance by Stride, which may exceed rowBytes, and are written in
                    // reverse. With h = 2 and w = 3, rowBytes is 12, so source row 0 lands at
                    // offset 12 and row 1 at offset 0.
                    for (int y = 0; y < h; y++)
                        Marshal.Copy(new IntPtr(d.Scan0.ToInt64() + (long)y * d.Stride), pixels, (h - 1 - y) * rowBytes, rowBytes);
                } finally { GdipBitmapUnlockBits(bmp, d); }
                return true;
            } finally {
                if (bmp != IntPtr.Zero) GdipDisposeImage(bmp);
                // Releases the stream reference from SHCreateMemStream after the bitmap is
                // disposed.
                Marshal.Release(stream);
            }
        }

        public void Dispose() {
            _running = false;
            // Wakes the worker at once instead of after the 200 ms timeout; the thread is not
            // joined here.
            _signal.Set();
        }
    }
}
