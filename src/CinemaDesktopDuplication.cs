/*
 * Captures a rectangle of the desktop as tightly packed BGRA bytes using DXGI Desktop Duplication,
 * calling every COM method through raw vtable slots and marshalled delegates. Open creates a D3D11
 * device, finds the output of that device's adapter whose desktop rectangle contains a given
 * point, and starts duplication on it. Capture then clips the requested rectangle to that output,
 * copies it from the acquired frame into a reusable CPU-readable staging texture, and packs its
 * rows into a reused byte array. Close releases every held interface, and Open must run before
 * Capture.
 */
using System;
using System.Runtime.InteropServices;

namespace REPOCinema
{
    // BGRA screen capture via DXGI Desktop Duplication, driven entirely through COM
    // vtable thunks so there is no SharpDX/Vortice dependency inside the plugin.
    internal sealed class CinemaDesktopDuplication : IDisposable
    {
        /// <summary>
        /// COM pointers owned by this instance; each is released and zeroed in Close, and zero
        /// means not held.
        /// </summary>
        private nint _device;
        private nint _context;
        private nint _output;
        private nint _dup;
        private nint _staging;
        /// <summary>
        /// Desktop rectangle of the chosen output, right and bottom exclusive, read from its
        /// description in Open.
        /// </summary>
        private int _outLeft, _outTop, _outRight, _outBottom;

        /// <summary>
        /// Size of the current staging texture, so it is recreated only when the clipped capture
        /// size changes.
        /// </summary>
        private int _stagingW, _stagingH;
        /// <summary>
        /// Last packed frame and the clipped rectangle it covers; Capture hands this same array to
        /// the caller and overwrites it on the next successful capture.
        /// </summary>
        private byte[] _last;
        private int _lastX, _lastY, _lastW, _lastH;

        private const int DXGI_ERROR_WAIT_TIMEOUT = unchecked((int)0x887A0027);

        [DllImport("d3d11.dll")]
        private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software,
            uint flags, nint featureLevels, uint numLevels, uint sdkVersion,
            out nint device, out int featureLevel, out nint context);

        /// <summary>
        /// True only while duplication is open and the point lies inside the output's half-open
        /// desktop rectangle.
        /// </summary>
        public bool Covers(int x, int y) =>
            _dup != IntPtr.Zero && x >= _outLeft && x < _outRight && y >= _outTop && y < _outBottom;

        public void Open(int x, int y)
        {
            // Releases anything from a previous Open first, so reopening does not leave the old
            // interfaces held.
            Close();

            Check(D3D11CreateDevice(IntPtr.Zero, 1 /*HARDWARE*/, IntPtr.Zero, 0x20 /*BGRA*/,
                IntPtr.Zero, 0, 7 /*D3D11_SDK_VERSION*/, out _device, out _, out _context), "D3D11CreateDevice");

            var iidDxgiDevice = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
            Check(Fn<QI>(_device, 0)(_device, ref iidDxgiDevice, out var dxgiDevice), "QI IDXGIDevice");
            try
            {
                // The monitor the game's window sits on, so the duplication output my
                // coordinates land on is the one this GPU is actually driving.
                Check(Fn<GetAdapterFn>(dxgiDevice, 7)(dxgiDevice, out var adapter), "GetAdapter");
                try
                {
                    var desc = Marshal.AllocHGlobal(128); // DXGI_OUTPUT_DESC
                    try
                    {
                        // Walks the adapter's outputs by index until EnumOutputs returns a failing
                        // HRESULT, which ends the list without an exception.
                        for (uint i = 0; ; i++)
                        {
                            if (Fn<EnumOutputsFn>(adapter, 7)(adapter, i, out var o) < 0) break;
                            Check(Fn<GetDescFn>(o, 7)(o, desc), "Output.GetDesc");
                            // Offsets 64 to 76 read the left, top, right and bottom of the
                            // output's desktop coordinates.
                            var l = Marshal.ReadInt32(desc, 64);
                            var t = Marshal.ReadInt32(desc, 68);
                            var r = Marshal.ReadInt32(desc, 72);
                            var b = Marshal.ReadInt32(desc, 76);
                            if (x >= l && x < r && y >= t && y < b)
                            {
                                // The matching output is kept rather than released; Close releases
                                // it later.
                                _output = o;
                                _outLeft = l; _outTop = t; _outRight = r; _outBottom = b;
                                break;
                            }
                            // Outputs that do not contain the point are released right away.
                            Release(o);
                        }
                    }
                    finally { Marshal.FreeHGlobal(desc); }
                }
                finally { Release(adapter); }
            }
            finally { Release(dxgiDevice); }

            // Reached when no output of this adapter contains the point.
            if (_output == IntPtr.Zero)
                throw new InvalidOperationException("window is not on a monitor of the main GPU");

            var iidOut1 = new Guid("00cddea8-939b-4b83-a340-a685226666cc");
            Check(Fn<QI>(_output, 0)(_output, ref iidOut1, out var output1), "QI IDXGIOutput1");
            try
            {
                Check(Fn<DuplicateOutputFn>(output1, 22)(output1, _device, out _dup), "DuplicateOutput");
            }
            finally { Release(output1); }
        }

        /// <summary>
        /// Clips the request to the output first: with an output at (1920,0)-(3840,1080) and a
        /// request of x=1800, y=100, w=400, h=300, this gives left 1920, top 100, right 2200,
        /// bottom 400, so outW=280 and outH=300.
        /// </summary>
        public bool Capture(int x, int y, int w, int h, out byte[] bgra, out int outW, out int outH)
        {
            var left = Math.Max(x, _outLeft);
            var top = Math.Max(y, _outTop);
            var right = Math.Min(x + w, _outRight);
            var bottom = Math.Min(y + h, _outBottom);
            outW = right - left;
            outH = bottom - top;
            bgra = null;
            if (outW <= 0 || outH <= 0) return false;

            var info = Marshal.AllocHGlobal(64); // DXGI_OUTDUPL_FRAME_INFO
            try
            {
                // A zero timeout makes the call return at once instead of blocking while no new
                // frame is ready.
                var hr = Fn<AcquireNextFrameFn>(_dup, 8)(_dup, 0, info, out var frame);
                if (hr == DXGI_ERROR_WAIT_TIMEOUT)
                    return _last != null && _lastX == left && _lastY == top && _lastW == outW && _lastH == outH ? (bgra = _last) != null : false;
                Check(hr, "AcquireNextFrame");

                D3D11_MAPPED_SUBRESOURCE mapped;
                try
                {
                    var iidTex = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c");
                    Check(Fn<QI>(frame, 0)(frame, ref iidTex, out var texInt), "QI ID3D11Texture2D");
                    try
                    {
                        // The staging texture is sized to the clipped region, not the whole
                        // output.
                        EnsureStaging(outW, outH);
                        // The source box is relative to the output, so the example above copies x
                        // 0 to 280 and y 100 to 400 of the frame.
                        var box = new D3D11_BOX
                        {
                            left = (uint)(left - _outLeft), top = (uint)(top - _outTop), front = 0,
                            right = (uint)(right - _outLeft), bottom = (uint)(bottom - _outTop), back = 1,
                        };
                        // Copies the box into the staging texture at (0,0).
                        Fn<CopySubresourceRegionFn>(_context, 46)(_context, _staging, 0, 0, 0, 0, texInt, 0, ref box);
                    }
                    finally { Release(texInt); }
                }
                finally
                {
                    // The frame is released and handed back to duplication even when the texture
                    // query or copy throws, so the next AcquireNextFrame is not blocked by a held
                    // frame.
                    Release(frame);
                    Fn<ReleaseFrameFn>(_dup, 14)(_dup);
                }

                // Mapping the staging texture for read makes the copied pixels readable by the
                // CPU.
                Check(Fn<MapFn>(_context, 14)(_context, _staging, 0, 1 /*READ*/, 0, out mapped), "Map");
                try
                {
                    // Rows are copied one by one because RowPitch can be larger than width times
                    // four; the packed result has no padding, e.g. 280 × 4 = 1120 bytes per row.
                    var rowBytes = outW * 4;
                    if (_last == null || _last.Length != rowBytes * outH)
                        _last = new byte[rowBytes * outH];
                    for (var row = 0; row < outH; row++)
                        Marshal.Copy(mapped.pData + (int)(row * mapped.RowPitch), _last, row * rowBytes, rowBytes);
                    _lastX = left;
                    _lastY = top;
                    _lastW = outW;
                    _lastH = outH;
                }
                finally { Fn<UnmapFn>(_context, 15)(_context, _staging, 0); }

                bgra = _last;
                return true;
            }
            finally { Marshal.FreeHGlobal(info); }
        }

        /// <summary>
        /// Reuses the staging texture when the size matches; otherwise releases it and creates a
        /// CPU-readable staging texture in BGRA format.
        /// </summary>
        private void EnsureStaging(int w, int h)
        {
            if (_staging != IntPtr.Zero && _stagingW == w && _stagingH == h) return;
            Release(ref _staging);
            var desc = new D3D11_TEXTURE2D_DESC
            {
                Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
                Format = 87 /*B8G8R8A8_UNORM*/, SampleCount = 1,
                Usage = 3 /*STAGING*/, BindFlags = 0, CPUAccessFlags = 0x20000 /*READ*/,
            };
            Check(Fn<CreateTexture2DFn>(_device, 5)(_device, ref desc, IntPtr.Zero, out _staging), "CreateTexture2D");
            _stagingW = w;
            _stagingH = h;
        }

        public void Close()
        {
            // Releases objects in the reverse order of creation, ending with the context and
            // device.
            Release(ref _staging);
            Release(ref _dup);
            Release(ref _output);
            Release(ref _context);
            Release(ref _device);
            _last = null;
        }

        public void Dispose() => Close();

        /// <summary>
        /// Reads the object's vtable pointer, then the function pointer at the given slot, and
        /// wraps it in a delegate of type T.
        /// </summary>
        private static T Fn<T>(nint obj, int slot) where T : Delegate
        {
            var vtbl = Marshal.ReadIntPtr(obj);
            return Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(vtbl, slot * IntPtr.Size));
        }

        private static void Release(nint p)
        {
            // Slot 2 is called as Release; zero pointers are skipped.
            if (p != IntPtr.Zero) Fn<ReleaseFn>(p, 2)(p);
        }

        private static void Release(ref nint p)
        {
            Release(p);
            p = IntPtr.Zero;
        }

        private static void Check(int hr, string what)
        {
            // Negative HRESULTs are failures and become a COMException that names the step and
            // carries the code.
            if (hr < 0) throw new COMException($"{what} failed (0x{hr:X8})", hr);
        }

        // --- COM vtable thunks ---

        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int QI(nint self, ref Guid iid, out nint obj);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint ReleaseFn(nint self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetAdapterFn(nint self, out nint adapter);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int EnumOutputsFn(nint self, uint index, out nint output);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetDescFn(nint self, nint desc);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int DuplicateOutputFn(nint self, nint device, out nint dup);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int AcquireNextFrameFn(nint self, uint timeoutMs, nint frameInfo, out nint resource);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int ReleaseFrameFn(nint self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int CreateTexture2DFn(nint self, ref D3D11_TEXTURE2D_DESC desc, nint init, out nint tex);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void CopySubresourceRegionFn(nint ctx, nint dst, uint dstSub, uint x, uint y, uint z, nint src, uint srcSub, ref D3D11_BOX box);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int MapFn(nint ctx, nint res, uint sub, int mapType, uint flags, out D3D11_MAPPED_SUBRESOURCE mapped);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate void UnmapFn(nint ctx, nint res, uint sub);

        /// <summary>
        /// These structs are passed to native code, so their field order and types must match the
        /// native layouts.
        /// </summary>
        private struct D3D11_BOX { public uint left, top, front, right, bottom, back; }
        private struct D3D11_MAPPED_SUBRESOURCE { public nint pData; public uint RowPitch, DepthPitch; }
        private struct D3D11_TEXTURE2D_DESC
        {
            public uint Width, Height, MipLevels, ArraySize;
            public int Format;
            public uint SampleCount, SampleQuality;
            public int Usage;
            public uint BindFlags, CPUAccessFlags, MiscFlags;
        }
    }
}
