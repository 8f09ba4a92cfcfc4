/*
 * Runs the setup wizard's live microphone meter, closes the wizard and hands control back to the
 * recording window, and switches between transcribe and translate with a short try-it recording.
 * On the mic check page, RefreshMicLevelMonitoringForCurrentPage opens a capture device, trying
 * MME WaveIn formats first and WASAPI devices second. Each buffer goes through
 * MicMonitor_DataAvailable, which decodes it into RMS and peak values, turns them into a gated
 * level and smooths that into _micLevelSmoothed. It then posts UpdateMicLevelUi to paint the bars
 * and a Low/Medium/Good label. A two-second DispatcherTimer watches the WaveIn device count and
 * reloads the list and reopens the meter when the count changes. The Transcribe and Translate
 * buttons restyle the cards first and then save the choice through APIHelper.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NAudio.Wave;
using FendaNo.Helper;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace FendaNo
{
    public partial class frmSetupWizard : Window
    {
        // ---------------- microphone level monitor ----------------

        /// <summary>Tries common MME sample rates and channel counts until one opens for the given device.</summary>
        private bool TryStartWaveInLevelMonitor(int micIndex)
        {
            // Eight rates times two channel counts gives up to 16 attempts, in this order; the
            // first pair whose StartRecording does not throw is kept, so 48000 Hz mono is tried
            // first and 11025 Hz stereo last.
            foreach (int sampleRate in new[] { 48000, 44100, 16000, 22050, 32000, 96000, 8000, 11025 })
            {
                foreach (int channels in new[] { 1, 2 })
                {
                    try
                    {
                        // Always 16-bit PCM here, so buffers from this path are decoded by the
                        // 16-bit branches of ComputeRms and ComputePeakSample.
                        var format = new WaveFormat(sampleRate, 16, channels);
                        // A 50 ms buffer sets how often the meter updates, about 20 buffers a
                        // second; at 48000 Hz mono each buffer holds 48000 × 2 bytes × 0.05 = 4800
                        // bytes.
                        _micMonitorWaveIn = new WaveInEvent
                        {
                            DeviceNumber = micIndex,
                            WaveFormat = format,
                            BufferMilliseconds = 50
                        };
                        // Handlers are attached before StartRecording so the first buffer is not
                        // lost; StopMicLevelMonitoring detaches these same two.
                        _micMonitorWaveIn.DataAvailable += MicMonitor_DataAvailable;
                        _micMonitorWaveIn.RecordingStopped += MicMonitor_RecordingStopped;
                        _micMonitorWaveIn.StartRecording();
                        // Reached only after StartRecording returned without throwing, so the
                        // logged rate and channel count are the ones now in use.
                        ExceptionLogger.Log($"Mic level monitor: trying MME WaveIn at {sampleRate} Hz, {channels} ch.", null, clsHelper.MessageDisplayLevel.Debug);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        // A failed attempt disposes the half-built device and nulls the field, so
                        // the next pair starts from null and the null checks in
                        // RefreshMicLevelMonitoringForCurrentPage stay meaningful.
                        _micMonitorWaveIn?.Dispose();
                        _micMonitorWaveIn = null;
                        ExceptionLogger.Log($"Mic monitor MME try {sampleRate} Hz ch={channels} failed.", ex, clsHelper.MessageDisplayLevel.Debug);
                    }
                }
            }
            // False makes the caller go on to TryStartWasapiLevelMonitor.
            return false;
        }

        /// <summary>WASAPI level monitor for the device, tried when no MME format opens.</summary>
        private bool TryStartWasapiLevelMonitor(int micIndex)
        {
            // Candidates are tried in the order BuildWasapiMicCandidates yields them, and the
            // first that starts ends the search.
            foreach (var device in BuildWasapiMicCandidates(micIndex))
            {
                try
                {
                    // No WaveFormat is set here, so buffers arrive in whatever format the capture
                    // reports; this is why the decoders below accept extensible headers, float and
                    // 24- or 32-bit PCM as well as 16-bit.
                    _micMonitorWasapi = new NAudio.CoreAudioApi.WasapiCapture(device);
                    _micMonitorWasapi.DataAvailable += MicMonitor_DataAvailable;
                    _micMonitorWasapi.RecordingStopped += MicMonitor_RecordingStopped;
                    _micMonitorWasapi.StartRecording();
                    return true;
                }
                catch (Exception ex)
                {
                    // The same rollback as the MME path: dispose, clear the field, log at Debug
                    // level and move on to the next device.
                    _micMonitorWasapi?.Dispose();
                    _micMonitorWasapi = null;
                    ExceptionLogger.Log($"Mic monitor WASAPI '{device.FriendlyName}' failed.", ex, clsHelper.MessageDisplayLevel.Debug);
                }
            }
            return false;
        }

        /// <summary>
        /// The meter listens only on the mic check page, and only once Window_Load has built the
        /// pages; every other page releases the microphone for the test recording and the overlay.
        /// </summary>
        private void RefreshMicLevelMonitoringForCurrentPage()
        {
            // Page index 0 is the mic check page. When the window is not loaded, is still
            // initializing or shows any other page, both the capture and the device-watch timer
            // are released.
            if (!IsLoaded || _isInitializing || currentPageIndex != 0)
            {
                StopMicLevelMonitoring();
                StopMicDeviceWatch();
                return;
            }

            // The watch runs even when no monitor can be opened, so a microphone plugged in later
            // is still picked up on this page.
            StartMicDeviceWatch();
            // An open monitor is kept as is; the selection handler and the device watch call
            // StopMicLevelMonitoring first to force a reopen on the new device.
            if (_micMonitorWaveIn != null || _micMonitorWasapi != null)
                return;
            if (WaveInEvent.DeviceCount <= 0)
            {
                txtMicInputStatus.Text = "No microphone";
                return;
            }

            // The same resolved index that recordings use, so the meter listens to the microphone
            // that will be recorded.
            int micIndex = clsHelper.ResolveCaptureDeviceIndex();
            // "Low" is written before opening because UpdateMicLevelUi refuses to paint while the
            // status shows one of its error texts.
            txtMicInputStatus.Text = "Low";
            // Short-circuit evaluation means WASAPI is tried only after all 16 MME combinations
            // have failed; if both fail, the error text stops the meter from updating.
            if (!TryStartWaveInLevelMonitor(micIndex) && !TryStartWasapiLevelMonitor(micIndex))
                txtMicInputStatus.Text = "Unable to open mic";
        }

        /// <summary>
        /// Can be called when nothing is open: null entries are skipped and both fields end up
        /// null.
        /// </summary>
        private void StopMicLevelMonitoring()
        {
            // Handlers come off before Dispose, so no late buffer reaches the meter.
            foreach (IWaveIn monitor in new IWaveIn[] { _micMonitorWaveIn, _micMonitorWasapi })
            {
                if (monitor == null)
                    continue;
                monitor.DataAvailable -= MicMonitor_DataAvailable;
                monitor.RecordingStopped -= MicMonitor_RecordingStopped;
                monitor.Dispose();
            }
            // The fields are cleared after the loop because the array above was built from their
            // values.
            _micMonitorWaveIn = null;
            _micMonitorWasapi = null;
        }

        private void MicMonitor_RecordingStopped(object sender, StoppedEventArgs e)
        {
            // A monitor stops by itself only when its device fails or goes away.
            if (e.Exception == null)
                return;
            // The UI work is posted through the Dispatcher because this event may be raised off
            // the UI thread.
            ExceptionLogger.Log("Mic level monitor stopped.", e.Exception, clsHelper.MessageDisplayLevel.Warning);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Clears both fields, so a later refresh (a new selection or a device-count
                // change) can open a monitor again.
                StopMicLevelMonitoring();
                txtMicInputStatus.Text = "Unable to open mic";
            }));
        }

        /// <summary>
        /// Fills the mic check's list with the WaveIn microphones recordings open (by their full
        /// names) and selects the one clsHelper resolves for them.
        /// </summary>
        private void LoadWizardMicrophoneList()
        {
            // Filling the list is not a pick, so the handler is off meanwhile.
            cboWizardMicrophone.SelectionChanged -= cboWizardMicrophone_SelectionChanged;
            // The finally block puts the handler back even when reading the devices throws.
            try
            {
                // This count is the baseline the device-watch timer compares against; refreshing
                // it here stops the timer from reacting twice to the same change.
                _lastMicDeviceCount = WaveInEvent.DeviceCount;
                // Each item is read by the selection handler as a key/value pair of device index
                // and full name.
                cboWizardMicrophone.ItemsSource = clsHelper.GetWeaveInSetting().Item1;
                cboWizardMicrophone.SelectedValue = clsHelper.ResolveCaptureDeviceIndex();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("LoadWizardMicrophoneList failed.", ex, clsHelper.MessageDisplayLevel.Warning);
            }
            finally
            {
                cboWizardMicrophone.SelectionChanged += cboWizardMicrophone_SelectionChanged;
            }
        }

        private void cboWizardMicrophone_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection or an item of any other type leaves the saved microphone unchanged.
            if (cboWizardMicrophone.SelectedItem is not System.Collections.Generic.KeyValuePair<int, string> mic)
                return;

            // Saved where recordings and Settings read the microphone.
            clsHelper.defaultAudioDevice = mic.Key;
            // Both the in-memory defaults and the persisted OtherSettings values are written, key
            // first and name second.
            clsHelper.defaulAudioDeviceName = mic.Value;
            clsHelper.SaveValue("OtherSettings", "DefaultAudioDevice", mic.Key);
            clsHelper.SaveValue("OtherSettings", "DefaultAudioDeviceName", mic.Value);
            // Clears the cached index so ResolveCaptureDeviceIndex returns the new pick when the
            // meter reopens below.
            clsHelper.InvalidateCaptureDeviceCache();
            // The stop must come first: the refresh returns early while any monitor is open and
            // would keep listening to the old device.
            StopMicLevelMonitoring();
            RefreshMicLevelMonitoringForCurrentPage();
        }

        /// <summary>While the mic check shows, a microphone plugged in or removed reloads the list and reopens the meter.</summary>
        private void StartMicDeviceWatch()
        {
            // The timer is built once, so its Tick handler is attached once; later calls only
            // restart it.
            if (_micDeviceWatchTimer == null)
            {
                // DispatcherTimer ticks on the UI thread, so the handler can touch the combo box
                // without marshalling.
                _micDeviceWatchTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
                _micDeviceWatchTimer.Tick += (_, _) =>
                {
                    // Only a change in count is detected; swapping one microphone for another
                    // between two ticks leaves the count equal and goes unnoticed.
                    if (WaveInEvent.DeviceCount == _lastMicDeviceCount)
                        return;
                    // Order matters: clear the cache, reload the list (which also resets
                    // _lastMicDeviceCount), close the old capture and reopen on the newly resolved
                    // device.
                    clsHelper.InvalidateCaptureDeviceCache();
                    LoadWizardMicrophoneList();
                    StopMicLevelMonitoring();
                    RefreshMicLevelMonitoringForCurrentPage();
                };
            }
            _micDeviceWatchTimer.Start();
        }

        /// <summary>
        /// The timer object is kept so the next StartMicDeviceWatch reuses it.
        /// </summary>
        private void StopMicDeviceWatch() => _micDeviceWatchTimer?.Stop();

        /// <summary>
        /// Returns the root mean square of every whole sample across all channels, scaled to about
        /// -1..1. For example, two 16-bit samples of 16384 and -16384 each give 0.5, the mean
        /// square is 0.25, and the RMS is 0.5. Unsupported formats return 0.
        /// </summary>
        private static float ComputeRms(WaveFormat wf, byte[] buffer, int bytesRecorded)
        {
            if (bytesRecorded <= 0 || wf == null)
                return 0f;

            // Unwraps a WaveFormatExtensible so its Encoding reads as Pcm or IeeeFloat and the
            // branches below can match it.
            wf = GetEffectiveWaveFormat(wf);
            int blockAlign = wf.BlockAlign;

            if (IsFloatWaveFormat(wf))
            {
                if (blockAlign <= 0)
                    return 0f;
                // A trailing partial frame is ignored; with stereo float (BlockAlign 8) and 4802
                // bytes there are 600 frames, and the last 2 bytes are skipped.
                int frames = bytesRecorded / blockAlign;
                double sumSquares = 0.0;
                int count = 0;
                for (int frame = 0; frame < frames; frame++)
                {
                    int frameOffset = frame * blockAlign;
                    for (int ch = 0; ch < wf.Channels; ch++)
                    {
                        int pos = frameOffset + ch * 4;
                        // Stops a channel read that would run past bytesRecorded inside a frame.
                        if (pos + 3 >= bytesRecorded)
                            break;
                        float sample = BitConverter.ToSingle(buffer, pos);
                        sumSquares += sample * sample;
                        count++;
                    }
                }
                return count <= 0 ? 0f : (float)Math.Sqrt(sumSquares / count);
            }

            // Signed 32-bit integers divided by 2^31, so full scale maps to about ±1.
            if (wf.Encoding == WaveFormatEncoding.Pcm && wf.BitsPerSample == 32)
            {
                if (blockAlign <= 0)
                    return 0f;
                int frames = bytesRecorded / blockAlign;
                double sumSquares = 0.0;
                int count = 0;
                for (int frame = 0; frame < frames; frame++)
                {
                    int frameOffset = frame * blockAlign;
                    for (int ch = 0; ch < wf.Channels; ch++)
                    {
                        int pos = frameOffset + ch * 4;
                        if (pos + 3 >= bytesRecorded)
                            break;
                        double sample = BitConverter.ToInt32(buffer, pos) / 2147483648.0;
                        sumSquares += sample * sample;
                        count++;
                    }
                }
                return count <= 0 ? 0f : (float)Math.Sqrt(sumSquares / count);
            }

            // Signed 24-bit little-endian samples packed into 3 bytes per channel.
            if (wf.Encoding == WaveFormatEncoding.Pcm && wf.BitsPerSample == 24)
            {
                if (blockAlign <= 0)
                    return 0f;
                int frames = bytesRecorded / blockAlign;
                double sumSquares = 0.0;
                int count = 0;
                for (int frame = 0; frame < frames; frame++)
                {
                    int frameOffset = frame * blockAlign;
                    for (int ch = 0; ch < wf.Channels; ch++)
                    {
                        int pos = frameOffset + ch * 3;
                        if (pos + 2 >= bytesRecorded)
                            break;
                        int raw = buffer[pos] | (buffer[pos + 1] << 8) | (buffer[pos + 2] << 16);
                        // Sign extension: bytes 00 00 80 give raw 0x800000, bit 23 is set, the top
                        // byte is filled, and the result is -8388608, which divides to -1.0.
                        if ((raw & 0x800000) != 0)
                            raw |= unchecked((int)0xFF000000);
                        double sample = raw / 8388608.0;
                        sumSquares += sample * sample;
                        count++;
                    }
                }
                return count <= 0 ? 0f : (float)Math.Sqrt(sumSquares / count);
            }

            // Unlike the branches above, this test ignores the encoding tag, so any 16-bit format
            // is read as signed integers.
            if (wf.BitsPerSample == 16)
            {
                if (blockAlign <= 0)
                    return 0f;
                int frames = bytesRecorded / blockAlign;
                double sumSquares = 0.0;
                int count = 0;
                for (int frame = 0; frame < frames; frame++)
                {
                    int frameOffset = frame * blockAlign;
                    for (int ch = 0; ch < wf.Channels; ch++)
                    {
                        int pos = frameOffset + ch * 2;
                        if (pos + 1 >= bytesRecorded)
                            break;
                        float sample = BitConverter.ToInt16(buffer, pos) / 32768f;
                        sumSquares += sample * sample;
                        count++;
                    }
                }
                return count <= 0 ? 0f : (float)Math.Sqrt(sumSquares / count);
            }

            // Any other layout, 8-bit PCM for instance, yields 0, and the DataAvailable handler
            // then tries GuessMicLevelWhenDecodeFails.
            return 0f;
        }

        /// <summary>
        /// Returns the largest absolute sample value, scaled like ComputeRms; unlike ComputeRms,
        /// the 16-bit branch here requires the Pcm tag.
        /// </summary>
        private static float ComputePeakSample(WaveFormat wf, byte[] buffer, int bytesRecorded)
        {
            if (bytesRecorded <= 0 || wf == null)
                return 0f;

            wf = GetEffectiveWaveFormat(wf);
            if (wf.BlockAlign <= 0)
                return 0f;

            float peak = 0f;
            // Whole frames only, using the unwrapped BlockAlign checked just above.
            int frames = bytesRecorded / wf.BlockAlign;

            if (IsFloatWaveFormat(wf))
            {
                for (int frame = 0; frame < frames; frame++)
                {
                    int frameOffset = frame * wf.BlockAlign;
                    for (int ch = 0; ch < wf.Channels; ch++)
                    {
                        int pos = frameOffset + ch * 4;
                        if (pos + 3 >= bytesRecorded)
                            break;
                        peak = Math.Max(peak, Math.Abs(BitConverter.ToSingle(buffer, pos)));
                    }
                }
                return peak;
            }

            if (wf.Encoding == WaveFormatEncoding.Pcm && wf.BitsPerSample == 16)
            {
                for (int frame = 0; frame < frames; frame++)
                {
                    int frameOffset = frame * wf.BlockAlign;
                    for (int ch = 0; ch < wf.Channels; ch++)
                    {
                        int pos = frameOffset + ch * 2;
                        if (pos + 1 >= bytesRecorded)
                            break;
                        short sample = BitConverter.ToInt16(buffer, pos);
                        // Dividing by 32768 maps -32768 to exactly 1.0 and 32767 to just under 1.
                        peak = Math.Max(peak, Math.Abs(sample / 32768f));
                    }
                }
                return peak;
            }

            if (wf.Encoding == WaveFormatEncoding.Pcm && wf.BitsPerSample == 24)
            {
                for (int frame = 0; frame < frames; frame++)
                {
                    int frameOffset = frame * wf.BlockAlign;
                    for (int ch = 0; ch < wf.Channels; ch++)
                    {
                        int pos = frameOffset + ch * 3;
                        if (pos + 2 >= bytesRecorded)
                            break;
                        int raw = buffer[pos] | (buffer[pos + 1] << 8) | (buffer[pos + 2] << 16);
                        if ((raw & 0x800000) != 0)
                            raw |= unchecked((int)0xFF000000);
                        peak = Math.Max(peak, Math.Abs((float)(raw / 8388608.0)));
                    }
                }
                return peak;
            }

            if (wf.Encoding == WaveFormatEncoding.Pcm && wf.BitsPerSample == 32)
            {
                for (int frame = 0; frame < frames; frame++)
                {
                    int frameOffset = frame * wf.BlockAlign;
                    for (int ch = 0; ch < wf.Channels; ch++)
                    {
                        int pos = frameOffset + ch * 4;
                        if (pos + 3 >= bytesRecorded)
                            break;
                        int sample = BitConverter.ToInt32(buffer, pos);
                        peak = Math.Max(peak, (float)Math.Abs(sample / 2147483648.0));
                    }
                }
                return peak;
            }

            return 0f;
        }

        /// <summary>An extensible header (as WASAPI gives) is read as the PCM or float format it wraps.</summary>
        private static WaveFormat GetEffectiveWaveFormat(WaveFormat wf) =>
            wf is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : wf;

        /// <summary>
        /// Only 32-bit float qualifies; a 64-bit float format matches no branch and decodes to 0.
        /// </summary>
        private static bool IsFloatWaveFormat(WaveFormat wf) =>
            wf.Encoding == WaveFormatEncoding.IeeeFloat && wf.BitsPerSample == 32;

        /// <summary>True when the first bytes of the buffer are not all (nearly) the same value.</summary>
        private static bool BufferLooksDigitallyNonFlat(byte[] buffer, int bytesRecorded)
        {
            // Buffers under 32 bytes count as flat.
            if (bytesRecorded < 32)
                return false;

            byte min = 255;
            byte max = 0;
            // Only the first 4096 bytes are scanned, which bounds the cost for large buffers.
            int limit = Math.Min(bytesRecorded, 4096);
            for (int i = 0; i < limit; i++)
            {
                byte value = buffer[i];
                if (value < min)
                    min = value;
                if (value > max)
                    max = value;
            }
            // A spread of 0 or 1 counts as flat, for example all zero bytes or bytes that
            // alternate between 0 and 1.
            return max - min > 1;
        }

        /// <summary>
        /// Estimates a level from the standard deviation of raw byte values, whatever the format; a
        /// deviation of 18 maps to 1.0 and 9 maps to 0.5, capped at 1. Fewer than 64 bytes give 0.
        /// </summary>
        private static float EstimateLevelFromByteVariance(byte[] buffer, int bytesRecorded)
        {
            int count = Math.Min(bytesRecorded, 4096);
            if (count < 64)
                return 0f;

            double mean = 0.0;
            for (int i = 0; i < count; i++)
                mean += buffer[i];
            mean /= count;

            double variance = 0.0;
            for (int i = 0; i < count; i++)
            {
                double diff = buffer[i] - mean;
                variance += diff * diff;
            }

            double stdDev = Math.Sqrt(variance / count);
            return (float)Math.Min(1.0, stdDev / 18.0);
        }

        /// <summary>Scores the buffer against a few common formats when the reported format gives no level.</summary>
        private static float GuessMicLevelWhenDecodeFails(byte[] buffer, int bytesRecorded)
        {
            // Too short or flat buffers return 0 at once, so silence never reaches the trial
            // decodes.
            if (bytesRecorded < 64 || !BufferLooksDigitallyNonFlat(buffer, bytesRecorded))
                return 0f;

            float best = 0f;

            // A local function that captures best, buffer and bytesRecorded, so each trial only
            // supplies a format.
            void Score(WaveFormat wf)
            {
                // Skips a trial format when a single frame of it would not fit in the buffer.
                if (wf.BlockAlign <= 0 || bytesRecorded < wf.BlockAlign)
                    return;
                best = Math.Max(best, ComputeRms(wf, buffer, bytesRecorded));
                best = Math.Max(best, ComputePeakSample(wf, buffer, bytesRecorded));
            }

            // Eight trials: float and 16-bit, stereo and mono, at 48000 and 44100 Hz. Because the
            // largest RMS or peak wins, the order does not change the result.
            Score(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
            Score(WaveFormat.CreateIeeeFloatWaveFormat(48000, 1));
            Score(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2));
            Score(WaveFormat.CreateIeeeFloatWaveFormat(44100, 1));
            Score(new WaveFormat(48000, 16, 2));
            Score(new WaveFormat(48000, 16, 1));
            Score(new WaveFormat(44100, 16, 2));
            Score(new WaveFormat(44100, 16, 1));
            return best;
        }

        private void MicMonitor_DataAvailable(object sender, WaveInEventArgs e)
        {
            try
            {
                if (e.BytesRecorded <= 0)
                    return;

                // Counted with Interlocked because this handler may run on the capture's thread
                // rather than the UI thread.
                Interlocked.Increment(ref _micMonitorBufferEvents);

                // The format comes from the WaveIn field first, then the WASAPI field, then the
                // sender itself.
                WaveFormat format = _micMonitorWaveIn?.WaveFormat;
                if (format == null)
                    format = _micMonitorWasapi?.WaveFormat ?? (sender as IWaveIn)?.WaveFormat;

                float rms = 0f;
                float peak = 0f;
                if (format != null)
                {
                    rms = ComputeRms(format, e.Buffer, e.BytesRecorded);
                    peak = ComputePeakSample(format, e.Buffer, e.BytesRecorded);
                }

                // Both values are near zero when the buffer is silent or its format matched no
                // decoder branch; only then is the guessed level allowed to raise them.
                if (rms < 1e-07f && peak < 1e-07f)
                {
                    float guess = GuessMicLevelWhenDecodeFails(e.Buffer, e.BytesRecorded);
                    if (guess > rms)
                        rms = guess;
                    if (guess > peak)
                        peak = guess;
                }

                // A second, format-free estimate that is used only when the raw bytes vary.
                float byteLevel = BufferLooksDigitallyNonFlat(e.Buffer, e.BytesRecorded)
                    ? EstimateLevelFromByteVariance(e.Buffer, e.BytesRecorded)
                    : 0f;

                // Gains scale small signals up to the meter range. For example, rms 0.005 × 70 =
                // 0.35 and peak 0.01 × 44 = 0.44, so level is 0.44, capped at 1.
                double level = Math.Min(1.0, Math.Max(rms * 70.0, peak * 44.0));
                // The byte estimate can lift the level by at most 0.42, since byteLevel never
                // exceeds 1.
                level = Math.Max(level, byteLevel * 0.42);
                // The 1.05 power compresses the level slightly: 0.44 becomes about 0.42.
                level = Math.Min(1.0, Math.Pow(level, 1.05));
                // Levels below 0.28 are treated as background noise and set to zero.
                if (level < 0.28)
                    level = 0.0;
                // Only levels above 0.48 count as speech and refresh the hold time
                // UpdateMicLevelUi checks, so the 0.42 from the example moves the smoothed value
                // but does not mark activity.
                if (level > 0.48)
                    _lastMicActivityUtc = DateTime.UtcNow;

                // One-pole smoothing: a rising level uses 0.56, a falling one uses 0.22, or 0.62
                // when the new level is under 0.1 so the meter drops quickly to silence. From 0, a
                // level of 0.5 gives 0.28, and a second 0.5 gives 0.28 × 0.44 + 0.28 ≈ 0.40.
                double attack = 0.56;
                double release = level < 0.1 ? 0.62 : 0.22;
                double alpha = level >= _micLevelSmoothed ? attack : release;
                _micLevelSmoothed = _micLevelSmoothed * (1.0 - alpha) + level * alpha;

                // Painting is posted at Render priority for each buffer; the UI method reads the
                // shared smoothed value when it runs.
                Dispatcher.BeginInvoke(new Action(UpdateMicLevelUi), DispatcherPriority.Render);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Blends two colours channel by channel with t clamped to 0..1, rounding by adding 0.5;
        /// red 229 blended toward 102 at t = 0.5 gives 166.
        /// </summary>
        private static MediaColor LerpRgb(MediaColor a, MediaColor b, double t)
        {
            t = Math.Max(0.0, Math.Min(1.0, t));
            return MediaColor.FromRgb(
                (byte)(a.R + (b.R - a.R) * t + 0.5),
                (byte)(a.G + (b.G - a.G) * t + 0.5),
                (byte)(a.B + (b.B - a.B) * t + 0.5));
        }

        /// <summary>
        /// The idle look: label "Low" in red, the first three bars red and the rest dark, all at
        /// height 8.
        /// </summary>
        private void ApplyMicMeterIdleCapsules(MediaColor lowColor, MediaColor inactiveColor)
        {
            if (txtMicInputStatus == null)
                return;

            var lowBrush = new MediaSolidColorBrush(lowColor);
            var inactiveBrush = new MediaSolidColorBrush(inactiveColor);

            txtMicInputStatus.Text = "Low";
            txtMicInputStatus.Foreground = lowBrush;

            for (int i = 0; i < MicLevelBarCount; i++)
            {
                Border bar = _micLevelBorders[i];
                if (bar != null)
                {
                    bar.Height = 8.0;
                    bar.Background = i < 3 ? lowBrush : inactiveBrush;
                }
            }
        }

        private void UpdateMicLevelUi()
        {
            if (txtMicInputStatus == null)
                return;

            // These three texts mark an error or disabled state and freeze the meter until some
            // other code replaces them.
            string status = txtMicInputStatus.Text ?? "";
            if (status.Equals("No microphone", StringComparison.OrdinalIgnoreCase)
                || status.Equals("Unable to open mic", StringComparison.OrdinalIgnoreCase)
                || status.Equals("Microphone off", StringComparison.OrdinalIgnoreCase))
                return;

            MediaColor lowColor = MediaColor.FromRgb(229, 57, 53);
            MediaColor mediumColor = MediaColor.FromRgb(251, 140, 0);
            MediaColor goodColor = MediaColor.FromRgb(102, 187, 106);
            MediaColor inactiveColor = MediaColor.FromRgb(46, 46, 46);

            // DateTime.MinValue means no speech has been seen yet and is treated as infinitely
            // long ago.
            double msSinceActivity = _lastMicActivityUtc != DateTime.MinValue
                ? (DateTime.UtcNow - _lastMicActivityUtc).TotalMilliseconds
                : double.PositiveInfinity;
            // Written as a negated less-than so infinity also counts as idle; after the hold time
            // without speech, the smoothing is reset to 0 and the idle capsules are shown.
            if (!(msSinceActivity < MicLevelSpeechHoldMs))
            {
                _micLevelSmoothed = 0.0;
                ApplyMicMeterIdleCapsules(lowColor, inactiveColor);
                return;
            }

            double level = _micLevelSmoothed;
            if (_lastMicActivityUtc != DateTime.MinValue)
            {
                double elapsedMs = (DateTime.UtcNow - _lastMicActivityUtc).TotalMilliseconds;
                // Two steps of decay after the last loud buffer: past 120 ms the level is cut to
                // 12%, and past 300 ms it is zeroed. For example, 0.6 at 200 ms becomes 0.072,
                // which rounds to 2 bars.
                if (elapsedMs > 120.0)
                    level *= 0.12;
                if (elapsedMs > 300.0)
                    level = 0.0;
            }

            // A full level would ask for 28 bars, and the count is clamped to MicLevelBarCount;
            // 0.5 gives 14 bars, which falls in the Medium band.
            int activeBars = (int)Math.Round(level * 28.0);
            activeBars = Math.Max(0, Math.Min(MicLevelBarCount, activeBars));
            if (activeBars == 0)
            {
                ApplyMicMeterIdleCapsules(lowColor, inactiveColor);
                return;
            }

            string label;
            MediaBrush labelBrush;
            // Bands: 1 to 7 bars are Low, 8 to 17 are Medium, and 18 or more are Good; the same
            // thresholds pick the bar colours below.
            if (activeBars < 8)
            {
                label = "Low";
                labelBrush = new MediaSolidColorBrush(lowColor);
            }
            else if (activeBars < 18)
            {
                label = "Medium";
                labelBrush = new MediaSolidColorBrush(mediumColor);
            }
            else
            {
                label = "Good";
                labelBrush = new MediaSolidColorBrush(goodColor);
            }

            txtMicInputStatus.Text = label;
            txtMicInputStatus.Foreground = labelBrush;

            var inactiveBrush = new MediaSolidColorBrush(inactiveColor);
            for (int i = 0; i < MicLevelBarCount; i++)
            {
                Border bar = _micLevelBorders[i];
                if (bar == null)
                    continue;

                bar.Height = 8.0;
                if (i >= activeBars)
                {
                    bar.Background = inactiveBrush;
                }
                else
                {
                    // t runs from 0 at the first bar to 1 at the last active bar, so the gradient
                    // always ends on the band colour; with 11 active bars, bar 5 sits at t = 0.5.
                    double t = activeBars <= 1 ? 0.0 : (double)i / (activeBars - 1);
                    MediaColor barColor;
                    if (activeBars < 8)
                        barColor = lowColor;
                    else if (activeBars < 18)
                        barColor = LerpRgb(lowColor, mediumColor, t);
                    else
                        barColor = LerpRgb(lowColor, goodColor, t);
                    bar.Background = new MediaSolidColorBrush(barColor);
                }
            }
        }

        // ---------------- window close ----------------

        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Closing on any page before the last one is tracked as a skip; the step number sent
            // is one-based.
            if (currentPageIndex >= 0 && currentPageIndex < pages.Length - 1)
            {
                // The task is discarded so analytics never delays closing.
                _ = frmRecord.Mixpanel?.TrackOnboardingStepSkippedAsync(currentPageIndex + 1, WizardStepName(currentPageIndex), "wizard_closed", OnboardingVersion());
            }

            // The window closes and the wizard flags are reset only after the close animation
            // finishes.
            clsHelper.AnimatePopupClose(MainBorder, () =>
            {
                base.Close();
                // These flags are reset after the window closes, so the wizard no longer counts as
                // open and its recording hotkey permission ends.
                clsHelper.isSetupWizardOpen = false;
                clsHelper.setupWizardAllowRecordingHotkey = false;
                clsHelper.setupWizardCurrentPageIndex = -1;

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // An already open recording window is preferred, then the prewarmed instance;
                    // a new one is built only when neither exists.
                    frmRecord record = System.Windows.Application.Current.Windows.OfType<frmRecord>().FirstOrDefault()
                        ?? frmRecord.PrewarmedInstance;
                    if (record != null)
                    {
                        record.Show();
                        record.Topmost = true;
                        record.SetWindowAlwaysOnTop();
                        record.ShowQuickRecordingHintTooltip(4);
                        return;
                    }

                    var newRecord = new frmRecord();
                    newRecord.Show();
                    newRecord.Topmost = true;
                });
            });
        }

        // ---------------- transcribe / translate selection ----------------

        private async Task SaveTranscribeTranslatorPreferenceAsync()
        {
            // The inner handler reports failures of the API update or the prompt reload; the outer
            // handler catches anything thrown while that reporting runs.
            try
            {
                try
                {
                    // Prompt settings are reloaded only when the update returns a non-null result.
                    if (await APIHelper.UpdateAudioTranscribeAPIToUse(clsHelper.defaultAPIToggle) != null)
                    {
                        await clsHelper.LoadPromptSettings();
                    }
                }
                catch (Exception ex)
                {
                    clsHelper.ShowMessage("Error occurred while save user preferenece Transcibe/Translate." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                    ExceptionLogger.Log("Error occurred while save user preferenece Transcibe/Translate.", ex, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "UpdateTranscribeTranslator", ex.InnerException?.ToString() ?? ex.ToString(), "Error occurred while save user preferenece Transcibe/Translate.");
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error occurred while saving user preference." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Error saving Transcribe/Translate preference.", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Exact strings "Transcribe" or "Translate" restyle the two cards and set
        /// defaultAPIToggle; any other value only hides the try-it buttons and clears the output.
        /// This method does not change defaultwhisperModel.
        /// </summary>
        private void ApplyTranscribeTranslatorUI(string mode)
        {
            btnRecording.Visibility = Visibility.Collapsed;
            btnRefinedText.Visibility = Visibility.Collapsed;
            txtRefinedOutput.Text = "";

            if (mode == "Transcribe")
            {
                clsHelper.defaultAPIToggle = "Transcribe";
                btnTranscriber.Foreground = (MediaBrush)FindResource("GoogleGradientBrush");
                btnTranscriber.BorderBrush = (MediaBrush)FindResource("GoogleGradientBrush");
                brdrTranscriber.BorderBrush = (MediaBrush)FindResource("GoogleGradientBrush");
                lblTranscribeTry.Visibility = Visibility.Visible;
                imgTranscriber.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/BlueTranscribe.png"));

                lblTranslatorTry.Visibility = Visibility.Collapsed;
                btnTranslator.Foreground = MediaBrushes.White;
                btnTranslator.BorderBrush = new MediaSolidColorBrush(MediaColor.FromRgb(34, 34, 34));
                brdrTranslator.BorderBrush = new MediaSolidColorBrush(MediaColor.FromRgb(46, 46, 46));
                imgTranslator.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Translator.png"));
                return;
            }

            if (mode == "Translate")
            {
                clsHelper.defaultAPIToggle = "Translate";
                btnTranslator.Foreground = (MediaBrush)FindResource("GoogleGradientBrush");
                btnTranslator.BorderBrush = (MediaBrush)FindResource("GoogleGradientBrush");
                brdrTranslator.BorderBrush = (MediaBrush)FindResource("GoogleGradientBrush");
                lblTranslatorTry.Visibility = Visibility.Visible;
                imgTranslator.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/BlueTranslator.png"));

                lblTranscribeTry.Visibility = Visibility.Collapsed;
                btnTranscriber.Foreground = MediaBrushes.White;
                btnTranscriber.BorderBrush = new MediaSolidColorBrush(MediaColor.FromRgb(34, 34, 34));
                brdrTranscriber.BorderBrush = new MediaSolidColorBrush(MediaColor.FromRgb(46, 46, 46));
                imgTranscriber.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Transcriber.png"));
            }
        }

        private async void UpdateTranscribeTranslator()
        {
            btnRecording.Visibility = Visibility.Collapsed;
            btnRefinedText.Visibility = Visibility.Collapsed;
            txtRefinedOutput.Text = "";

            // Driven by two one-shot flags that are cleared once applied; if both are set, the
            // Translate block runs last and its toggle and model win.
            if (strTranscriber)
            {
                clsHelper.defaultAPIToggle = "Transcribe";
                clsHelper.defaultwhisperModel = "gpt-4o-mini-transcribe";
                btnTranscriber.Foreground = (MediaBrush)FindResource("GoogleGradientBrush");
                btnTranscriber.BorderBrush = (MediaBrush)FindResource("GoogleGradientBrush");
                brdrTranscriber.BorderBrush = (MediaBrush)FindResource("GoogleGradientBrush");
                lblTranscribeTry.Visibility = Visibility.Visible;
                imgTranscriber.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/BlueTranscribe.png"));
                strTranscriber = false;

                lblTranslatorTry.Visibility = Visibility.Collapsed;
                btnTranslator.Foreground = MediaBrushes.White;
                btnTranslator.BorderBrush = new MediaSolidColorBrush(MediaColor.FromRgb(34, 34, 34));
                brdrTranslator.BorderBrush = new MediaSolidColorBrush(MediaColor.FromRgb(46, 46, 46));
                imgTranslator.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Translator.png"));
            }

            if (strTranslator)
            {
                clsHelper.defaultAPIToggle = "Translate";
                clsHelper.defaultwhisperModel = "whisper-1";
                btnTranslator.Foreground = (MediaBrush)FindResource("GoogleGradientBrush");
                btnTranslator.BorderBrush = (MediaBrush)FindResource("GoogleGradientBrush");
                brdrTranslator.BorderBrush = (MediaBrush)FindResource("GoogleGradientBrush");
                lblTranslatorTry.Visibility = Visibility.Visible;
                imgTranslator.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/BlueTranslator.png"));
                strTranslator = false;

                lblTranscribeTry.Visibility = Visibility.Collapsed;
                btnTranscriber.Foreground = MediaBrushes.White;
                btnTranscriber.BorderBrush = new MediaSolidColorBrush(MediaColor.FromRgb(34, 34, 34));
                brdrTranscriber.BorderBrush = new MediaSolidColorBrush(MediaColor.FromRgb(46, 46, 46));
                imgTranscriber.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/Transcriber.png"));
            }

            try
            {
                // The save runs even when neither flag was set, sending the current toggle
                // unchanged.
                await APIHelper.UpdateAudioTranscribeAPIToUse(clsHelper.defaultAPIToggle);
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error occurred while save user preferenece Transcibe/Translate." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Error occurred while save user preferenece Transcibe/Translate.", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "UpdateTranscribeTranslator", ex.InnerException?.ToString() ?? ex.ToString(), "Error occurred while save user preferenece Transcibe/Translate.");
            }
        }

        private async void btnTranslator_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored while the wizard is initializing, so restoring the saved choice
            // does not trigger another save.
            if (_isInitializing)
                return;

            ApplyTranscribeTranslatorUI("Translate");
            // The UI switches before the save, and a failed save is reported without reverting the
            // UI.
            await SaveTranscribeTranslatorPreferenceAsync();
        }

        private async void btnTranscriber_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;

            ApplyTranscribeTranslatorUI("Transcribe");
            await SaveTranscribeTranslatorPreferenceAsync();
        }

        // ---------------- try-it recording ----------------

        private void lblTranslatorTry_Click(object sender, RoutedEventArgs e)
        {
            // Rows 5 and 6 place the record and result buttons under the translator card; the
            // transcribe handler uses rows 2 and 3 instead.
            System.Windows.Controls.Grid.SetRow(btnRecording, 5);
            System.Windows.Controls.Grid.SetRow(btnRefinedText, 6);
            btnRecording.Visibility = Visibility.Visible;
            btnRefinedText.Visibility = Visibility.Collapsed;
            txtRefinedOutput.Text = "";
            brdrTranslator.Margin = new Thickness(0, 8, 0, 12);
            brdrTranscriber.Margin = new Thickness(0, 8, 0, 12);
            // Any earlier capture and writer are torn down first, then a fresh recording starts.
            RestartRecording();
            StartRecording();
        }

        private void lblTranscribeTry_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Grid.SetRow(btnRecording, 2);
            System.Windows.Controls.Grid.SetRow(btnRefinedText, 3);
            btnRecording.Visibility = Visibility.Visible;
            btnRefinedText.Visibility = Visibility.Collapsed;
            txtRefinedOutput.Text = "";
            brdrTranslator.Margin = new Thickness(0, 8, 0, 12);
            brdrTranscriber.Margin = new Thickness(0, 8, 0, 12);
            RestartRecording();
            StartRecording();
        }

        private void RestartRecording()
        {
            try
            {
                ExceptionLogger.Log("Restarting Recording...", null, clsHelper.MessageDisplayLevel.Info);
                // Resets the controls to the recording state: the stop button is shown and the
                // loader is hidden.
                btnStopRecording.Visibility = Visibility.Visible;
                btnLoader.Visibility = Visibility.Collapsed;

                // The capture is stopped and released before the writer is disposed, so the writer
                // is closed last.
                recordingCapture?.StopRecording();
                recordingCapture?.Dispose();
                recordingCapture = null;

                waveWriter?.Dispose();
                waveWriter = null;

                // The timer and stopwatch are reset and the display reads 00:00 before the new
                // recording starts.
                timer.Stop();
                stopwatch.Reset();
                txtRecordingTimer.Text = "00:00";
                ExceptionLogger.Log("Recording Restarted Successfully", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                // A failed restart is shown to the user for 5 seconds and logged, and the caller
                // still goes on to StartRecording.
                clsHelper.ShowMessage("Recording restart failed: " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Error occurred while restart recording.", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "RestartRecording", ex.InnerException?.ToString() ?? ex.ToString(), "Error occurred while restart recording.");
            }
        }
    }
}
