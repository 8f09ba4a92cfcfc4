using System;
using System.Linq;

namespace FendaNo.Helper
{
    /// <summary>
    /// Distribution of frame RMS levels over a session: minimum, maximum and the share of
    /// frames above each of a fixed set of limits.
    /// </summary>
    public sealed class SpeechLevelStats
    {
        // RMS limits; counting frames above each makes the histogram readable in one line.
        private static readonly float[] Limits = { 0.001f, 0.002f, 0.003f, 0.005f, 0.008f, 0.012f, 0.02f, 0.04f };

        /// <summary>
        /// Counts per limit are cumulative: a frame above 0.02 is also counted under every lower
        /// limit.
        /// </summary>
        private readonly int[] _above = new int[Limits.Length];
        private int _frames;
        /// <summary>
        /// MaxValue makes the first frame always set the minimum; ToString reports 0 when no frames
        /// were added.
        /// </summary>
        private float _minRms = float.MaxValue;
        private float _maxRms;

        public void Reset()
        {
            Array.Clear(_above, 0, _above.Length);
            _frames = 0;
            _minRms = float.MaxValue;
            _maxRms = 0f;
        }

        public void Add(float rms)
        {
            _frames++;
            if (rms < _minRms) _minRms = rms;
            if (rms > _maxRms) _maxRms = rms;
            for (int i = 0; i < Limits.Length; i++)
                if (rms > Limits[i]) _above[i]++;
        }

        public override string ToString()
        {
            // The max of 1 avoids division by zero on an empty session. The integer division
            // truncates, so 2 of 3 frames shows 66%.
            int f = Math.Max(1, _frames);
            string pct = string.Join(" ", Limits.Select((lim, i) => $">{lim:0.000}={_above[i] * 100 / f}%"));
            return $"frames={_frames} minRms={(_frames == 0 ? 0f : _minRms):F4} maxRms={_maxRms:F4} {pct}";
        }
    }
}
