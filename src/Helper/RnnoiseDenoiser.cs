using System;
using System.IO;
using System.Runtime.InteropServices;

namespace FendaNo.Helper
{
    // Float inference wrapper over the bundled rnnoise.dll. Operates on 16-bit mono PCM; strictly client-side.
    //
    // RNNoise framing: fixed 480 samples per frame. Samples accumulate across Process() calls in an internal
    // buffer, and only COMPLETE frames are processed and emitted. Dispose() discards any buffered
    // <480-sample tail.
    public sealed class RnnoiseDenoiser : IDisposable
    {
        const int FrameSize = 480; // RNNoise internal fixed frame size
    /// <summary>
    /// The name carries no extension so the platform loader resolves the native rnnoise library.
    /// </summary>
    private const string Lib = "rnnoise";
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern nint rnnoise_create(nint model);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern void rnnoise_destroy(nint st);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        private static extern float rnnoise_process_frame(nint st, float[] outFrame, float[] inFrame);

        public bool Enabled { get; private set; }

        // Checked once per process; without the DLL next to the app the denoiser stays disabled.
        private static readonly bool _libPresent =
            File.Exists(Path.Combine(AppContext.BaseDirectory, "rnnoise.dll"));
        private IntPtr _st;
        private int _accCount;
        private bool _disposed;

        private readonly float[] _in = new float[FrameSize];
        private readonly float[] _out = new float[FrameSize];
        private readonly short[] _acc = new short[FrameSize];

        public RnnoiseDenoiser()
        {
            if (!_libPresent) { Enabled = false; return; }
            try
            {
                // A zero model pointer selects the library's built-in model. A null state leaves
                // the denoiser disabled.
                _st = rnnoise_create(IntPtr.Zero);
                Enabled = _st != IntPtr.Zero;
            }
            catch (DllNotFoundException) { Enabled = false; }
            catch (EntryPointNotFoundException) { Enabled = false; }
            catch (Exception) { Enabled = false; }
        }

        // 16-bit mono little-endian PCM in → denoised complete frames written to `dst`; returns the number of
        // bytes written. Samples of an incomplete frame stay buffered for the next call. When disabled, or if
        // processing fails, the input is copied through unchanged.
        public int Process(byte[] src, int bytes, byte[] dst)
        {
            if (!Enabled || _disposed)
            {
                // dst must hold at least `bytes` bytes. In pass-through the output length always
                // equals the input length.
                Buffer.BlockCopy(src, 0, dst, 0, bytes);
                return bytes;
            }

            int outPos = 0;
            // An odd trailing byte is ignored and not carried over to the next call.
            int n = bytes / 2;
            for (int i = 0; i < n; i++)
            {
                _acc[_accCount++] = (short)(src[i * 2] | (src[i * 2 + 1] << 8));
                if (_accCount == FrameSize)
                {
                    // Samples are passed at 16-bit scale without normalizing to [-1, 1].
                    for (int k = 0; k < FrameSize; k++) _in[k] = _acc[k];
                    try { rnnoise_process_frame(_st, _out, _in); }
                    catch { Enabled = false; Buffer.BlockCopy(src, 0, dst, 0, bytes); return bytes; }
                    for (int k = 0; k < FrameSize; k++)
                    {
                        // Casting truncates toward zero before clamping to the 16-bit range.
                        // Example: 40000.7 becomes 32767.
                        int v = (int)_out[k];
                        if (v > 32767) v = 32767; else if (v < -32768) v = -32768;
                        dst[outPos++] = (byte)(v & 0xFF);
                        dst[outPos++] = (byte)((v >> 8) & 0xFF);
                    }
                    _accCount = 0;
                }
            }
            // Each call returns a whole number of frames (960 bytes each), so it can return 0
            // while samples are still buffered.
            return outPos;
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Dispose is idempotent. Later Process calls copy input through unchanged.
            _disposed = true;
            Enabled = false;
            try { if (_st != IntPtr.Zero) rnnoise_destroy(_st); } catch { /* best-effort release */ }
            _st = IntPtr.Zero;
        }
    }
}
