using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using NAudio.Wave;

namespace FendaNo.Helper
{
    /// <summary>
    /// Detects whether what Windows' default playback device is rendering is present
    /// in the microphone signal.
    ///
    /// Only computes a verdict and logs it. It builds two 20ms RMS-energy envelopes and
    /// cross-correlates them with lags 0..15 (0..300ms):
    ///
    ///   reference = what the default RENDER device is playing, captured via WASAPI loopback
    ///   observed  = the microphone capture envelope, fed in via PushMicRms()
    ///
    /// Verdicts (logged as `[BLEED]`):
    ///   - loopback-device: very strong r at (near) zero lag with mirrored levels — the mic is
    ///                      recording system audio
    ///   - speaker-bleed  : peak r >= 0.5
    ///   - clean          : nothing playing, or peaks below the bleed and loopback gates
    ///   - inconclusive   : too little overlap to judge
    /// </summary>
    public sealed class SpeakerBleedDetector : IDisposable
    {
        private const int FrameMs = 20;          // RMS envelope window
        private const int MaxLagFrames = 15;     // 0..300ms
        private const float PlaybackFloor = 0.003f; // frame RMS below this = render is silent (float 0..1)
        private const float MicFloor = 0.002f;      // mic RMS below this is noise floor
        private const int MinOverlapFrames = 25;    // >= 0.5s of overlap required to judge
        private const float LoopbackMinR = 0.75f;   // loopback device: near-perfect mirror
        private const int LoopbackMaxLagFrames = 1; // loopback device: lag <= 20ms
        private const float LoopbackMinRatio = 0.55f; // loopback device: mic totals ≈ render totals over playback
        private const float BleedMinR = 0.5f;       // speaker-bleed threshold

        private readonly List<float> _micEnv = new();    // per-20ms-frame mic RMS (float 0..1), in time order
        private readonly List<float> _renderEnv = new(); // per-20ms-frame render RMS (float 0..1), in time order

        private readonly object _lock = new();
        private readonly Stopwatch _clock = new();
        private WasapiLoopbackCapture? _loopback;
        private volatile bool _running;
        private bool _disposed;
        private int _generation;

        /// <summary>
        /// Begin observing. Each bleed test is a Start → mic pushes → StopAndReport cycle.
        /// </summary>
        public void Start()
        {
            try
            {
                int gen;
                WasapiLoopbackCapture? old;
                lock (_lock)
                {
                    _micEnv.Clear();
                    _renderEnv.Clear();
                    gen = ++_generation;
                    old = _loopback;
                    _loopback = null;
                }
                if (old != null) ReleaseCapture(old);
                // The clock restarts after the lists are cleared, so frame 0 of the new cycle
                // begins here.
                _clock.Restart();
                _running = true;

                // Open the loopback capture off-thread.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        var loopback = new WasapiLoopbackCapture(); // default render device, its default mix format
                        loopback.DataAvailable += Loopback_DataAvailable;
                        loopback.StartRecording();
                        bool keep;
                        lock (_lock)
                        {
                            // Start or StopAndReport may have run while the device was opening.
                            // The generation check then releases this capture instead of storing
                            // it, so only the current cycle keeps one.
                            keep = _running && gen == _generation;
                            if (keep) _loopback = loopback;
                        }
                        if (!keep) { ReleaseCapture(loopback); return; }
                        ExceptionLogger.Log(
                            $"[BLEED] Reference capture started on '{loopback.WaveFormat}'",
                            null, clsHelper.MessageDisplayLevel.Debug);
                    }
                    catch (Exception lbEx)
                    {
                        // Without a reference capture only the mic is observed, so the report
                        // will be inconclusive.
                        ExceptionLogger.Log(
                            "[BLEED] Reference capture unavailable — detection skipped",
                            lbEx, clsHelper.MessageDisplayLevel.Debug);
                    }
                });
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[BLEED] Start failed", ex, clsHelper.MessageDisplayLevel.Debug);
            }
        }

        /// <summary>
        /// Feed one mic RMS reading (0..1 float scale) into the mic envelope while the
        /// detector is running.
        /// </summary>
        public void PushMicRms(float rms)
        {
            if (!_running) return;
            try { Accumulate(_micEnv, rms); } catch { }
        }

        private void ReleaseCapture(WasapiLoopbackCapture lb)
        {
            try { lb.DataAvailable -= Loopback_DataAvailable; } catch { }
            try { lb.StopRecording(); } catch { }
            try { lb.Dispose(); } catch { }
        }

        private void Loopback_DataAvailable(object? sender, WaveInEventArgs e)
        {
            if (!_running) return;
            try
            {
                var wf = (sender as WasapiLoopbackCapture)?.WaveFormat;
                if (wf is null) return;
                float rms = ComputeRms(e.Buffer, e.BytesRecorded, wf);
                // -1 marks a format ComputeRms cannot read, and that buffer adds nothing.
                if (rms >= 0f) Accumulate(_renderEnv, rms);
            }
            catch { }
        }

        /// <summary>
        /// Fold a level reading into its 20ms envelope slot (max within the window).
        /// Frame index comes from the shared monotonic clock, so loopback buffer cadence
        /// never has to match the mic's.
        /// </summary>
        private void Accumulate(List<float> env, float rms)
        {
            // Both envelopes index frames from the same clock, so mic frame i and render frame i
            // cover the same 20ms; 45ms elapsed falls in frame 2. Frames with no reading stay 0.
            int frame = (int)(_clock.ElapsedMilliseconds / FrameMs);
            if (frame < 0) return;
            lock (_lock)
            {
                while (env.Count <= frame) env.Add(0f);
                // Several readings in one frame keep the loudest, so a quiet buffer after a loud
                // one does not lower the frame.
                if (rms > env[frame]) env[frame] = rms;
            }
        }

        /// <summary>
        /// Mix-format PCM buffer → RMS on the float scale (0..1).
        /// Understands float32 and int16 buffers. Unknown formats yield -1 and are skipped.
        /// </summary>
        private static float ComputeRms(byte[] buffer, int bytes, WaveFormat wf)
        {
            int channels = Math.Max(1, wf.Channels);
            double sumSq = 0;
            int frames = 0;

            if (wf.Encoding == WaveFormatEncoding.IeeeFloat && wf.BitsPerSample == 32)
            {
                int step = channels * 4;
                // A trailing partial frame at the end of the buffer is ignored.
                for (int i = 0; i + step <= bytes; i += step)
                {
                    double mono = 0;
                    for (int ch = 0; ch < channels; ch++)
                        mono += BitConverter.ToSingle(buffer, i + ch * 4);
                    // Channels are averaged before squaring, so a stereo int16 pair of 16384 and
                    // -16384 contributes 0.
                    mono /= channels; // mono mix
                    sumSq += mono * mono;
                    frames++;
                }
            }
            else if (wf.BitsPerSample == 16)
            {
                int step = channels * 2;
                for (int i = 0; i + step <= bytes; i += step)
                {
                    double mono = 0;
                    for (int ch = 0; ch < channels; ch++)
                        mono += BitConverter.ToInt16(buffer, i + ch * 2) / 32768.0;
                    mono /= channels;
                    sumSq += mono * mono;
                    frames++;
                }
            }
            else return -1;

            return frames == 0 ? 0f : (float)Math.Sqrt(sumSq / frames);
        }

        /// <summary>
        /// Stop observing, then cross-correlate and log the verdict. Never throws.
        /// </summary>
        public void StopAndReport(string context = "")
        {
            if (!_running) return;
            // Cleared before the capture is released so late callbacks stop adding frames. A
            // second call returns early, so the report runs once per Start.
            _running = false;

            try
            {
                WasapiLoopbackCapture? lb;
                lock (_lock)
                {
                    lb = _loopback;
                    _loopback = null;
                }
                if (lb != null) ReleaseCapture(lb);
            }
            catch { }

            try { Report(context); }
            catch (Exception ex) { ExceptionLogger.Log("[BLEED] Report failed", ex, clsHelper.MessageDisplayLevel.Debug); }
        }

        private void Report(string context)
        {
            float[] mic, render;
            lock (_lock)
            {
                mic = _micEnv.ToArray();
                render = _renderEnv.ToArray();
            }

            // The envelopes grow independently and can differ in length, so only frames both cover
            // are compared.
            int len = Math.Min(mic.Length, render.Length);
            if (len < MinOverlapFrames)
            {
                ExceptionLogger.Log(
                    $"[BLEED] {context} verdict=inconclusive (only {len} frames)",
                    null, clsHelper.MessageDisplayLevel.Info);
                return;
            }

            // Did anything play at all? Without playback there is nothing to bleed.
            float renderPeak = 0;
            for (int i = 0; i < len; i++)
                if (render[i] > renderPeak) renderPeak = render[i];
            if (renderPeak < PlaybackFloor)
            {
                ExceptionLogger.Log(
                    $"[BLEED] {context} verdict=clean (nothing playing, renderPeak={renderPeak:F4})",
                    null, clsHelper.MessageDisplayLevel.Info);
                return;
            }

            // Each lag scores the same window (reference = render[i-lag], observed = mic[i],
            // i in [lag, len)).
            float r = 0;
            int bestLag = 0;
            for (int lag = 0; lag <= MaxLagFrames; lag++)
            {
                float pearson = Pearson(mic, render, lag, len);
                // r starts at 0, so negative correlations never win and bestLag stays 0 when every
                // lag scores 0 or less.
                if (pearson > r) { r = pearson; bestLag = lag; }
            }

            // Loopback-device check: near-zero-lag correlation plus mirrored envelope totals
            // over the playback frames.
            double micUnder = 0, renUnder = 0;
            int playFrames = 0;
            // Uses the best lag's alignment and only frames where render is audible. Mic 6.0
            // against render 10.0 gives ratio 0.6, just over the 0.55 gate.
            for (int i = bestLag; i < len; i++)
            {
                if (render[i - bestLag] < PlaybackFloor) continue;
                micUnder += mic[i];
                renUnder += render[i - bestLag];
                playFrames++;
            }
            double mirrorRatio = playFrames == 0 || renUnder <= 0 ? 0 : micUnder / renUnder;

            string verdict;
            // The loopback test comes first because a loopback device also clears the bleed
            // threshold.
            if (r >= LoopbackMinR && bestLag <= LoopbackMaxLagFrames && mirrorRatio >= LoopbackMinRatio)
            {
                verdict = "LOOPBACK-DEVICE (selected mic is recording system audio)";
            }
            else if (r >= BleedMinR)
            {
                verdict = "SPEAKER-BLEED (playback audible to the mic)";
            }
            else verdict = "clean";

            ExceptionLogger.Log(
                $"[BLEED] {context} verdict={verdict} | r={r:F2} lag={bestLag * FrameMs}ms " +
                $"ratio={mirrorRatio:F2} | frames={len} renderPeak={renderPeak:F4}",
                null, clsHelper.MessageDisplayLevel.Info);
        }

        /// <summary>
        /// Pearson correlation of the pairs (mic[i], render[i-lag]) for i in [lag, fixedTo).
        /// </summary>
        private static float Pearson(float[] mic, float[] render, int lag, int fixedTo)
        {
            int n = 0;
            double sumM = 0, sumR = 0;
            for (int i = lag; i < fixedTo; i++) { sumM += mic[i]; sumR += render[i - lag]; n++; }
            // Larger lags have fewer pairs. With len 30 only lags 0..5 reach 25 pairs, and the
            // others score 0.
            if (n < MinOverlapFrames) return 0;
            double meanM = sumM / n, meanR = sumR / n;

            double cvMR = 0, cvMM = 0, cvRR = 0;
            for (int i = lag; i < fixedTo; i++)
            {
                double dM = mic[i] - meanM, dR = render[i - lag] - meanR;
                cvMR += dM * dR;
                cvMM += dM * dM;
                cvRR += dR * dR;
            }
            // A flat envelope has no variance and scores 0 instead of dividing by zero.
            if (cvMM <= 0 || cvRR <= 0) return 0;
            return (float)(cvMR / Math.Sqrt(cvMM * cvRR));
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // StopAndReport returns at once when not running, so disposing an idle detector logs
            // nothing.
            try { StopAndReport("(dispose)"); } catch { }
        }
    }
}
