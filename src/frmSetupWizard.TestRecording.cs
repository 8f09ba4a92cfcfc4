/*
 * Records and transcribes the setup wizard's test dictation, and handles its settings buttons and
 * its close cleanup. StartRecording sets RecStatus and starts the stopwatch and timer, then calls
 * StartWaveInRecording. That method opens the microphone through MME at the first sample rate that
 * works, or through WASAPI if none does. Captured buffers flow through waveIn_DataAvailable into
 * the WAV writer, the waveform control and audioRmsList. StopRecording sets RecStatus to
 * Processing and stops the capture, and the RecordingStopped handler then runs TranscribeAndPaste.
 * That step converts to MP3 with gain and gap removal, sends the file to
 * OpenAIManager.AudioToText, filters out empty or hallucinated text, and animates the result. The
 * methods share recordingCapture, waveWriter, audioRmsList, RecStatus, stopwatch and timer as form
 * fields.
 */
using NAudio.CoreAudioApi;
using NAudio.Lame;
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using FendaNo.Helper;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for frmSetupWizard.xaml
    /// </summary>
    public partial class frmSetupWizard : Window
    {
        /// <summary>
        /// Starts the audio recording process asynchronously.
        /// </summary>
        private async void StartRecording()
        {
            // The outer catch covers only failures outside the capture call, such as playing the
            // start sound or the dispatcher yield. Errors from opening the microphone are handled
            // by the inner try and by StartWaveInRecording's own catch.
            try
            {
                ExceptionLogger.Log("StartRecording triggered.", null, clsHelper.MessageDisplayLevel.Info);

                // Play start sound
                if (clsHelper.defaultRecordStartSound)
                {
                    AudioManager.Play("start");
                }

                // Set timer and recording state
                elapsedOffset = TimeSpan.FromSeconds(1);
                // UpdateTimerLabel adds elapsedOffset to the stopwatch, so the label shows 00:01
                // as soon as the first tick arrives. RecStatus must already be Recording before
                // the timer runs, because StopRecording returns early in any other state.
                RecStatus = clsHelper.RecordingState.Recording;

                // Ensure UI updates are instant (no queued rendering delay)
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);

                // Start high-resolution timer tracking
                stopwatch.Restart();
                // Restart zeroes the stopwatch, so a previous take's time does not count toward
                // the 60-second limit that Timer_Tick enforces.
                timer.Start();

                // Start capturing microphone audio
                try
                {
                    // StartWaveInRecording clears the waveform and RMS list, deletes the old WAV
                    // file, and leaves recordingCapture set only when a device actually started.
                    StartWaveInRecording();
                }
                catch (Exception ex)
                {
                    clsHelper.ShowMessage("Recording start failed: " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                    ExceptionLogger.Log("Error occurred while Start Recording.", ex, clsHelper.MessageDisplayLevel.Error);
                }

                // Roll back recording state if no capture device could be opened
                if (recordingCapture == null)
                {
                    // StartWaveInRecording catches its own exceptions after showing a message, so
                    // the inner catch above rarely fires. This null check on recordingCapture is
                    // what normally detects a failed open and returns the timer and state to Idle.
                    stopwatch.Stop();
                    timer.Stop();
                    RecStatus = clsHelper.RecordingState.Idle;
                }
            }
            catch (Exception ex)
            {
                // Handle unexpected errors and show user message
                clsHelper.ShowMessage("Error occurred while Start Recording." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);

                // Log detailed exception information
                ExceptionLogger.Log("Error occurred while Start Recording.", ex, clsHelper.MessageDisplayLevel.Error);

                // The inner exception's text is preferred when there is one, so the logged record
                // carries the underlying cause rather than only the wrapper.
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "StartRecording", ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString(), "Error occurred while Start Recording.");

            }
        }

        /// <summary>
        /// Stops the recording and transcribes the captured audio.
        /// </summary>
        private void StopRecording()
        {
            // Setting RecStatus to Processing before stopping the capture matters.
            // WaveIn_RecordingStopped, reached through the capture's RecordingStopped event,
            // starts transcription only in that state.
            try
            {
                // The guard turns repeated stops into no-ops, for example a button click that
                // arrives after the 60-second timer has already stopped the take.
                if (RecStatus != clsHelper.RecordingState.Recording) return;
                ExceptionLogger.Log("StopRecording triggered.", null, clsHelper.MessageDisplayLevel.Info);

                // Restore window visibility
                base.Opacity = 0.95;

                // Set processing state
                RecStatus = clsHelper.RecordingState.Processing;

                // Hide stop button and show loader spinner
                btnStopRecording.Visibility = Visibility.Hidden;
                // The loader stays visible until AnimateTextDisplay finishes or
                // ResetUIAfterTranscription hides it.
                btnLoader.Visibility = Visibility.Visible;

                // Play stop sound
                if (clsHelper.defaultRecordStartSound)
                {
                    AudioManager.Play("stop");
                }

                // Stop and dispose recording stream
                if (recordingCapture != null)
                {
                    // Stopping the capture is what leads to RecordingStopped, and from there to
                    // transcription. Clearing the field afterwards makes the later DisposeWaveIn
                    // call skip this capture.
                    recordingCapture.StopRecording();
                    recordingCapture.Dispose();
                    recordingCapture = null;
                }

                // Dispose WAV writer safely
                waveWriter?.Dispose();
                // Disposing the WaveFileWriter finishes the WAV header. ConvertWavToMp3 needs that
                // header complete before WaveFileReader can read the file.
                waveWriter = null;
                stopwatch.Stop();
                // Stopping both the stopwatch and the timer freezes the label at the final time
                // and ends the tick checks.
                timer.Stop();
            }
            catch (Exception ex)
            {
                // Handle unexpected errors and show user message
                clsHelper.ShowMessage("Failed to stop recording: " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);

                // Log detailed exception information
                ExceptionLogger.Log("Failed to stop recording.", ex, clsHelper.MessageDisplayLevel.Error);

                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "StopRecording", ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString(), "StopRecording: Failed to stop recording.");
            }
        }

        /// <summary>
        /// MME capture using a supported hardware sample rate (WASAPI after MME failure).
        /// </summary>
        public void StartWaveInRecording()
        {
            // Tries MME at each listed sample rate, then WASAPI, and keeps the first capture that
            // starts. If all fail, it throws into its own catch, which shows and logs the error,
            // so callers learn of the failure only from recordingCapture being null.
            try
            {
                // The microphone level monitor must be stopped before MME/WASAPI capture opens.
                StopMicLevelMonitoring();
                // Any earlier capture and writer are released first, so their handlers detach and
                // the handle on audioFilePath is closed before the file is deleted and reopened.
                DisposeWaveIn();

                // Ensure directory exists
                if (!Directory.Exists(_strTemFolder))
                {
                    Directory.CreateDirectory(_strTemFolder);
                }

                if (File.Exists(audioFilePath))
                {
                    // A failed delete is ignored here. The writer created below opens the same
                    // path.
                    try { File.Delete(audioFilePath); } catch { }
                }
                waveformControl.Clear();
                // Clearing the RMS list keeps IsMostlySilent judging only the samples of this
                // take.
                audioRmsList.Clear();

                int micIndex = clsHelper.ResolveCaptureDeviceIndex();
                // An out-of-range saved index falls back to device 0. For example, index 3 with
                // only two MME devices opens device 0.
                if (micIndex < 0 || micIndex >= WaveInEvent.DeviceCount)
                {
                    micIndex = 0;
                }

                // Each rate is tried as 16-bit mono in this order, so most devices open at 48000
                // Hz and later entries are used only when earlier ones are rejected.
                int[] waveFormatInCommon = new[] { 48000, 44100, 16000, 22050, 32000, 8000, 11025, 96000 };
                foreach (int freqIn in waveFormatInCommon)
                {
                    try
                    {
                        var waveFormatRecord = new WaveFormat(freqIn, 16, 1);
                        // With 40 ms buffers, DataAvailable arrives about 25 times a second. At
                        // 48000 Hz, 16-bit mono, each buffer holds 48000 × 2 × 0.04 = 3840 bytes.
                        var mmeIn = new WaveInEvent
                        {
                            DeviceNumber = micIndex,
                            WaveFormat = waveFormatRecord,
                            BufferMilliseconds = 40,
                        };

                        // The writer is created with the capture's format before StartRecording,
                        // so the first DataAvailable already has a file to write into.
                        waveWriter = new WaveFileWriter(audioFilePath, mmeIn.WaveFormat);
                        mmeIn.DataAvailable += waveIn_DataAvailable;
                        mmeIn.RecordingStopped += WaveIn_RecordingStopped;
                        mmeIn.StartRecording();
                        // recordingCapture is assigned only after StartRecording succeeds, so a
                        // rate that throws never leaves a half-open capture in the field.
                        recordingCapture = mmeIn;

                        ExceptionLogger.Log($"WAV Writer Created (MME {freqIn} Hz): {audioFilePath}", null, clsHelper.MessageDisplayLevel.Info);
                        ExceptionLogger.Log("Microphone Recording Started (MME)", null, clsHelper.MessageDisplayLevel.Info);
                        return;
                    }
                    catch (Exception exCandidate)
                    {
                        // The failed attempt's writer is closed so the next rate can reopen
                        // audioFilePath.
                        try { waveWriter?.Dispose(); } catch { }
                        waveWriter = null;
                        ExceptionLogger.Log($"StartWaveInRecording MME try {freqIn} Hz failed.", exCandidate, clsHelper.MessageDisplayLevel.Debug);
                    }
                }

                // WASAPI is used only after every MME rate has failed, and it resolves its
                // endpoint from the same micIndex.
                if (TryStartWasapiRecording(micIndex))
                {
                    ExceptionLogger.Log("WAV Writer Created (WASAPI): " + audioFilePath, null, clsHelper.MessageDisplayLevel.Info);
                    ExceptionLogger.Log("Microphone Recording Started (WASAPI)", null, clsHelper.MessageDisplayLevel.Info);
                    return;
                }

                // This exception goes to the catch below, which reports it; it does not reach
                // StartRecording.
                throw new InvalidOperationException("Could not open the microphone for recording (MME and WASAPI failed).");
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An error occurred while starting the recording: " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("StartWaveInRecording: Failed to initialize or start microphone recording", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "StartWaveInRecording", ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString(), "StartWaveInRecording: Failed to initialize or start microphone recording");
            }
        }

        /// <summary>
        /// Starts WASAPI capture for <paramref name="micIndex"/>, trying each candidate endpoint in shared, then exclusive mode.
        /// </summary>
        private bool TryStartWasapiRecording(int micIndex)
        {
            // BuildWasapiMicCandidates yields at most one device. For that device, shared mode is
            // tried before exclusive mode.
            foreach (var device in BuildWasapiMicCandidates(micIndex))
            {
                foreach (var shareMode in new[] { AudioClientShareMode.Shared, AudioClientShareMode.Exclusive })
                {
                    try
                    {
                        // The WASAPI capture keeps its own WaveFormat, which the writer copies.
                        // The WAV file can therefore differ in format from the 16-bit mono files
                        // the MME path produces.
                        var waveIn = new WasapiCapture(device) { ShareMode = shareMode };
                        waveWriter = new WaveFileWriter(audioFilePath, waveIn.WaveFormat);
                        waveIn.DataAvailable += waveIn_DataAvailable;
                        waveIn.RecordingStopped += WaveIn_RecordingStopped;
                        waveIn.StartRecording();
                        recordingCapture = waveIn;
                        ExceptionLogger.Log($"Recording WASAPI started ({shareMode}). Device: {device.FriendlyName}", null, clsHelper.MessageDisplayLevel.Info);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        try { waveWriter?.Dispose(); } catch { }
                        waveWriter = null;
                        // Both shared fields are reset to null so the next share mode starts clean
                        // and the caller's null check sees the failure.
                        try { recordingCapture?.Dispose(); } catch { }
                        recordingCapture = null;
                        ExceptionLogger.Log($"TryStartWasapiRecording ({shareMode}) '{device.FriendlyName}' failed.", ex, clsHelper.MessageDisplayLevel.Debug);
                    }
                }
            }

            // Returns false when no endpoint resolved or when both share modes threw.
            return false;
        }

        /// <summary>
        /// Event handler for when audio data is available during recording.
        /// </summary>
        private void waveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            // Called from the capture for each filled buffer. UI work is therefore posted through
            // Dispatcher.BeginInvoke, while the WAV write and the RMS list update happen on the
            // calling thread.
            try
            {
                // Empty buffers are skipped, so no zero-length write or RMS of nothing is
                // computed.
                if (e.BytesRecorded <= 0) return;

                // Store audio chunk
                waveWriter?.Write(e.Buffer, 0, e.BytesRecorded);

                // The format is read from the sender, so the RMS calculation follows whichever
                // capture type, MME or WASAPI, raised the event.
                var waveFormat = (sender as IWaveIn)?.WaveFormat;
                if (waveFormat == null) return;

                // Compute RMS level
                float rms = ComputeRms(waveFormat, e.Buffer, e.BytesRecorded);

                // Prevent NaN
                if (float.IsNaN(rms) || float.IsInfinity(rms))
                    rms = 0;

                // Convert RMS → loudness
                double amplitude = rms * 50f * 100;

                // Update UI safely
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The amplitude passed in is rms × 5000. For example, an RMS of 0.02 draws as
                    // 100.
                    waveformControl.AddAmplitude(amplitude);
                }));

                // Store volume
                audioRmsList.Add(rms);
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An error occurred while recording the audio: " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("waveIn_DataAvailable: Failed to initialize or start microphone recording", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "waveIn_DataAvailable", ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString(), "waveIn_DataAvailable: An error occurred while recording the audio");
            }
        }

        /// <summary>
        /// Disposes audio input resources to close microphone access.
        /// </summary>
        private void DisposeWaveIn()
        {
            // Handlers are removed before Dispose, so the disposed capture sends no further
            // DataAvailable or RecordingStopped calls to this form. Because both fields end up
            // null, a second call does nothing.
            try
            {
                ExceptionLogger.Log("Disposing microphone streams...", null, clsHelper.MessageDisplayLevel.Debug);

                // Remove event handlers and dispose input stream
                if (recordingCapture != null)
                {
                    recordingCapture.DataAvailable -= waveIn_DataAvailable;
                    recordingCapture.RecordingStopped -= WaveIn_RecordingStopped;
                    recordingCapture.Dispose();
                    recordingCapture = null;
                }

                // Dispose WAV writer
                waveWriter?.Dispose();
                waveWriter = null;

                ExceptionLogger.Log("Dispose completed", null, clsHelper.MessageDisplayLevel.Debug);
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An error occurred while releasing audio resources: " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("An error occurred while releasing audio resources.", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "DisposeWaveIn", ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString(), "DisposeWaveIn: An error occurred while releasing audio resources.");
            }
        }

        /// <summary>
        /// Called when the audio recording has stopped.
        /// </summary>
        private async void WaveIn_RecordingStopped(object sender, StoppedEventArgs e)
        {
            // DisposeWaveIn runs first so the WAV writer is closed and its header finished before
            // the conversion reads the file.
            DisposeWaveIn();
            ExceptionLogger.Log("RecordingStopped event fired", null, clsHelper.MessageDisplayLevel.Info);

            // Only a stop that went through StopRecording reaches transcription. Other stops just
            // release the devices.
            if (RecStatus == clsHelper.RecordingState.Processing)
            {
                string refinedText;
                try
                {
                    ExceptionLogger.Log("Sending for transcription", null, clsHelper.MessageDisplayLevel.Info);
                    txtRefinedOutput.Text = string.Empty;

                    // Transcribe the recording
                    Opacity = 1;
                    // TranscribeAndPaste returns an empty string for filtered text and for any
                    // error, which the check below treats as no speech.
                    refinedText = await TranscribeAndPaste();

                    btnRecording.Visibility = Visibility.Hidden;
                    // The output area is swapped in before the text is known, so even the
                    // no-speech message appears there.
                    btnRefinedText.Visibility = Visibility.Visible;

                    // Handle empty transcription
                    if (string.IsNullOrEmpty(refinedText))
                    {
                        // The UI update goes through Dispatcher.Invoke, and the method returns
                        // without the success log below.
                        Dispatcher.Invoke(() =>
                        {
                            AnimateTextDisplay("We couldn't detect any voice. Please record again.");
                        });
                        ExceptionLogger.Log("No speech detected", null, clsHelper.MessageDisplayLevel.Warning);
                        return;
                    }

                    // Animate transcribed text on UI
                    Dispatcher.Invoke(() =>
                    {
                        AnimateTextDisplay(refinedText);
                    });
                    ExceptionLogger.Log("Transcription done successfully", null, clsHelper.MessageDisplayLevel.Info);
                }
                catch (Exception ex)
                {
                    clsHelper.ShowMessage($"An unexpected error occurred while processing your recording: {ex.InnerException}", clsHelper.MessageDisplayLevel.Error, 5);
                    ExceptionLogger.Log("WaveIn_RecordingStopped: Error occurred while transcribing the recorded audio.", ex, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "DisposeWaveIn", ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString(), "WaveIn_RecordingStopped: Error occurred while transcribing the recorded audio.");
                }
            }
        }

        /// <summary>
        /// Checks if the recorded audio is mostly silent using RMS values.
        /// </summary>
        private bool IsMostlySilent(List<float> rmsList)
        {
            // Null or empty input counts as silent. Otherwise a take is silent when under 10% of
            // its RMS values exceed 0.005. For example, 9 of 100 gives 0.09 and counts as silent,
            // while 10 of 100 gives exactly 0.10 and does not.
            if (rmsList == null || rmsList.Count == 0)
                return true;

            // Count how many RMS values are above threshold
            int voiceSampleCount = rmsList.Count(rms => rms > 0.005f);

            // If 90% of samples are below threshold, consider it silence
            float voicePercent = (float)voiceSampleCount / rmsList.Count;

            return voicePercent < 0.10f;
        }

        /// <summary>
        /// Animates the text display in the UI by delaying each word appearance.
        /// </summary>
        private async void AnimateTextDisplay(string text)
        {
            // Words appear 80 ms apart, so 25 words take about 2 seconds. Splitting on single
            // spaces turns doubled spaces into empty words, each of which still adds a delay.
            txtRefinedOutput.Text = "";
            scrollTextOutput.Visibility = Visibility.Visible;
            foreach (var word in text.Split(' '))
            {
                txtRefinedOutput.Text += word + " ";
                await Task.Delay(80); // delay between words

                // auto scroll to bottom
                scrollTextOutput.ScrollToEnd();
            }

            // The stop button returns and the loader hides only after the last word is shown.
            btnStopRecording.Visibility = Visibility.Visible;
            btnLoader.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Converts and transcribes the recorded audio, discarding empty or hallucinated results.
        /// </summary>
        public async Task<string> TranscribeAndPaste()
        {
            // Runs conversion, transcription and three filter stages in order. Each early exit
            // returns an empty string, and the filter exits also reset the UI.
            try
            {
                ExceptionLogger.Log("TranscribeAndPaste() – Started transcription process...", null, clsHelper.MessageDisplayLevel.Info);

                // Initialize variables.
                clsHelper.rowText = string.Empty;
                // Both shared text fields are cleared first, so a failed run leaves no text from
                // the previous take in them.
                clsHelper.refineText = string.Empty;
                ExceptionLogger.Log("Resetting previous transcription values.", null, clsHelper.MessageDisplayLevel.Debug);

                // Initialize helper classes.
                OpenAIManager _objHelOpenAI = new OpenAIManager();
                // A fresh CancellationTokenSource is created for each run, and its token goes to
                // AudioToText.
                cts = new CancellationTokenSource();

                // Convert WAV to MP3.
                try
                {
                    ExceptionLogger.Log("Starting WAV to MP3 conversion...", null, clsHelper.MessageDisplayLevel.Debug);
                    var result = await ConvertWavToMp3(audioFilePath, mp3FilePath);
                    ExceptionLogger.Log($"MP3 Conversion Completed | Success: {result.Success}, HasSound: {result.HasSound}, Duration: {clsHelper.mp3AudioProcess}s", null, clsHelper.MessageDisplayLevel.Info);
                    // inputFilePath is a field, also read by DeleteOutputFileIfExists. When
                    // conversion reports failure, the raw WAV file is sent instead of the MP3.
                    inputFilePath = result.Success ? mp3FilePath : audioFilePath;

                    // A missing file, or one under 1000 bytes, is treated as no recording. The
                    // file is deleted and an empty result returned before any transcription
                    // request.
                    if (!File.Exists(inputFilePath) || new FileInfo(inputFilePath).Length < 1000)
                    {
                        ExceptionLogger.Log("Input file not found after conversion: " + inputFilePath, null, clsHelper.MessageDisplayLevel.Error);
                        DeleteOutputFileIfExists();
                        return string.Empty;
                    }

                    // The size check only runs in developer mode and only reports the size; it
                    // never stops the upload.
                    if (clsHelper.defaultSystemPrmptDeveloperMode)
                    {
                        ChekFilesize(mp3FilePath);
                    }
                }
                catch (Exception ex)
                {
                    // Conversion errors are reported at debug level and do not stop the
                    // transcription step that follows.
                    clsHelper.ShowMessage("An error occurred during MP3 conversion: " + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                    ExceptionLogger.Log("An error occurred during MP3 conversion.", ex, clsHelper.MessageDisplayLevel.Error);
                }

                // Transcribe the audio.
                ExceptionLogger.Log("Starting Whisper transcription...", null, clsHelper.MessageDisplayLevel.Info);
                // The configured special words are passed along with the audio path and the
                // cancellation token.
                clsHelper.rowText = await _objHelOpenAI.AudioToText(inputFilePath, cts.Token, clsHelper.defaultSpecialWords);
                ExceptionLogger.Log("Whisper output received (raw): " + clsHelper.rowText, null, clsHelper.MessageDisplayLevel.Info);

                // Text Refinement
                string t = clsHelper.rowText.ToLower().Trim();

                // 1. Repeat Hallucination Filter Integration
                bool _tmp_isRepeating = clsHelper.CheckDictionaryMatchPercent(clsHelper.rowText);
                // Text flagged by the dictionary check is dropped before any other filter runs.
                ExceptionLogger.Log($"Dictionary Check Result: {_tmp_isRepeating}", null, clsHelper.MessageDisplayLevel.Debug);
                if (_tmp_isRepeating)
                {
                    // The quick-recording flag is cleared in both repeat filters before the UI
                    // resets.
                    clsHelper._IsQuickRecording = false;
                    ResetUIAfterTranscription();
                    return string.Empty;
                }

                // 2. Prompt Repeat Detection
                bool _tmp_isPromptRepeating = clsHelper.CheckPromptMatchPercent(clsHelper.rowText);
                ExceptionLogger.Log($"Prompt Phrase Check: {_tmp_isPromptRepeating}", null, clsHelper.MessageDisplayLevel.Debug);
                if (_tmp_isPromptRepeating)
                {
                    clsHelper._IsQuickRecording = false;
                    ResetUIAfterTranscription();
                    return string.Empty;
                }

                // 3. Silence Hallucination Check
                string[] noSpeechPhrase = clsHelper.defaultExcludeWords.ToLower().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();

                // Exclude words are comma-separated, lowercased and trimmed, and only an exact
                // match of the whole transcript counts. For example, "Thank you., Bye" gives
                // ["thank you.", "bye"], so a transcript of " Bye " becomes "bye" and is dropped.
                // The two fixed phrases match as substrings anywhere in the text.
                if (noSpeechPhrase.Contains(t) || t.Contains("it seems like your message might be incomplete. could you please provide more context") ||
                t.Contains("how can i assist you today?") || string.IsNullOrWhiteSpace(t))
                {
                    ResetUIAfterTranscription();
                    return string.Empty;
                }

                ExceptionLogger.Log("Transcription Passed All Filters ✔ Returning Text", null, clsHelper.MessageDisplayLevel.Info);
                // The raw text is returned, not the lowercased, trimmed copy used only for
                // matching.
                return clsHelper.rowText;
            }
            catch (Exception ex)
            {
                // Any failure resets the UI and returns an empty string, which the caller shows as
                // no voice detected.
                clsHelper.ShowMessage("An error occurred during transcription" + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("An error occurred during transcription", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "TranscribeAndPaste", ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString(), "TranscribeAndPaste: An error occurred during transcription.");
                ResetUIAfterTranscription();
                return string.Empty;
            }
        }

        /// <summary>
        /// Convert the WAV file to MP3 format, apply gain, trim silence, and handle empty audio.
        /// </summary>
        private async Task<(bool Success, bool HasSound)> ConvertWavToMp3(string wavFilePath, string mp3FilePath)
        {
            // Rejects a missing or tiny WAV file, then encodes it chunk by chunk with optional
            // gain. Gaps are then cut out, the result is rejected if too small, and the duration
            // is recorded. Success is true only when every step completes.
            if (!File.Exists(wavFilePath))
            {
                ExceptionLogger.Log("WAV file not found: " + wavFilePath, null, clsHelper.MessageDisplayLevel.Error);
                return (false, false);
            }

            // File size Check
            if (new FileInfo(wavFilePath).Length < 1000)
            {
                clsHelper.ShowMessage("The recorded audio is not clear.", clsHelper.MessageDisplayLevel.Warning, 5);
                ExceptionLogger.Log("WAV file too small or empty", null, clsHelper.MessageDisplayLevel.Error);
                return (false, false);
            }

            bool success = false;

            using (var waveFileReader = new WaveFileReader(wavFilePath))
            {

                // The MP3 bitrate is 128 kbps when the realtime sample rate setting is 48000, and
                // 64 kbps otherwise.
                using (var lameEncoder = new LameMP3FileWriter(mp3FilePath, waveFileReader.WaveFormat, clsHelper.defaultRealtimeSampleRate == 48000 ? 128 : 64))
                {
                    // The buffer holds SampleRate × 4 bytes. For 48000 Hz 16-bit mono that is
                    // 192000 bytes, about two seconds per read.
                    var buffer = new byte[waveFileReader.WaveFormat.SampleRate * 4];
                    int bytesRead;

                    while ((bytesRead = waveFileReader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // 1. Apply Gain
                        if (clsHelper.defaultAudioGainLevel > 1)
                        {
                            // Gain is applied only for levels above 1, so a level of 1 or less
                            // leaves samples unchanged.
                            ApplyGain(buffer, bytesRead, clsHelper.defaultAudioGainLevel);
                        }

                        // DOUBLE CHECK SILENCE
                        if (IsMostlySilent(audioRmsList))
                        {
                            // The check reads audioRmsList from the capture, not the current
                            // buffer, so it gives the same answer on every pass. A silent take
                            // returns before any chunk is encoded.
                            ExceptionLogger.Log("Processed audio is still silent.", null, clsHelper.MessageDisplayLevel.Debug);
                            return (false, false);
                        }

                        lameEncoder.Write(buffer, 0, bytesRead);
                    }
                }
            }

            // Gap removal rewrites the MP3 in place, so the size and duration checks below measure
            // the trimmed file.
            ApplyVadAndRemoveGaps(mp3FilePath);

            // A file of 2000 bytes or less after trimming, for example when every frame was below
            // the voice level, is reported as unclear.
            if (new FileInfo(mp3FilePath).Length <= 2000)
            {
                clsHelper.ShowMessage("The recorded audio is not clear.", clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Error compressed to MP3", null, clsHelper.MessageDisplayLevel.Error);
                return (false, false);
            }

            using (var reader = new Mp3FileReader(mp3FilePath))
            {
                // The duration is truncated to whole seconds, so 7.9 s is stored as 7.
                clsHelper.mp3AudioProcess = (int)reader.TotalTime.TotalSeconds;
            }

            success = true;
            return (success, true);
        }

        /// <summary>Scales each 16-bit sample by the gain, clamped to the sample range.</summary>
        private static void ApplyGain(byte[] buffer, int bytesRead, float gain)
        {
            // Stepping by two with i + 1 < bytesRead skips a trailing odd byte. Each sample is
            // read and written back little-endian. For example, 20000 × 2 = 40000 clamps to 32767.
            for (int i = 0; i + 1 < bytesRead; i += 2)
            {
                int sample = (int)(BitConverter.ToInt16(buffer, i) * gain);
                sample = Math.Clamp(sample, short.MinValue, short.MaxValue);
                buffer[i] = (byte)sample;
                buffer[i + 1] = (byte)(sample >> 8);
            }
        }

        /// <summary>
        /// Drops the silent stretches of the MP3 (20 ms frames whose RMS stays under the 0.005
        /// voice level of IsMostlySilent) and writes the rest back to the same file.
        /// </summary>
        private static void ApplyVadAndRemoveGaps(string mp3Path)
        {
            // Path.ChangeExtension turns "rec.mp3" into "rec.voiced.mp3", so the trimmed copy is
            // written beside the original.
            string voicedPath = Path.ChangeExtension(mp3Path, ".voiced.mp3");
            using (var reader = new AudioFileReader(mp3Path))
            using (var writer = new LameMP3FileWriter(voicedPath, reader.WaveFormat, clsHelper.defaultRealtimeSampleRate == 48000 ? 128 : 64))
            {
                // One frame is SampleRate / 50 samples per channel, which is 20 ms. At 48000 Hz
                // mono that is 960 floats, copied as 3840 bytes.
                var frame = new float[reader.WaveFormat.SampleRate / 50 * reader.WaveFormat.Channels];
                var bytes = new byte[frame.Length * 4];
                int read;
                while ((read = reader.Read(frame, 0, frame.Length)) > 0)
                {
                    double sumSquares = 0;
                    for (int i = 0; i < read; i++)
                        sumSquares += frame[i] * frame[i];
                    // Frames under 0.005 RMS are skipped and the rest are written back to back, so
                    // pauses are removed rather than shortened.
                    if (Math.Sqrt(sumSquares / read) < 0.005)
                        continue;
                    Buffer.BlockCopy(frame, 0, bytes, 0, read * 4);
                    writer.Write(bytes, 0, read * 4);
                }
            }
            // The move happens after both using blocks have closed the files, then replaces the
            // original MP3 with the trimmed one.
            File.Move(voicedPath, mp3Path, true);
        }

        /// <summary>The WASAPI endpoint recordings resolve for this WaveIn device (its saved name first).</summary>
        private static IEnumerable<MMDevice> BuildWasapiMicCandidates(int micIndex)
        {
            // A device that cannot be resolved yields an empty sequence, which makes
            // TryStartWasapiRecording return false.
            var device = WasapiVoiceCapture.ResolveDevice(micIndex);
            return device == null ? Array.Empty<MMDevice>() : new[] { device };
        }

        private void ResetUIAfterTranscription()
        {
            // Clears the waveform and RMS list and hides the result and loader, leaving the stop
            // button shown so the user can record again.
            Opacity = 1;
            waveformControl.Clear();
            audioRmsList.Clear();
            btnStopRecording.Visibility = Visibility.Visible;
            btnRecording.Visibility = Visibility.Hidden;
            btnRefinedText.Visibility = Visibility.Hidden;
            btnLoader.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Deletes the output file if exists.
        /// </summary>
        private void DeleteOutputFileIfExists()
        {
            // Deletes whichever file inputFilePath names, which may be the MP3 or the raw WAV
            // file. A failed delete is only logged.
            if (File.Exists(inputFilePath))
            {
                try { File.Delete(inputFilePath); }
                catch (Exception ex) { ExceptionLogger.Log("Failed to delete output file.", ex, clsHelper.MessageDisplayLevel.Error); }
            }
        }

        private void ChekFilesize(string mp3File)
        {
            FileInfo fileInfo = new FileInfo(mp3File);

            if (!fileInfo.Exists)
                return;

            long fileSizeBytes = fileInfo.Length; // Size in bytes
            // Size is bytes / 1024. For example, 26,000,000 bytes is about 25390.63 KB, which is
            // over the 25000 limit.
            double fileSizeKB = fileSizeBytes / 1024.0; // Convert to KB
            // Check if the file size exceeds 25MB
            if (fileSizeKB > 25000)
            {
                clsHelper.ShowMessage($"File size is too large ({fileSizeKB:F2} KB). Please upload a smaller file.", clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log($"File size is too large ({fileSizeKB:F2} KB). Please upload a smaller file.", null, clsHelper.MessageDisplayLevel.Error);
                return;
            }
            clsHelper.ShowMessage($"File size:({fileSizeKB:F2} KB)", clsHelper.MessageDisplayLevel.Debug, 5);
            ExceptionLogger.Log($"File size:({fileSizeKB:F2} KB)", null, clsHelper.MessageDisplayLevel.Error);
        }

        /// <summary>
        /// Check NetWork Error code.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private bool IsNetworkError(string text)
        {
            // Returns true when the text contains either of the two marker sequences.
            return text.Contains("φ3φ") || text.Contains("φ4φ");
        }

        private void Timer_Tick(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a worker thread, so the checks are marshalled
            // to the UI dispatcher. The inner Invoke calls then run directly, since they are
            // already on that thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The take is stopped once the stopwatch reaches 60 seconds. Later ticks are
                // harmless because StopRecording's guard ignores them and the stopped stopwatch no
                // longer updates the label.
                if (stopwatch.Elapsed >= TimeSpan.FromSeconds(60))
                    Dispatcher.Invoke(() => StopRecording());
                if (stopwatch.IsRunning)
                    Dispatcher.Invoke(() => UpdateTimerLabel());
            });
        }

        private void UpdateTimerLabel()
        {
            // Only minutes and seconds are formatted. Hours would be dropped, but the 60-second
            // stop keeps takes far below that.
            TimeSpan elapsedTime = stopwatch.Elapsed + elapsedOffset;
            // With the one-second offset, a take stopped at exactly 60 seconds displays 01:01.
            string formattedTime = $"{elapsedTime.Minutes:00}:{elapsedTime.Seconds:00}";

            // Check if update is needed
            if (txtRecordingTimer.Dispatcher.CheckAccess())
            {
                txtRecordingTimer.Text = formattedTime;
            }
            else
            {
                txtRecordingTimer.Dispatcher.Invoke(() =>
                {
                    txtRecordingTimer.Text = formattedTime;
                });
            }
        }

        private void btnStopRecording_Click(object sender, MouseButtonEventArgs e)
        {
            StopRecording();
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // The setting is saved without waiting, so the button styles update before the save
            // completes.
            IsSpellingGrammarSettingComplete = true;
            SaveSettingAsync();
            UpdateButtonStyles();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            // Same sequence as the Yes handler with the flag cleared.
            IsSpellingGrammarSettingComplete = false;
            SaveSettingAsync();
            UpdateButtonStyles();
        }

        private void UpdateButtonStyles()
        {
            // The selected option gets the first background and the other button gets the second.
            // Both keep white text.
            if (IsSpellingGrammarSettingComplete)
            {
                btnYes.Background = new SolidColorBrush(Color.FromRgb(0x26, 0x29, 0x2a));
                btnYes.Foreground = System.Windows.Media.Brushes.White;
                btnNo.Background = new SolidColorBrush(Color.FromRgb(0x19, 0x19, 0x19));
                btnNo.Foreground = System.Windows.Media.Brushes.White;
            }
            else
            {
                btnNo.Background = new SolidColorBrush(Color.FromRgb(0x26, 0x29, 0x2a));
                btnNo.Foreground = System.Windows.Media.Brushes.White;
                btnYes.Background = new SolidColorBrush(Color.FromRgb(0x19, 0x19, 0x19));
                btnYes.Foreground = System.Windows.Media.Brushes.White;
            }
        }

        /// <summary>
        /// Saves the spelling check setting to the user configuration.
        /// </summary>
        private async void SaveSettingAsync()
        {
            try
            {
                // The flag is saved as "True" or "False" under the SpellingCheck key, and a
                // failure only shows a warning.
                await FendaNo.Helper.APIHelper.SaveUserConfig(IsSpellingGrammarSettingComplete.ToString(), "SpellingCheck");
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage($"{ex.Message}", clsHelper.MessageDisplayLevel.Warning, 5);
            }
        }

        private void frmSetupWizard_Closed(object sender, EventArgs e)
        {
            // These shared flags are reset so other windows stop treating the wizard as open.
            clsHelper.isSetupWizardOpen = false;
            clsHelper.setupWizardAllowRecordingHotkey = false;
            clsHelper.setupWizardCurrentPageIndex = -1;

            // Bring the quick-record dock back (setup wizard runs with main window hidden).
            try
            {
                // An open record window is preferred. The prewarmed instance is used only when
                // none is open.
                frmRecord? _overlay = Application.Current.Windows.OfType<frmRecord>().FirstOrDefault()
                    ?? frmRecord.PrewarmedInstance;
                if (_overlay != null)
                {
                    _overlay.ResetWizardTestRecording();
                    // The overlay is shown at zero opacity and made visible only after its
                    // position is restored, so it never appears at its old position.
                    _overlay.Opacity = 0;
                    _overlay.Show();
                    _overlay.Topmost = true;
                    _overlay.RestoreConfiguredPosition();
                    _overlay.Opacity = 1;
                    _overlay.ShowQuickRecordingHintTooltip(4);
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("frmSetupWizard_Closed overlay restore failed", ex, clsHelper.MessageDisplayLevel.Warning);
            }

            // Unsubscribe from layout events emitted by the XAML visual tree.
            if (OnboardingVideoClipHost != null)
            {
                // The handler is removed only when the host exists, which avoids a null reference
                // during teardown.
                OnboardingVideoClipHost.SizeChanged -= OnboardingVideoClipHost_SizeChanged;
            }

            // Unsubscribe from window events.
            Loaded -= Window_Load;
            // The window removes its own Loaded and Closed handlers here, so its handlers are not
            // run again.
            Closed -= frmSetupWizard_Closed;

            StopMicLevelMonitoring();

            // Microphone level monitoring and device watching are stopped before the capture is
            // released.
            StopMicDeviceWatch();

            // Video playback holds handles until detached; ensure release before GC.
            try
            {
                OnboardingHeroVideo?.Stop();
                // Any error while stopping or detaching the video is ignored, so the rest of the
                // cleanup still runs.
                OnboardingHeroVideo.Source = null;
            }
            catch
            {
                // ignore
            }

            // Clean up audio resources
            DisposeWaveIn();

            // Explicit GC to promptly release discarded resources.
            GC.Collect();
            // Waiting for finalizers after Collect lets finalizers of discarded media and audio
            // objects run before the handler returns.
            GC.WaitForPendingFinalizers();
        }

        private void brdrTranslator_Click(object sender, MouseButtonEventArgs e)
        {
            // The border click forwards to the translator button's handler with the same
            // arguments.
            btnTranslator_Click(sender, e);
        }

        private void brdrTranscriber_Click(object sender, MouseButtonEventArgs e)
        {
            // The border click forwards to the transcriber button's handler with the same
            // arguments.
            btnTranscriber_Click(sender, e);
        }
    }
}
