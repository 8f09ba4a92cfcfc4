using System;
using NAudio;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using System.Linq;

namespace FendaNo.Helper
{
    /// <summary>
    /// Push-to-talk voice capture in the app's working format: 16-bit mono PCM at
    /// the target rate (24 kHz by default).
    ///
    /// Uses WASAPI shared-mode, event-driven capture with a 20ms buffer so packets
    /// arrive short and frequent. The native device format is buffered, mixed down
    /// to mono, resampled to the target rate and converted to PCM16, then passed
    /// through an 80 Hz high-pass and a level normalization before delivery.
    ///
    /// Public contract mirrors WaveInVoiceCapture:
    ///   DataAvailable(byte[], int) PCM16 mono at targetRate,
    ///   RecordingStopped(Exception) fires when capture stops (device fault, or the
    ///   normal stop - exception is null then).
    /// </summary>
    public sealed class WasapiVoiceCapture : IDisposable
    {
        private readonly int TargetRate;
        private readonly MMDevice _device;        // capture endpoint in use
        private readonly WasapiCapture _capture;  // shared-mode capture session
        private readonly BufferedWaveProvider _inputBuffer;
        private readonly IWaveProvider _to16;     // native fmt -> mono -> resample -> PCM16
        private bool _disposed;
        private bool _isRecording;

        // ======================================================================
        // AGC parameters (not used by the current processing chain)
        // ======================================================================
        private const float AgcTargetRms = 0.08f;

        private const float AgcNoiseFloorRms = 0.004f;

        private const float AgcMaxGain = 16f;

        private const float AgcMinGain = 0.15f;

        private const float AgcSmoothing = 0.15f;

        private bool _agcLocked = false;

        // ~80 Hz high-pass biquad (Q 0.707, direct form I) at TargetRate, applied
        // to the PCM16 stream before normalization.
        private readonly float _hb0, _hb1, _hb2, _ha1, _ha2;
        private float _hpX1, _hpX2, _hpY1, _hpY2;

        private const float SnrSpeechRatio = 2.0f;

        private float _speechPresence = 0f;

        // When true, DataAvailable carries the resampled PCM16 stream with no
        // high-pass or normalization applied. Default false.
        public volatile bool RawMode = false;

        // Normalization: a linear gain toward a fixed peak target. The reference
        // peak rises instantly with the signal and decays slowly; the gain drops
        // at once when it must and recovers gradually.
        private const float NormTargetPeak = 0.5f;  // normalize to this peak (~ -6 dBFS)
        private const float NormMinLevel = 0.02f;   // floor for the reference peak
        private const float NormMaxGain = 12.0f;    // upper gain bound
        private const float NormMinGain = 0.3f;     // lower gain bound
        private bool _normPrimed = false;
        private readonly float[] _dsp = new float[4096];   // filtered mono samples

        private float _noiseFloorEst = 0.004f;

        // Alternate block: in normal mode a copy of the unprocessed samples, in
        // RawMode the processed samples (the caller's buffer stays unprocessed).
        private readonly byte[] _altBuf = new byte[8192];

        /// <summary>PCM16 mono delivered at targetRate, same as WaveIn (safe to overwrite).</summary>
        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        /// <summary>
        /// Fires only while CaptureAlternate is set, once per delivered block and with the
        /// same length as DataAvailable. It carries the counterpart of the DataAvailable
        /// block: the unprocessed samples in normal mode, the processed ones in RawMode.
        /// The buffer is reused: consume it synchronously.
        /// </summary>
        public event Action<byte[], int> AlternateDataAvailable;

        public bool IsRecording => _isRecording;

        public float LastRawRms { get; private set; }
        public float LastRawPeak { get; private set; }
        public float LastDisplayRms => Math.Min(1f, LastRawRms * _normGain);

        public WaveFormat WaveFormat { get; }

        public WasapiVoiceCapture(int waveInDeviceNumber, int targetRate = 24000)
        {
            TargetRate = targetRate > 0 ? targetRate : 24000;

            // High-pass biquad coefficients for fc = 80 Hz, Q = 0.707 at TargetRate
            // (the rate of the PCM16 stream the filter runs on).
            double w0 = 80.0 * 2.0 * System.Math.PI / (double)TargetRate;
            double cosw = System.Math.Cos(w0);
            double alpha = System.Math.Sin(w0) / (2.0 * 0.707);
            double b0 = (1.0 + cosw) / 2.0;
            double b1 = -(1.0 + cosw);
            double b2 = (1.0 + cosw) / 2.0;
            double a0 = 1.0 + alpha;
            double a1 = -2.0 * cosw;
            double a2 = 1.0 - alpha;
            _hb0 = (float)(b0 / a0);
            _hb1 = (float)(b1 / a0);
            _hb2 = (float)(b2 / a0);
            _ha1 = (float)(a1 / a0);
            _ha2 = (float)(a2 / a0);

            WaveFormat = new WaveFormat(TargetRate, 16, 1);
            _device = ResolveDevice(waveInDeviceNumber);
            // Shared, event-driven, 20ms buffer. OnCaptureData runs on the capture thread.
            _capture = new WasapiCapture(_device, useEventSync: true, audioBufferMillisecondsLength: 20)
            {
                ShareMode = AudioClientShareMode.Shared
            };

            WaveFormat fmt = _capture.WaveFormat;
            // Holds up to 2 s of native-format audio; on overflow new data is dropped rather than
            // throwing, so a stalled consumer loses audio instead of faulting the capture thread.
            _inputBuffer = new BufferedWaveProvider(fmt, TimeSpan.FromSeconds(2))
            {
                ReadFully = false, DiscardOnBufferOverflow = true
            };
            ISampleProvider chain = _inputBuffer.ToSampleProvider();
            // Only input channel 0 is routed to the single output, so on stereo devices the other
            // channels are ignored rather than averaged.
            if (fmt.Channels != 1)
            {
                var mux = new NAudio.Wave.SampleProviders.MultiplexingSampleProvider(
                    new[] { chain }, 1);
                mux.ConnectInputToOutput(0, 0);
                chain = mux;
            }
            if (fmt.SampleRate != TargetRate)
            {
                chain = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(chain, TargetRate);
            }
            _to16 = new NAudio.Wave.SampleProviders.SampleToWaveProvider16(chain);

            _capture.DataAvailable += OnCaptureData;
            // _isRecording is cleared before the event is forwarded, so handlers already see
            // IsRecording as false.
            _capture.RecordingStopped += (s, e) =>
            {
                _isRecording = false;
                RecordingStopped?.Invoke(this, e);
            };
        }

        /// <summary>
        /// Runs on the WASAPI capture thread; everything delivered to DataAvailable and
        /// AlternateDataAvailable is raised from here, once per block pulled from the chain.
        /// </summary>
        private void OnCaptureData(object sender, WaveInEventArgs e)
        {
            if (_disposed || e.BytesRecorded <= 0) return;
            _inputBuffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            int n;
            // Drains every whole block the chain can produce now, so a 20ms packet may yield zero,
            // one or more deliveries; ReadFully is false, so the loop ends when the buffer runs
            // dry instead of padding with silence.
            while ((n = _to16.Read(_readBuf, 0, _readBuf.Length)) > 0)
            {
                // ProcessVoice rewrites _readBuf in place (unless RawMode is set), so
                // DataAvailable sees the filtered, normalized samples, and _altBuf must be filled
                // before the alternate event fires.
                ProcessVoice(_readBuf, n);
                DataAvailable?.Invoke(this,
                    new WaveInEventArgs(_readBuf, n));
                if (CaptureAlternate)
                    AlternateDataAvailable?.Invoke(_altBuf, n);
            }
        }

        // Scratch for the resampled->PCM16 pull.
        private readonly byte[] _readBuf = new byte[8192];

        private float _agcGain = 1.0f;

        private float _normEnv = NormMinLevel;
        private float _normGain = 1f;
        public volatile bool CaptureAlternate = false;

        // Capture endpoint. "System Default" follows the default communications mic;
        // otherwise the saved device name is matched exactly, then loosely, then the
        // winmm device number is mapped by product name or index.
        internal static MMDevice ResolveDevice(int waveInDeviceNumber)
        {
            var enumr = new MMDeviceEnumerator();
            try
            {
                var caps = enumr.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToList();

                string saved = clsHelper.defaulAudioDeviceName; // what the user selected in setup
                // The "System Default" choice skips name matching; if no default endpoint comes
                // back, it falls through to the name and index rules below.
                if (saved == "System Default")
                {
                    var dflt = enumr.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
                    if (dflt != null)
                    {
                        ExceptionLogger.Log($"[MIC] WASAPI device resolved by saved name (System Default): '{dflt.FriendlyName}'", null, clsHelper.MessageDisplayLevel.Info);
                        return dflt;
                    }
                }

                if (!string.IsNullOrWhiteSpace(saved))
                {
                    var exact = caps.FirstOrDefault(d =>
                        string.Equals(d.FriendlyName, saved, StringComparison.OrdinalIgnoreCase));
                    if (exact != null)
                    {
                        ExceptionLogger.Log($"[MIC] WASAPI device resolved by saved name (exact): '{exact.FriendlyName}'", null, clsHelper.MessageDisplayLevel.Info);
                        return exact;
                    }
                    string sk = NormalizeDeviceName(saved);
                    if (sk.Length > 0)
                    {
                        var fuzzy = caps.FirstOrDefault(d =>
                        {
                            string k = NormalizeDeviceName(d.FriendlyName);
                            // Matching runs both ways on the normalized key, so "USB Mic" matches
                            // "Microphone (USB Mic)"; the first endpoint in enumeration order
                            // wins, and an empty key never matches.
                            return k.Length > 0 && (k.StartsWith(sk) || sk.StartsWith(k) ||
                                                    k.Contains(sk) || sk.Contains(k));
                        });
                        if (fuzzy != null)
                        {
                            ExceptionLogger.Log($"[MIC] WASAPI device resolved by saved name (fuzzy): '{saved}' -> '{fuzzy.FriendlyName}'", null, clsHelper.MessageDisplayLevel.Info);
                            return fuzzy;
                        }
                    }
                }
                if (waveInDeviceNumber >= 0 && waveInDeviceNumber < WaveInEvent.DeviceCount)
                {
                    string want = WaveInEvent.GetCapabilities(waveInDeviceNumber).ProductName;
                    string key = NormalizeDeviceName(want);
                    if (key.Length > 0)
                    {
                        var match = caps.FirstOrDefault(d =>
                        {
                            string k = NormalizeDeviceName(d.FriendlyName);
                            return k.Length > 0 && (k.StartsWith(key) || key.StartsWith(k) ||
                                                    k.Contains(key) || key.Contains(k));
                        });
                        if (match != null)
                        {
                            ExceptionLogger.Log($"[MIC] WASAPI device resolved by name: winmm[{waveInDeviceNumber}]='{want}' -> '{match.FriendlyName}'", null, clsHelper.MessageDisplayLevel.Info);
                            return match;
                        }
                    }
                    // Last resort within this branch: winmm and WASAPI numbering are assumed to
                    // line up, so this can pick a different device than the user chose.
                    if (waveInDeviceNumber < caps.Count)
                    {
                        ExceptionLogger.Log($"[MIC] WASAPI name match failed for winmm[{waveInDeviceNumber}]='{want}'; using enumeration index -> '{caps[waveInDeviceNumber].FriendlyName}'", null, clsHelper.MessageDisplayLevel.Warning);
                        return caps[waveInDeviceNumber];
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[MIC] WASAPI ResolveDevice failed; using default communications mic", ex, clsHelper.MessageDisplayLevel.Warning);
            }

            // May return null when there is no capture endpoint at all; the constructor then hands
            // null to WasapiCapture.
            var fallback = enumr.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            ExceptionLogger.Log($"[MIC] WASAPI device fell back to default communications endpoint -> '{fallback?.FriendlyName}' (winmm index {waveInDeviceNumber} did not resolve)", null, clsHelper.MessageDisplayLevel.Warning);
            return fallback;
        }

        /// <summary>Normalized key: lowercase, letters and digits only.</summary>
        private static string NormalizeDeviceName(string s)
            => new string((s ?? string.Empty).ToLowerInvariant()
                          .Where(char.IsLetterOrDigit).ToArray());

        // Pre-warms the capture device by invoking WasapiCapture's non-public
        // InitializeCaptureDevice through reflection; failures are logged only.
        public void InitializeDevice()
        {
            if (_disposed) return;
            try
            {
                var m = typeof(WasapiCapture).GetMethod("InitializeCaptureDevice",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                m?.Invoke(_capture, null);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[MIC] Pre-warm InitializeDevice failed", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        public void StartRecording()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(WasapiVoiceCapture));
            // Start every session from the noise floor so a turn is independent of the last one
            _normEnv = NormMinLevel;
            _normGain = 1.0f;
            _normPrimed = false;
            _hpX1 = _hpX2 = _hpY1 = _hpY2 = 0f;   // Biquad: clean cold-start
            bool wasRecording = _isRecording;
            _isRecording = true;
            try { _capture.StartRecording(); }
            catch { _isRecording = wasRecording; throw; }
        }

        public void StopRecording()
        {
            if (_disposed) return;
            // Callers that wait for RecordingStopped get it even when nothing was started, so a
            // stop can always be completed.
            if (!_isRecording)
            {
                // Nothing is running: still report the stop so the caller can finish.
                RecordingStopped?.Invoke(this, new StoppedEventArgs(null));
                return;
            }
            _capture.StopRecording();   // RecordingStopped fires once when flushed
        }


        /// <summary>
        /// Processes PCM16 samples from the capture callback:
        /// 1. Runs the high-pass filter and measures RMS and peak of the filtered signal.
        /// 2. Updates the normalization reference and gain.
        /// 3. Writes the normalized samples to the caller's buffer, or to the alternate
        ///    buffer in RawMode (nothing is written in RawMode without CaptureAlternate).
        /// </summary>
        private void ProcessVoice(byte[] buf, int bytes)
        {
            int n = bytes / 2;
            // Blocks longer than _dsp (4096 samples, 8192 bytes) are passed through untouched;
            // _readBuf is 8192 bytes, so a block from OnCaptureData always fits.
            if (n < 1 || n > _dsp.Length) return;

            // (1) High-pass each sample, keep it in _dsp and measure RMS + PEAK of the
            // filtered signal. Same 32768f normalization used throughout.
            double raw = 0.0;
            float rawPeak = 0f;
            {
                int idx = 0, y = 0;
                while (idx + 1 < bytes)
                {
                    float v = (short)(buf[idx] | (buf[idx + 1] << 8)) / 32768f;
                    // Direct form I: y = b0·x + b1·x[n-1] + b2·x[n-2] − a1·y[n-1] − a2·y[n-2],
                    // with the coefficients already divided by a0.
                    float hp = _hb0 * v + _hb1 * _hpX1 + _hb2 * _hpX2 - _ha1 * _hpY1 - _ha2 * _hpY2;
                    _hpX2 = _hpX1;
                    _hpX1 = v;
                    _hpY2 = _hpY1;
                    _hpY1 = hp;
                    _dsp[y] = hp;
                    raw += (double)hp * hp;
                    float av = hp < 0 ? -hp : hp;
                    if (av > rawPeak) rawPeak = av;
                    idx += 2;
                    y++;
                }
            }
            // Level is measured after the high-pass and before gain, so LastRawRms excludes rumble
            // but also any normalization.
            LastRawRms = (float)Math.Sqrt(raw / n);
            LastRawPeak = rawPeak;

            // Reference peak: rises instantly with the signal, decays slowly toward it.
            if (rawPeak > _normEnv)
                _normEnv = rawPeak;
            else
                _normEnv = rawPeak + (_normEnv - rawPeak) * 0.97f;
            // The floor keeps quiet input from driving the gain up: at 0.02, desired = 0.5/0.02 =
            // 25, which is then clamped to 12.
            if (_normEnv < NormMinLevel) _normEnv = NormMinLevel;

            float desired = NormTargetPeak / _normEnv;
            if (desired > NormMaxGain) desired = NormMaxGain;
            else if (desired < NormMinGain) desired = NormMinGain;

            // The first block above the floor sets the gain directly instead of ramping from 1.0;
            // until then the gain stays at 1.0.
            if (!_normPrimed && rawPeak > NormMinLevel)
            {
                _normGain = desired;
                _normPrimed = true;
            }
            else if (desired < _normGain)
            {
                // Attack: drop the gain at once.
                _normGain = desired;
            }
            else if (rawPeak > NormMinLevel)
            {
                // Release: recover gradually.
                _normGain += (desired - _normGain) * 0.1f;
            }

            // RawMode is read once so that one block never mixes both modes if another thread
            // changes the flag.
            bool raw_ = RawMode;
            // In RawMode without the alternate copy, buf is left as resampled PCM16 and only the
            // meters were updated.
            if (raw_ && !CaptureAlternate)
                return;

            // In normal mode with the alternate copy armed, keep the unprocessed block
            // in _altBuf; in RawMode the processed samples go to _altBuf instead.
            if (!raw_ && CaptureAlternate)
                Buffer.BlockCopy(buf, 0, _altBuf, 0, bytes);
            byte[] dst = raw_ ? _altBuf : buf;

            // Apply the gain to the filtered samples; loud samples clamp to the int16 edges.
            {
                int i = 0, y = 0;
                while (i + 1 < bytes)
                {
                    // Truncates toward zero; with gain up to 12, peaks above 1/12 of full scale
                    // clip at the int16 limits.
                    int v = (int)(_dsp[y] * _normGain * 32768f);
                    if (v > 32767) v = 32767;
                    else if (v < -32768) v = -32768;
                    dst[i] = (byte)(v & 0xFF);
                    dst[i + 1] = (byte)((v >> 8) & 0xFF);
                    i += 2;
                    y++;
                }
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // The handler is detached first so a late callback can't run into a disposed capture;
            // _device is released last because _capture uses it.
            try { _capture.DataAvailable -= OnCaptureData; } catch { }
            try { _capture.Dispose(); } catch { }
            try { _device.Dispose(); } catch { }
        }
    }
}
