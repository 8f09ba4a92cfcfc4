/*
 * Records from one winmm input device and delivers 16-bit mono PCM at 24 kHz through
 * DataAvailable, updating LastRawRms and LastRawPeak for each delivered block. When the device
 * rate already matches, native buffers pass straight through; otherwise they are queued and pulled
 * through a resampler. Each recording opens its own WaveInEvent, and only one path takes ownership
 * of it and releases it: the stopped callback, a failed stop, or a failed start. Two locks are
 * used: _gate guards the session fields, and _nativeGate keeps StopRecording and Dispose from
 * running at the same time on the same device.
 */
using System;
using NAudio;
using NAudio.Wave;

namespace FendaNo.Helper
{
    /// <summary>
    /// Push-to-talk voice capture in the app's working format: 16-bit mono PCM at
    /// 24 kHz, using winmm (WaveInEvent) with a 20ms buffer. A new WaveInEvent is
    /// opened per recording; when the device can't capture at 24 kHz directly the
    /// data is resampled before delivery.
    /// </summary>
    public sealed class WaveInVoiceCapture : IDisposable
    {
        private const int TargetRate = 24000;
        /// <summary>
        /// Guards _capture, _stopRequested and _disposed so start, stop, dispose and ownership
        /// changes see a consistent session.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Held around every native StopRecording and Dispose call so the two never overlap on one
        /// WaveInEvent.
        /// </summary>
        private readonly object _nativeGate = new object();
        private readonly int _deviceNumber;
        private readonly WaveFormat _captureFormat;
        private readonly BufferedWaveProvider _inputBuffer;
        private readonly IWaveProvider _to16;
        private readonly byte[] _readBuf = new byte[8192];
        private WaveInEvent _capture;
        /// <summary>
        /// Set by the first StopRecording or Dispose on a live session, so later calls do not send
        /// a second native stop.
        /// </summary>
        private bool _stopRequested;
        private volatile bool _isRecording;
        private volatile bool _disposed;

        public WaveFormat WaveFormat { get; } = new WaveFormat(TargetRate, 16, 1);
        public bool IsRecording => _isRecording;
        public float LastRawRms { get; private set; }
        public float LastRawPeak { get; private set; }

        /// <summary>PCM16 mono delivered at targetRate, same as WaveIn (safe to overwrite).</summary>
        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public WaveInVoiceCapture(int waveInDeviceNumber)
        {
            _deviceNumber = waveInDeviceNumber;
            // The capture rate is fixed once here. The whole chain below, and the pass-through
            // check in OnCaptureData, depend on it.
            _captureFormat = new WaveFormat(
                clsHelper.PickSupportedCaptureRate(waveInDeviceNumber, TargetRate), 16, 1);
            ExceptionLogger.Log(
                $"[MIC] winmm device[{waveInDeviceNumber}] capture rate={_captureFormat.SampleRate}Hz",
                null, clsHelper.MessageDisplayLevel.Info);
            // Holds two seconds of capture-rate audio. If it fills, new data is dropped instead of
            // throwing, and ReadFully = false makes Read return only what is queued.
            _inputBuffer = new BufferedWaveProvider(_captureFormat, TimeSpan.FromSeconds(2))
            {
                ReadFully = false,
                DiscardOnBufferOverflow = true
            };
            ISampleProvider chain = _inputBuffer.ToSampleProvider();
            if (_captureFormat.SampleRate != TargetRate)
            {
                chain = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(
                    chain, TargetRate);
            }
            // Samples flow from the buffer, through the resampler if one was added, and are
            // converted back to PCM16 at TargetRate.
            _to16 = new NAudio.Wave.SampleProviders.SampleToWaveProvider16(chain);
        }

        public void StartRecording()
        {
            lock (_gate)
            {
                if (_disposed) throw new ObjectDisposedException(nameof(WaveInVoiceCapture));
                // Only one session at a time: _capture stays non-null until TakeOwnership clears
                // it after the stop.
                if (_capture != null) throw new InvalidOperationException("Already recording");
                _inputBuffer.ClearBuffer();
                LastRawRms = 0f;
                LastRawPeak = 0f;
                var capture = new WaveInEvent
                {
                    DeviceNumber = _deviceNumber,
                    WaveFormat = _captureFormat,
                    BufferMilliseconds = 20
                };
                capture.DataAvailable += OnCaptureData;
                capture.RecordingStopped += OnCaptureStopped;
                // If start fails, the device is unhooked and disposed, and no field has been
                // changed yet, so the object stays idle.
                try { capture.StartRecording(); }
                catch { Release(capture); throw; }
                // The session is published only after a successful start, so stop and dispose
                // never see a half-started device.
                _capture = capture;
                _stopRequested = false;
                _isRecording = true;
            }
        }

        public void StopRecording()
        {
            WaveInEvent capture;
            lock (_gate)
            {
                if (_disposed) return;
                capture = _capture;
                // A stop is already pending; the RecordingStopped event from that stop will report
                // the end.
                if (capture != null && _stopRequested) return;
                if (capture != null) _stopRequested = true;
            }

            // No session is running, yet RecordingStopped still fires with a null error so the
            // caller can finish its turn.
            if (capture == null)
            {
                RecordingStopped?.Invoke(this, new StoppedEventArgs(null));
                return;
            }

            try
            {
                lock (_nativeGate) { capture.StopRecording(); }
            }
            catch (Exception ex)
            {
                // When the native stop throws, the stopped callback may never come, so the device
                // is released here and the error is reported through RecordingStopped.
                AbandonFailedStop(capture, ex, raiseStopped: true);
            }
        }

        private void OnCaptureData(object sender, WaveInEventArgs e)
        {
            if (_disposed || e.BytesRecorded <= 0) return;
            // At the target rate the native buffer is forwarded as-is, with no copy and no
            // resampler.
            if (_captureFormat.SampleRate == TargetRate)
            {
                MeasureLevel(e.Buffer, e.BytesRecorded);
                DataAvailable?.Invoke(this, e);
            }
            else
            {
                _inputBuffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
                DrainResampler();
            }
        }

        private void OnCaptureStopped(object sender, StoppedEventArgs e)
        {
            if (!_disposed)
            {
                try { DrainResampler(); }
                catch (Exception ex)
                {
                    ExceptionLogger.Log("[MIC] Tail flush failed", ex, clsHelper.MessageDisplayLevel.Warning);
                }
            }

            // A callback from a device that has already been taken over, for example by
            // AbandonFailedStop, is not released a second time.
            if (sender is WaveInEvent capture && TakeOwnership(capture))
                Release(capture);

            // Once disposed, neither the tail flush nor RecordingStopped runs, but the device is
            // still released.
            if (!_disposed)
                RecordingStopped?.Invoke(this, e);
        }

        private void DrainResampler()
        {
            int n;
            // Loops until the chain has nothing left. _readBuf is reused on every pass, so
            // handlers must consume each block before returning.
            while ((n = _to16.Read(_readBuf, 0, _readBuf.Length)) > 0)
            {
                MeasureLevel(_readBuf, n);
                DataAvailable?.Invoke(this, new WaveInEventArgs(_readBuf, n));
            }
        }

        /// <summary>
        /// Reads little-endian int16 samples scaled to -1..1. For example, the samples 16384 and
        /// -16384 give an RMS of 0.5 and a peak of 0.5. A trailing odd byte is ignored.
        /// </summary>
        private void MeasureLevel(byte[] buf, int bytes)
        {
            int n = bytes / 2;
            if (n < 1) return;
            double sum = 0;
            float peak = 0;
            for (int i = 0; i + 1 < bytes; i += 2)
            {
                float v = (short)(buf[i] | (buf[i + 1] << 8)) / 32768f;
                sum += (double)v * v;
                float a = v < 0 ? -v : v;
                if (a > peak) peak = a;
            }
            LastRawRms = (float)Math.Sqrt(sum / n);
            LastRawPeak = peak;
        }

        private void AbandonFailedStop(
            WaveInEvent capture, Exception ex, bool raiseStopped)
        {
            ExceptionLogger.Log(
                "[MIC] waveIn stop failed; releasing the device", ex,
                clsHelper.MessageDisplayLevel.Warning);
            if (!TakeOwnership(capture)) return;
            Release(capture);
            if (raiseStopped)
                RecordingStopped?.Invoke(this, new StoppedEventArgs(ex));
        }

        /// <summary>
        /// Compare-and-clear: only the first caller holding the current device gets true, so the
        /// device is released once and the session ends once.
        /// </summary>
        private bool TakeOwnership(WaveInEvent capture)
        {
            lock (_gate)
            {
                if (capture == null || !ReferenceEquals(_capture, capture)) return false;
                _capture = null;
                _isRecording = false;
                return true;
            }
        }

        private void Release(WaveInEvent capture)
        {
            // The handlers are detached before disposing, so a late callback cannot reach this
            // object.
            try { capture.DataAvailable -= OnCaptureData; } catch { }
            try { capture.RecordingStopped -= OnCaptureStopped; } catch { }
            try { lock (_nativeGate) { capture.Dispose(); } }
            catch (Exception ex)
            {
                ExceptionLogger.Log(
                    "[MIC] waveIn release failed", ex,
                    clsHelper.MessageDisplayLevel.Debug);
            }
        }

        public void Dispose()
        {
            WaveInEvent capture;
            bool alreadyStopping;
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                capture = _capture;
                alreadyStopping = _stopRequested;
            }
            // If nothing is running, or a stop is already pending, the pending stopped callback
            // does the release.
            if (capture == null || alreadyStopping) return;
            try { lock (_nativeGate) { capture.StopRecording(); } }
            catch (Exception ex) { AbandonFailedStop(capture, ex, raiseStopped: false); }
        }
    }
}
