using System;
using NAudio.Wave;

namespace FendaNo.Helper
{
    /// <summary>
    /// NAudio 3 reads into spans only; these keep the array form (buffer, offset, count) that the
    /// audio code calls.
    /// </summary>
    public static class NAudioReadExtensions
    {
        public static int Read(this ISampleProvider provider, float[] buffer, int offset, int count)
            => provider.Read(buffer.AsSpan(offset, count));

        public static int Read(this IWaveProvider provider, byte[] buffer, int offset, int count)
            => provider.Read(buffer.AsSpan(offset, count));
    }
}
