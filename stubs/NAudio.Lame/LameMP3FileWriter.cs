// Stand-in for the NAudio.Lame package (not served by any registry here): only the members FendaNo
// calls. It encodes for real by handing the PCM to the LAME library (libmp3lame: Debian's
// libmp3lame0 on Linux, libmp3lame.dll beside the program on Windows).
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    /// <summary>Encoder settings by preset; the value is LAME's own preset number.</summary>
    public enum LAMEPreset
    {
        ABR_160 = 160,
    }

    /// <summary>A write-only stream: 16-bit PCM or 32-bit float samples in, an MP3 file out.</summary>
    public class LameMP3FileWriter : Stream
    {
        private readonly Stream _output;
        private readonly WaveFormat _format;
        private IntPtr _lame;
        private byte[] _mp3Buffer = new byte[8192];

        public LameMP3FileWriter(string outFileName, WaveFormat format, LAMEPreset preset, object id3Tag = null)
            : this(outFileName, format, settings => Native.lame_set_preset(settings, (int)preset)) { }

        public LameMP3FileWriter(string outFileName, WaveFormat format, int bitRate, object id3Tag = null)
            : this(outFileName, format, settings => Native.lame_set_brate(settings, bitRate)) { }

        private LameMP3FileWriter(string outFileName, WaveFormat format, Func<IntPtr, int> applyQuality)
        {
            bool pcm16 = format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16;
            bool float32 = format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32;
            if (!(pcm16 || float32) || format.Channels < 1 || format.Channels > 2)
                throw new ArgumentException("Only mono or stereo 16-bit PCM or 32-bit float input can be encoded.", nameof(format));

            _format = format;
            _lame = Native.lame_init();
            if (_lame == IntPtr.Zero) throw new InvalidOperationException("LAME could not be initialised.");
            Native.lame_set_in_samplerate(_lame, format.SampleRate);
            Native.lame_set_num_channels(_lame, format.Channels);
            if (applyQuality(_lame) < 0 || Native.lame_init_params(_lame) < 0)
            {
                Native.lame_close(_lame);
                _lame = IntPtr.Zero;
                throw new InvalidOperationException("LAME refused the encoder settings.");
            }
            _output = File.Create(outFileName);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            int frames = count / _format.BlockAlign;
            if (frames == 0) return;
            int needed = frames * 5 / 4 + 7200;
            if (_mp3Buffer.Length < needed) _mp3Buffer = new byte[needed];

            int written;
            unsafe
            {
                fixed (byte* input = &buffer[offset])
                fixed (byte* mp3 = _mp3Buffer)
                {
                    if (_format.Encoding == WaveFormatEncoding.IeeeFloat)
                        written = _format.Channels == 2
                            ? Native.lame_encode_buffer_interleaved_ieee_float(_lame, (float*)input, frames, mp3, _mp3Buffer.Length)
                            : Native.lame_encode_buffer_ieee_float(_lame, (float*)input, (float*)input, frames, mp3, _mp3Buffer.Length);
                    else
                        written = _format.Channels == 2
                            ? Native.lame_encode_buffer_interleaved(_lame, (short*)input, frames, mp3, _mp3Buffer.Length)
                            : Native.lame_encode_buffer(_lame, (short*)input, (short*)input, frames, mp3, _mp3Buffer.Length);
                }
            }
            if (written < 0) throw new IOException($"LAME encoding failed ({written}).");
            _output.Write(_mp3Buffer, 0, written);
        }

        protected override void Dispose(bool disposing)
        {
            if (_lame != IntPtr.Zero)
            {
                try
                {
                    int written = Native.lame_encode_flush(_lame, _mp3Buffer, _mp3Buffer.Length);
                    if (written > 0) _output.Write(_mp3Buffer, 0, written);
                }
                finally
                {
                    Native.lame_close(_lame);
                    _lame = IntPtr.Zero;
                    _output.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _output.Length;
        public override long Position { get => _output.Position; set => throw new NotSupportedException(); }
        public override void Flush() => _output.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        private static unsafe class Native
        {
            private const string Lib = "mp3lame";

            static Native()
            {
                NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, (name, assembly, path) =>
                {
                    if (name != Lib) return IntPtr.Zero;
                    foreach (var candidate in new[] { "libmp3lame.so.0", "libmp3lame", "mp3lame", "libmp3lame.dll" })
                        if (NativeLibrary.TryLoad(candidate, assembly, path, out var handle)) return handle;
                    return IntPtr.Zero;
                });
            }

            [DllImport(Lib)] public static extern IntPtr lame_init();
            [DllImport(Lib)] public static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
            [DllImport(Lib)] public static extern int lame_set_num_channels(IntPtr gfp, int channels);
            [DllImport(Lib)] public static extern int lame_set_preset(IntPtr gfp, int preset);
            [DllImport(Lib)] public static extern int lame_set_brate(IntPtr gfp, int kbps);
            [DllImport(Lib)] public static extern int lame_init_params(IntPtr gfp);
            [DllImport(Lib)] public static extern int lame_encode_buffer(IntPtr gfp, short* left, short* right, int samples, byte* mp3, int size);
            [DllImport(Lib)] public static extern int lame_encode_buffer_interleaved(IntPtr gfp, short* pcm, int samples, byte* mp3, int size);
            [DllImport(Lib)] public static extern int lame_encode_buffer_ieee_float(IntPtr gfp, float* left, float* right, int samples, byte* mp3, int size);
            [DllImport(Lib)] public static extern int lame_encode_buffer_interleaved_ieee_float(IntPtr gfp, float* pcm, int samples, byte* mp3, int size);
            [DllImport(Lib)] public static extern int lame_encode_flush(IntPtr gfp, byte[] mp3, int size);
            [DllImport(Lib)] public static extern int lame_close(IntPtr gfp);
        }
    }
}
