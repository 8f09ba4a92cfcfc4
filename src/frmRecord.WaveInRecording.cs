/*
 * Captures microphone audio into a WAV file, raising its gain chunk by chunk, and once capture
 * ends sends the file to transcription and delivers the text. StartWaveInRecording creates the
 * capture device and, when none is open, the file writer under waveLock, then subscribes
 * WaveIn_DataAvailable and WaveIn_RecordingStopped. Those handlers run on the capture thread and
 * are coordinated through the shared isStopping, isDisposed and isPausing flags. A pause disposes
 * only the device, so a resume appends to the same file; a stop or device loss goes through
 * FinalizeStop, which picks a transcription path on the UI thread. ExecuteWhisperAsync wraps the
 * upload with token refresh and backoff, and CopyPasteAndAlert applies the dictionary, pastes
 * through the clipboard and shows the result.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Oauth2.v2;
using Google.Apis.Services;
using NAudio.Wave;
using FendaNo.Control;
using NAudio.Lame;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Threading;
using FendaNo.Helper;
using static FendaNo.clsHelper;
using Key = System.Windows.Input.Key;
using Path = System.IO.Path;
using Application = System.Windows.Application;
using System.Threading.Channels;
using System.Net.WebSockets;

namespace FendaNo
{
    public partial class frmRecord : Window
    {
        // Start recording an audio file
        public Task StartWaveInRecording(bool isResume = false)
        {
            // The method runs synchronously, so the returned task is already completed, or faulted
            // with any startup exception, when the caller receives it.
            var tcs = new TaskCompletionSource<bool>();

            try
            {
                ExceptionLogger.Log("Recording initialization started.", null, MessageDisplayLevel.Info);

                // Clears both flags first, so the data handler stops skipping chunks and
                // DisposeWaveIn can run again after an earlier stop.
                isStopping = false;
                isDisposed = false;
                // An open device means capture is already running, so a repeated call reports
                // success without opening a second device.
                if (waveIn != null)
                {
                    tcs.SetResult(true);
                    return tcs.Task;
                }

                // A fresh start releases the previous audio, picks new file names and clears the
                // RMS history. A resume keeps the writer so the new data extends the same file.
                if (!isResume)
                {
                    CleanupAudio();
                    GenerateUniqueAudioFileNames();
                    ExceptionLogger.Log("Unique audio file generated: " + _audioFilePath, null, MessageDisplayLevel.Info);
                    audioRmsList.Clear();
                }
                else
                {
                    // On restart, do NOT call CleanupAudio() — just dispose the
                    // old WaveIn; keep waveWriter so new data appends to the same WAV file.
                    CleanupWaveInOnly();
                }

                // Pin to the user's mic choice (if any)
                int captureIdx = clsHelper.ResolveCaptureDeviceIndex();
                // Uses 16-bit mono at the rate PickSupportedCaptureRate chooses for the device,
                // asked for 16000 Hz first. The gain loop in WaveIn_DataAvailable depends on these
                // two-byte samples.
                var format = new WaveFormat(clsHelper.PickSupportedCaptureRate(captureIdx, 16000), 16, 1); // 16bit, mono

                // 80ms callbacks
                lock (waveLock)
                {
                    // At 16000 Hz, 16-bit mono, an 80 ms buffer gives about 16000 × 0.08 × 2 =
                    // 2560 bytes per DataAvailable callback.
                    waveIn = new WaveInEvent
                    {
                        DeviceNumber = captureIdx,
                        WaveFormat = format,
                        BufferMilliseconds = 80
                    };

                    // Reuse the same WaveFileWriter when resuming (don't create a second one)
                    if (waveWriter == null)
                    {
                        // New names are generated here, so _audioFilePath names the file this
                        // writer actually opens, even if it was set earlier in this call.
                        GenerateUniqueAudioFileNames();
                        waveWriter = new WaveFileWriter(_audioFilePath, waveIn.WaveFormat);
                        // Speech-level stats reset only when a new file is opened, so a resumed
                        // session keeps counting from before the pause.
                        _speechLevels.Reset();
                    }

                    // set handler AFTER assigning waveWriter to avoid race
                    waveIn.DataAvailable += WaveIn_DataAvailable;
                    // Both handlers are attached inside the lock and after the writer exists, so
                    // the first callback already finds a writer.
                    waveIn.RecordingStopped += WaveIn_RecordingStopped;
                }

                // Recording starts outside the lock. From here on, callbacks arrive on NAudio's
                // capture thread.
                waveIn.StartRecording();

                // Start sound and stopwatch on UI thread
                Dispatcher.BeginInvoke(() =>
                {
                    // Runs on the UI thread at Send priority. The stopwatch and timer restart on a
                    // resume too, so the elapsed display counts from zero again.
                    if (clsHelper.defaultRecordStartSound)
                    {
                        try { FendaNo.Helper.AudioManager.Play("start"); }
                        catch { /* sound is best-effort */ }
                    }

                    stopwatch.Reset();
                    stopwatch.Start();
                    timer.Start();
                }, DispatcherPriority.Send);
                
                // The microphone check runs only on a fresh start, on a pool thread so it does not
                // hold up this method. CancelAction is sent back to the UI thread when the check
                // returns true.
                if (!isResume)
                {
                    // Do NOT await
                    _ = Task.Run(() =>
                    {
                        bool isOn = CheckMicrophoneStatus();

                        if (isOn) Dispatcher.Invoke(() => CancelAction());
                    });
                }

                ExceptionLogger.Log("Recording started successfully.", null, MessageDisplayLevel.Info);

                // A normal recording starts here on a pool thread; the watchdog timer must be made
                // on the UI thread, whose dispatcher runs it.
                Dispatcher.BeginInvoke(new Action(EnsureDeviceWatcherStarted));

                tcs.SetResult(true);
            }
            catch (Exception ex)
            {
                // Startup failure releases whatever was opened and faults the returned task
                // instead of throwing.
                DisposeWaveIn();
                tcs.SetException(ex);
            }

            return tcs.Task;
        }

        /// <summary>Dispose ONLY the WaveIn (keep the WaveFileWriter). Thread-safe via <c>waveLock</c>.</summary>
        private void CleanupWaveInOnly()
        {
            // Handlers are removed before Dispose, so no further callbacks reach this form. The
            // writer is left open so a resumed capture appends to it.
            lock (waveLock)
            {
                if (waveIn != null)
                {
                    waveIn.DataAvailable -= WaveIn_DataAvailable;
                    waveIn.RecordingStopped -= WaveIn_RecordingStopped;
                    waveIn.Dispose();
                    waveIn = null;
                }
            }
        }

        // Plays the recording-start chime once per armed session
        private void FireStartSoundIfArmed()
        {
            // The lock makes the test-and-clear atomic, so only one callback plays the chime for
            // each time the flag is armed. It is called on each data chunk, so the chime follows
            // the first audio that actually arrives.
            lock (_startSoundGate)
            {
                if (!_pendingStartSound)
                    return;
                _pendingStartSound = false;
            }

            Dispatcher.BeginInvoke(() =>
            {
                try { FendaNo.Helper.AudioManager.Play("start"); }
                catch { /* sound is best-effort */ }
            }, DispatcherPriority.Send);
        }

        private void WaveIn_DataAvailable(object? sender, WaveInEventArgs e)
        {
            // The timestamp is stored before any check, so even skipped chunks show that the
            // device is still delivering. Interlocked keeps the 64-bit write whole across threads.
            Interlocked.Exchange(ref _lastCaptureFrameTicks, DateTime.UtcNow.Ticks);

            // A local copy keeps the writer from turning null between the check and the write if a
            // stop clears the field. Disposal after the copy is handled by the
            // ObjectDisposedException catch.
            var writer = waveWriter;
            if (isDisposed || isStopping || waveIn == null || writer == null)
            {
                ExceptionLogger.Log("Recording skipped: disposed, stopping, or uninitialized writer.", null, MessageDisplayLevel.Info);
                return;
            }

            FireStartSoundIfArmed();

            try
            {
                // The level is measured before the gain is applied, so _speechLevels holds the
                // real mic level. The second measurement, after the boost, drives the on-screen
                // waveforms.
                AnalyzePcm16Chunk(e.Buffer, e.BytesRecorded, out float rawLevel, out float _);
                _speechLevels.Add(rawLevel);

                // Apply gain boost to each 16-bit sample, clamped to the valid range
                for (int i = 0; i < e.BytesRecorded; i += 2)
                {
                    // Joins a little-endian sample and casts it to short to keep the sign. For
                    // example, bytes 0x00,0x40 give 16384; with a GainBoost of 2.5 that is 40960,
                    // which is clamped to 32767 and written back as 0xFF,0x7F.
                    int sample = (int)((short)(e.Buffer[i] | e.Buffer[i + 1] << 8) * GainBoost);
                    if (sample > 32767)
                        sample = 32767;
                    else if (sample < -32768)
                        sample = -32768;

                    // The boosted sample overwrites the buffer in place, so the writer and the
                    // second level measurement both see the amplified audio.
                    e.Buffer[i] = (byte)(sample & 0xFF);
                    e.Buffer[i + 1] = (byte)((sample >> 8) & 0xFF);
                }

                // Only BytesRecorded is written, because the buffer can be longer than the data in
                // this callback.
                writer.Write(e.Buffer, 0, e.BytesRecorded);

                AnalyzePcm16Chunk(e.Buffer, e.BytesRecorded, out float boostedLevel, out float _);
                _normalWave?.Feed(boostedLevel);
                _quickWave?.Feed(boostedLevel);
            }
            catch (NAudio.MmException ex)
            {
                // A device error ends the session. StopRecording is posted to the dispatcher
                // because this handler runs on the capture thread.
                ShowMessage("WaveIn_DataAvailable NAudio error: " + ex.Message, MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("WaveIn_DataAvailable NAudio error", ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "WaveIn_DataAvailable", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "NAudio data error");
                Application.Current.Dispatcher.BeginInvoke(() => { StopRecording(); });
            }
            catch (ObjectDisposedException)
            {
                // A stop can dispose the writer between the local copy and Write. That is logged
                // as info only, and no stop is issued.
                ExceptionLogger.Log("WaveIn_DataAvailable: writer disposed mid-write (benign stop race)", null, MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                ShowMessage("WaveIn_DataAvailable exception: " + ex.Message, MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("WaveIn_DataAvailable exception", ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "WaveIn_DataAvailable", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "WaveIn_DataAvailable NAudio error");
            }
        }

        private void WaveIn_RecordingStopped(object? sender, StoppedEventArgs e)
        {
            ExceptionLogger.Log("Recording stopped event started.", null, MessageDisplayLevel.Info);
            try
            {
                // Pause path: closes only the device, clears the flag and returns before
                // finalizing, so the WAV stays open for a resume.
                if (isPausing)
                {
                    isPausing = false;
                    CleanupWaveInOnly();
                    ExceptionLogger.Log("Recording paused. Skipping CleanupAudio().", null, MessageDisplayLevel.Info);
                    return;
                }

                // Mic lost while recording → finalize whatever was captured
                if (e?.Exception != null && !isStopping)
                {
                    ExceptionLogger.Log("[MIC] File-path mic lost mid-recording (" + e.Exception.Message + ") → finalizing partial", e.Exception, MessageDisplayLevel.Warning);
                    try { ShowMessage("Microphone disconnected. Recording stopped.", MessageDisplayLevel.Error, 5); }
                    catch { }
                }

                // User stops and device losses both end here.
                FinalizeStop();
            }
            catch (Exception)
            {
            }
        }

        private void FinalizeStop()
        {
            ExceptionLogger.Log("\n[WHISPER-FLOW] ▶ STEP 3: FINALIZE — WAV file ready, choosing transcribe path", null, MessageDisplayLevel.Info);
            try
            {
                // The flags are reset in finally so the next recording can start even if cleanup
                // throws. That exception still leaves this method.
                CleanupAudio();
            }
            finally
            {
                isStopping = false;
                isDisposed = false;
            }

            // Invoke returns once the async lambda reaches its first await. The Task is not
            // awaited, so transcription continues on the UI thread after FinalizeStop returns.
            Dispatcher.Invoke<Task>(async () =>
            {
                Opacity = 1d;

                // Checked only when the setting is on and the file exists. ContainsHumanVoice runs
                // only after IsBlankAudio has judged the file blank. Audio that is blank and shows
                // no voice at 0.008 is dropped without an upload.
                if (clsHelper.defaultLocalBlankDetectionFile
                    && File.Exists(_audioFilePath)
                    && AudioTools.IsBlankAudio(_audioFilePath, VOICE_PEAK_THRESHOLD)
                    && !AudioTools.ContainsHumanVoice(_audioFilePath, 0.008f))
                {
                    ExceptionLogger.Log("[WHISPER-FLOW] Raw WAV blank audio detected immediately → skipping transcription/conversion", null, MessageDisplayLevel.Warning);
                    ResetAfterNoAudio("No audio detected. Tap to try again");
                    return;
                }

                // Routing order: a quick or long-press recording first, then a selected prompt,
                // then the default prompt. When isRestarting is set, neither non-quick path runs
                // and this branch does nothing further.
                if (IsProcessing)
                {
                    if (_longPressReported || clsHelper._IsQuickRecording)
                    {
                        ExceptionLogger.Log("[WHISPER-FLOW] Routing to QuickTranscribeAndPaste (quick recording)", null, MessageDisplayLevel.Info);
                        await QuickTranscribeAndPaste();
                        return;
                    }

                    if (!isRestarting && _selectedPromptId != -1)
                    {
                        ExceptionLogger.Log("[WHISPER-FLOW] Routing to TranscribeAndPaste (selected prompt)", null, MessageDisplayLevel.Info);
                        await TranscribeAndPasteSelectedPrompt(_selectedPromptId);
                    }
                    else if (!isRestarting)
                    {
                        ExceptionLogger.Log("[WHISPER-FLOW] Routing to TranscribeAndPaste (default prompt)", null, MessageDisplayLevel.Info);
                        await TranscribeAndPaste();
                    }
                }
                else
                {
                    // Reached when the session is no longer processing. The captured audio is left
                    // untranscribed, and the UI is reset with an error message.
                    ExceptionLogger.Log($"[WHISPER-FLOW] FinalizeStop reached with IsProcessing=false (recordingState={recordingState}, quickRecordingState={quickRecordingState}) — captured audio was NOT transcribed", null, MessageDisplayLevel.Warning);
                    ResetUIAfterTranscription();
                    ShowMessage("Couldn't process the recording. Please try again.", MessageDisplayLevel.Error, 5);
                }
            });
        }

        private void GenerateUniqueAudioFileNames()
        {
            try
            {
                if (!Directory.Exists(_strTempFolder))
                {
                    Directory.CreateDirectory(_strTempFolder);
                    ExceptionLogger.Log("Temporary folder created fro audio file.", null, MessageDisplayLevel.Info);
                }

                // Names are unique only to the millisecond of local time. The WAV and MP3 share
                // one base name so they pair up.
                string baseName = $"audio_{DateTime.Now:yyyyMMdd_HHmmss_fff}";
                _audioFilePath = Path.Combine(_strTempFolder, baseName + ".wav");
                _mp3FilePath = Path.Combine(_strTempFolder, baseName + ".mp3");
            }
            catch (Exception ex)
            {
                // On failure the earlier path fields stay as they were.
                ShowMessage("Failed to generate unique audio file names." + ex.Message, MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Failed to generate unique audio file names.", ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "GenerateUniqueAudioFileNames", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "Failed to generate unique audio file names");
            }
        }

        private void DisposeWaveIn()
        {
            lock (waveLock)
            {
                // The flag guards against disposing twice and is cleared only by
                // StartWaveInRecording. It is set before the work, so a disposal that fails is not
                // retried.
                if (isDisposed)
                    return;

                isDisposed = true;

                try
                {
                    // The writer is flushed and closed before the device, so the WAV header is
                    // completed. Any exception skips the remaining steps in this try.
                    waveWriter?.Flush();
                    waveWriter?.Dispose();
                    waveWriter = null;

                    if (waveIn != null)
                    {
                        waveIn.DataAvailable -= WaveIn_DataAvailable;
                        waveIn.RecordingStopped -= WaveIn_RecordingStopped;
                        waveIn.Dispose();
                        waveIn = null;
                        ExceptionLogger.Log("WaveIn disposed.", null, MessageDisplayLevel.Info);
                    }
                }
                catch (NAudio.MmException ex)
                {
                    ShowMessage("DisposeWaveIn: NAudio.MmException: " + ex.Message, MessageDisplayLevel.Error, 5);
                    ExceptionLogger.Log("An unexpected error occurred while processing your recording.", ex, MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "DisposeWaveIn", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "NAudio disposal exception");
                }
                catch (AccessViolationException ex)
                {
                    ShowMessage("DisposeWaveIn: AccessViolationException swallowing: " + ex.Message, MessageDisplayLevel.Error, 5);
                    ExceptionLogger.Log("An unexpected error occurred while processing your recording.", ex, MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "DisposeWaveIn", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "AccessViolationException during disposal");
                }
                catch (Exception ex)
                {
                    // The generic failure path turns the cancel, options and prompt buttons back
                    // on so the user can act again.
                    btnCancel.IsEnabled = true;
                    btnCancel.Opacity = 1d;
                    btnOptions.IsEnabled = true;
                    btnOptions.Opacity = 1d;
                    btnPrompt.IsEnabled = true;
                    btnPrompt.Opacity = 1d;
                    ShowMessage("An error occurred while releasing audio resources." + ex.Message, MessageDisplayLevel.Error, 5);
                    ExceptionLogger.Log("An unexpected error occurred while  releasing audio resources.", ex, MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "DisposeWaveIn", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An error occurred while releasing audio resources.");
                }
            }
        }

        private void LogSpeechLevels(string source, string text)
        {
            try
            {
                // Keeps at most 40 characters plus an ellipsis. A null text throws inside the try
                // and is logged as a warning.
                string preview = text.Length > 40 ? text.Substring(0, 40) + "…" : text;
                ExceptionLogger.Log($"[SPEECH-LEVELS] {source} {_speechLevels} | dictOnly={clsHelper.IsDictionaryOnlyText(text)} fullEcho={clsHelper.CheckDictionaryMatchPercent(text)} | textLen={text.Length} text=\"{preview}\"", null, MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[SPEECH-LEVELS] log failed", ex, MessageDisplayLevel.Warning);
            }
        }

        private async Task<WhisperResult> ExecuteWhisperAsync(int promptId, string inputFilePath, CancellationToken token, string logPrefix)
        {
            // Allow 3 retries (exponential backoff + token refresh on 401)
            const int maxRetries = 3;


            // Attempts run from 0 to 3, so the body runs up to four times. The Unauthorized case
            // makes one extra upload within its iteration.
            for (int attempt = 0; attempt <= maxRetries; attempt++)
            {
                token.ThrowIfCancellationRequested();

                // The token is checked before every attempt. If EnsureFreshTokenAsync returns
                // false, the method returns Unauthorized without uploading.
                string jwt = await clsHelper.EnsureFreshTokenAsync("whisper") ? clsHelper.defaultJWTToken : null;
                RefreshBalanceIndicator();
                if (string.IsNullOrEmpty(jwt))
                {
                    return new WhisperResult
                    {
                        IsSuccess = false,
                        FailureType = WhisperFailureType.Unauthorized,
                        ErrorMessage = "No credentials available"
                    };
                }

                var result = await TranscribeAudioFileAsync(logPrefix, promptId, inputFilePath, token);

                if (result.IsSuccess)
                    return result;




                switch (result.FailureType)
                {


                    // These failure types leave the switch and fall through to the backoff and
                    // another attempt. Cancellation of the token itself ends the loop at the top
                    // through ThrowIfCancellationRequested.
                    case WhisperFailureType.Network:
                    case WhisperFailureType.Unknown:
                    case WhisperFailureType.Cancelled:
                        break;

                    // token expired →
                    // invalidate cache → fresh token → immediate retry
                    case WhisperFailureType.Unauthorized:
                        // Unauthorized gets one token refresh and one immediate re-upload, and
                        // that result is returned either way, so this case never reaches the
                        // backoff. On the last attempt it returns without refreshing.
                        if (attempt >= maxRetries)
                            return result;

                        await clsHelper.RefreshJwtAtDayStartAsync("whisper-401");
                        RefreshBalanceIndicator();
                        jwt = await clsHelper.EnsureFreshTokenAsync("whisper") ? clsHelper.defaultJWTToken : null;
                        if (string.IsNullOrEmpty(jwt))
                            return result;
                        result = await TranscribeAudioFileAsync(logPrefix, promptId, inputFilePath, token);
                        ExceptionLogger.Log($"[WHISPER-FLOW] Whisper attempt {attempt + 1} failed ({result.FailureType}: {result.ErrorMessage}) — token refreshed, retrying", null, MessageDisplayLevel.Info);

                        if (result.IsSuccess)
                            return result;

                        // still unauthorized → something else is wrong, hard fail
                        return result;

                    // Every other failure type is returned at once.
                    default:
                        // 400, 404, 429, 403, etc — don't retry
                        ExceptionLogger.Log($"[WHISPER-FLOW] Whisper attempt {attempt + 1} failed ({result.FailureType}: {result.ErrorMessage}) — hard fail, not retrying", null, MessageDisplayLevel.Info);
                        return result;
                }

                // Exponential backoff with jitter: 500ms → 1s → 2s
                // jitter (500–1500ms) prevents burst storms when
                // Render resumes from a spin-down pause. Honors cancellation.
                if (attempt < maxRetries)
                {
                    // The wait is 500 × 2^attempt ms plus a jitter of 500 to 1499 ms. For example,
                    // attempt 0 waits about 1000 to 1999 ms and attempt 2 about 2500 to 3499 ms.
                    // The logged figure draws its own jitter, so it only approximates the real
                    // wait.
                    ExceptionLogger.Log($"[WHISPER-FLOW] Whisper attempt {attempt + 1} failed ({result.FailureType}: {result.ErrorMessage}) — retrying in ~{(500 * Math.Pow(2, attempt)) + (double)Random.Shared.Next(500, 1500)}ms", null, MessageDisplayLevel.Info);
                    double baseDelay = 500 * Math.Pow(2, attempt);
                    int jitter = Random.Shared.Next(500, 1500);
                    // Passing the token makes cancellation during the wait throw out of this
                    // method.
                    await Task.Delay((int)(baseDelay + jitter), token);
                }
            }

            // Reached only when the last attempt ends in a retryable type, because attempt 3 skips
            // the delay and the loop ends.
            return new WhisperResult
            {
                IsSuccess = false,
                FailureType = WhisperFailureType.Unknown,
                ErrorMessage = "Whisper failed after retries"
            };
        }

        /// <summary>
        /// Clears the upload state and reports NetworkConnectivity without contacting the service.
        /// </summary>
        private WhisperResult OfflineWhisperResult()
        {
            ResetUploadfile();
            return new WhisperResult
            {
                IsSuccess = false,
                FailureType = WhisperFailureType.NetworkConnectivity,
                ErrorMessage = "Check your internet connection!"
            };
        }

        // Applies the user dictionary to the raw and refined text and returns the distinct changes made
        private List<DictionaryChange> ApplyDictionaryCheck(ref string refinedText, ref string rawText)
        {
            // The stored transcript check is used once and cleared, and it counts only if its Text
            // still equals the raw text.
            DictionaryResult? transcriptCheck = _dictTranscriptCheck;
            _dictTranscriptCheck = null;

            bool transcriptMatches = transcriptCheck != null && transcriptCheck.Text == rawText;
            bool sameText = refinedText == rawText;

            DictionaryResult rawCheck = DictionaryStore.Check(rawText);
            // When refined equals raw, the raw result is reused instead of a second lookup.
            DictionaryResult refinedCheck = sameText ? rawCheck : DictionaryStore.Check(refinedText);
            // An empty refined text falls back to the raw result, the same choice
            // CopyPasteAndAlert makes for the text it pastes.
            DictionaryResult finalCheck = string.IsNullOrEmpty(refinedText) ? rawCheck : refinedCheck;

            // The shared copies are updated only while they still hold the exact text passed in.
            if (clsHelper.rowText == rawText)
                clsHelper.rowText = rawCheck.Text;
            if (clsHelper.refineText == refinedText)
                clsHelper.refineText = refinedCheck.Text;

            rawText = rawCheck.Text;
            refinedText = refinedCheck.Text;

            IEnumerable<DictionaryChange> earlierChanges = transcriptMatches
                ? transcriptCheck!.Changes
                : Enumerable.Empty<DictionaryChange>();

            // Earlier changes come first and duplicates by (From, To) keep the first. For example,
            // earlier [a→b] and final [a→b, c→d] give [a→b, c→d].
            return earlierChanges
                .Concat(finalCheck.Changes)
                .GroupBy(c => (c.From, c.To))
                .Select(g => g.First())
                .ToList();
        }

        private async Task CopyPasteAndAlert(string refinedText, string rawText, int promptId, string promptTitle, string promptText = "")
        {
            // Both strings are replaced through ref, so the alert below shows the corrected text.
            List<DictionaryChange> dictChanges = ApplyDictionaryCheck(ref refinedText, ref rawText);
            string finalText = string.IsNullOrEmpty(refinedText) ? rawText : refinedText;

            // Setup wizard shortcut-preview page shows the text instead of pasting it
            if (clsHelper.isSetupWizardOpen && clsHelper.setupWizardCurrentPageIndex == 3)
            {
                // On that setup wizard page the text goes to the preview and the method returns
                // before the cancel check, the clipboard and tracking.
                frmSetupWizard.PushShortcutPreviewDictationText(finalText?.Trim());
                return;
            }

            // Cancellation is checked here, again inside the worker, and after pasting, so a late
            // cancel still suppresses the alert.
            if (_processingCancelled)
            {
                ExceptionLogger.Log("[PASTE-TRACE] Skipped — processing was cancelled by the user; result discarded, staying on re-upload", null, MessageDisplayLevel.Info);
                return;
            }

            // A trailing space separates back-to-back dictations, so "Hello" becomes "Hello ".
            // Empty or whitespace-only text is left as is.
            if (!string.IsNullOrWhiteSpace(finalText) && !finalText.EndsWith(" "))
                finalText += " ";

            ExceptionLogger.Log($"[PASTE-TRACE] CopyPasteAndAlert ENTER | prompt='{promptTitle}' | textLen={finalText?.Length ?? 0} | refinedLen={refinedText?.Length ?? 0}", null, MessageDisplayLevel.Info);

            // Clipboard work runs off the UI thread. The result is true only when an auto-paste
            // was tried and did not fail.
            bool pasted = await Task.Run(() =>
            {
                try
                {
                    if (_processingCancelled)
                        return false;

                    var sw = Stopwatch.StartNew();
                    // The user's clipboard is saved before it is overwritten so it can be put back
                    // after the paste.
                    System.Windows.Forms.IDataObject clipboardSnapshot = ClipboardHelper.SnapshotClipboard();
                    long snapshotMs = sw.ElapsedMilliseconds;

                    ClipboardHelper.CopyText(finalText);
                    long copyMs = sw.ElapsedMilliseconds;

                    bool didPaste = false;
                    bool editableFocus = ClipboardHelper.IsCursorWindow();
                    long detectMs = sw.ElapsedMilliseconds;

                    ExceptionLogger.Log($"[MSG-DIAG] CopyPasteAndAlert decision: defaultAutoPaste={clsHelper.defaultAutoPaste} editableFocus={editableFocus} → pasted={clsHelper.defaultAutoPaste & editableFocus}", null, MessageDisplayLevel.Info);

                    long pasteMs = detectMs;
                    long restoreMs = detectMs;

                    if (clsHelper.defaultAutoPaste && editableFocus)
                    {
                        ClipboardHelper.PasteOutcome outcome = ClipboardHelper.PasteTextOutcome();
                        pasteMs = sw.ElapsedMilliseconds;
                        // Any outcome but Failed counts as pasted. The clipboard is restored only
                        // on Pasted, so other outcomes leave the dictated text on it.
                        didPaste = outcome != ClipboardHelper.PasteOutcome.Failed;

                        if (outcome == ClipboardHelper.PasteOutcome.Pasted)
                            ClipboardHelper.RestoreClipboard(clipboardSnapshot);

                        restoreMs = sw.ElapsedMilliseconds;

                        if (didPaste)
                        {
                            string appName = GetForegroundAppName();
                            int wordCount = CountWords(finalText);
                            Mixpanel?.TrackTextDeliveryCompletedAsync(appName, wordCount);

                            // First and second insertions are each tracked once. The saved flags
                            // make later calls skip them.
                            if (!HasInsertedFirstText())
                            {
                                Mixpanel?.TrackFirstTextInsertedAsync(appName);
                                SaveFirstTextInserted();
                            }
                            else if (!HasInsertedSecondText())
                            {
                                Mixpanel?.TrackSecondTextInsertedAsync(appName);
                                SaveSecondTextInserted();
                            }
                        }
                    }

                    // Word count and clip length are read on the worker before posting, so the UI
                    // callback uses this dictation's values.
                    int dictatedWords = CountWords(finalText);
                    double clipSeconds = clsHelper.LastClipSeconds;
                    Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                    {
                        if (!clsHelper.EvaluateUsageAfterDictation())
                            clsHelper.MaybeShowValueReceipt(dictatedWords, clipSeconds);
                        RefreshBalanceIndicator();
                    });

                    // Each figure is the difference between two cumulative stopwatch readings.
                    // Without a paste, the paste and restore figures are 0 because both readings
                    // stay at detectMs.
                    ExceptionLogger.Log($"[WS-PASTE-TIMING] snapshot={snapshotMs}ms | copy={copyMs - snapshotMs}ms | cursorDetect={detectMs - copyMs}ms | paste={pasteMs - detectMs}ms | restore={restoreMs - pasteMs}ms | total={sw.ElapsedMilliseconds}ms", null, MessageDisplayLevel.Info);
                    return didPaste;
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log("[CopyPasteAndAlert] off-thread paste failed", ex, MessageDisplayLevel.Warning);
                    return false;
                }
            });

            // Record stop→paste and press→paste latency for the debug session
            try
            {
                // Latency is recorded only when a stop time and a debug session exist. Resetting
                // the stop time limits it to one record per stop. Any failure here is ignored.
                if (_stopPressedAtUtc != default(DateTime) && !string.IsNullOrEmpty(_wsDebugSessionId))
                {
                    var meta = new Dictionary<string, object>
                    {
                        { "stop_to_paste_done_ms", (long)(DateTime.UtcNow - _stopPressedAtUtc).TotalMilliseconds }
                    };
                    if (_recordingStartedAt != default(DateTime))
                        meta["press_to_paste_done_ms"] = (long)(DateTime.UtcNow - _recordingStartedAt).TotalMilliseconds;

                    WsDebugStore.SetRequestMeta(_wsDebugSessionId, meta);
                    _stopPressedAtUtc = default(DateTime);
                }
            }
            catch { }

            // A cancel with no paste shows no alert. If the paste already happened, the alert
            // still appears.
            if (_processingCancelled && !pasted)
            {
                ExceptionLogger.Log("[PASTE-TRACE] Cancelled before paste — no alert window", null, MessageDisplayLevel.Info);
                return;
            }

            // The alert and the dictionary card have separate try blocks so a failure in one does
            // not hide the other. The card is skipped while the setup wizard is open.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    AlertWithText(refinedText, rawText, promptId, promptTitle, promptText, AlertType.Info, pasted);
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log("[CopyPasteAndAlert] AlertWithText failed", ex, MessageDisplayLevel.Warning);
                }

                try
                {
                    if (!clsHelper.isSetupWizardOpen)
                        DictionaryCheckCard.ShowFor(finalText, dictChanges);
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log("[DICT-CARD] Show failed", ex, MessageDisplayLevel.Warning);
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// async void: callers cannot await it and continue as soon as the first await is reached.
        /// </summary>
        private async void ResetAfterNoAudio(string tooltipMessage = "No audio detected. Tap to try again")
        {
            _micStopRequested = false;
            Mixpanel?.TrackTranscriptionFailedAsync("no_audio");

            // Explain a muted or very quiet mic instead of the generic message
            if (tooltipMessage.StartsWith("No audio", StringComparison.OrdinalIgnoreCase) && TryGetCaptureMicLevel(out bool isMuted, out float volume))
            {
                // Only applies to "No audio" messages when the mic level can be read. Muted or a
                // volume of 0.0001 or less gives the muted hint; otherwise a volume below
                // LowMicVolumeScalar gives the low-volume hint.
                if (isMuted || volume < LowMicVolumeScalar)
                {
                    tooltipMessage = isMuted || volume <= 0.0001f
                        ? "Mic is muted or its volume is 0 — raise it in Windows Sound → Input, then try again."
                        : "Mic volume is very low — raise it in Windows Sound → Input.";
                }
            }

            // Flags, UI state and the WAV file are cleared before the delays, so a new recording
            // is not blocked while the hint waits.
            clsHelper._IsQuickRecording = false;
            _isNormalRecording = false;
            ResetUIAfterTranscription();
            DeleteOutputFileIfExists(_audioFilePath);

            // Let layout and rendering settle before showing the tooltip
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            await Task.Delay(50);

            // The setup wizard's shortcut page shows its own hint instead of the tooltip.
            if (clsHelper.isSetupWizardOpen && clsHelper.setupWizardCurrentPageIndex == 3)
                frmSetupWizard.SetShortcutPreviewHint("No audio detected — hold the shortcut and speak again.");
            else
                ShowTooltip(tooltipMessage, GridQuickRecMic, 3, true);

            // Logged at Error level even when the message is a mic-volume hint.
            ExceptionLogger.Log(tooltipMessage, null, MessageDisplayLevel.Error);
        }

        private void ApplyResult(WhisperResult result)
        {
            // Copies the result into shared fields. ApplyDictionaryCheck later updates rowText and
            // refineText only while they still match the text it is given.
            clsHelper.rowText = result.RawText;
            clsHelper.refineText = result.RefinedText;
            clsHelper.whisperAPIProcess = result.WhisperTime;
            clsHelper.chatComplitionAPIProcess = result.CompletionTime;
        }

    }
}
