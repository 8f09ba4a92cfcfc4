/*
 * Turns a finished quick recording into pasted text. The two recorded file paths are reduced to
 * one prepared file off the UI thread, optionally checked locally for silence, then sent to the
 * Whisper call with a fresh cancellation token. A failed result is mapped by its failure type to a
 * message and a UI reset. A successful one is still dropped if the user cancelled meanwhile;
 * otherwise it is applied, pasted, counted in metrics and saved to the API logs. Cancellation and
 * timeouts return to the re-upload state, while other exceptions reset the tray.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Identity.Client;
using FendaNo.Helper;
using FendaNo.Model;

namespace FendaNo
{
    public partial class frmRecord : Window
    {
        private async Task QuickTranscribeAndPaste()
        {
            // Passed unchanged as 0 to CopyPasteAndAlert; the word count for metrics is computed
            // separately from the text.
            int wordCount = 0;
            try
            {
                ExceptionLogger.Log("\n[WHISPER-FLOW] ▶ STEP 4: TRANSCRIBE (quick recording) — preparing audio", null, clsHelper.MessageDisplayLevel.Info);
                APIHelper.WarmConnection("file-upload");
                // A new token source is made for each call; its token goes to the Whisper request
                // and to the cancel check after it.
                cts = new CancellationTokenSource();
                // stopwatchStep times only audio preparation; it is stopped and reset both on the
                // blank-audio path and after preparation succeeds.
                clsHelper.stopwatchStep.Start();
                // -----------------------------------------Step: PrepareFinalAudioForTranscription-----------------------//
                string finalAudio = await Task.Run(() => PreparedAudioFile(frmRecord._audioFilePath, frmRecord._mp3FilePath));
                // A null or empty prepared path means no usable audio, so nothing is sent.
                if (string.IsNullOrEmpty(finalAudio))
                {
                    // ✅ Blank audio → quick red message on the record tray, then auto-retry message
                    ResetAfterNoAudio("No audio detected. Tap to try again");
                    return;
                }

                if (clsHelper.defaultLocalBlankDetectionFile)
                {
                    // The optional local silence check runs off the UI thread; on a blank result
                    // the recorded file at _audioFilePath is deleted and nothing is sent.
                    bool blankDetected = await Task.Run(() => AudioTools.IsBlankAudio(finalAudio));
                    if (blankDetected)
                    {
                        clsHelper._IsQuickRecording = false;


                        // ✅ Reset UI after blank audio
                        ResetUIAfterTranscription();

                        // Ensure temp output file is removed
                        DeleteOutputFileIfExists(_audioFilePath);

                        // ✅ Reset step timer
                        clsHelper.stopwatchStep.Stop();
                        clsHelper.stopwatchStep.Reset();
                        // ✅ Let the dispatcher settle
                        await Dispatcher.InvokeAsync(() =>
                        {
                        }, System.Windows.Threading.DispatcherPriority.Loaded);

                        // With the empty Loaded-priority call above, this empty Render-priority
                        // call waits until queued dispatcher work at those priorities has run;
                        // with the delay that follows, the reset tray is drawn before the tooltip
                        // appears over GridQuickRecMic.
                        await Dispatcher.InvokeAsync(() =>
                        {
                        }, System.Windows.Threading.DispatcherPriority.Render);

                        await Task.Delay(50);
                        // ✅ Friendly message: red tray, then auto-retry
                        ShowTooltip("No audio detected. Tap to try again", GridQuickRecMic, 3, true);
                        ExceptionLogger.Log("Blank audio..._isNormalRecording = false" + Environment.NewLine, null, clsHelper.MessageDisplayLevel.Warning);
                        return;
                    }
                }
                clsHelper.stopwatchStep.Stop();
                TimeSpan timeTaken = clsHelper.stopwatchStep.Elapsed;
                // Example: 1.8 s of preparation stores 1.8 in mp3AudioProcess before the stopwatch
                // is reset.
                clsHelper.mp3AudioProcess = timeTaken.TotalSeconds;
                clsHelper.stopwatchStep.Reset();
                inputFilePath = finalAudio;

                await Dispatcher.BeginInvoke(new Action(() =>
                {
                    ShowTooltip("Processing audio", MicIconLoaderAnimContainer);
                }), System.Windows.Threading.DispatcherPriority.Render);

                // -------------------------------Step 2: SUBMIT TO WHISPER----------------------------------//   
                ExceptionLogger.Log($"\n[WHISPER-FLOW] ▶ STEP 5: SENDING TO WHISPER API (file={inputFilePath}, quick recording)", null, clsHelper.MessageDisplayLevel.Info);
                var whisperToken = cts.Token;
                var whisperResult = await ExecuteWhisperAsync(clsHelper.defaultPromptId, inputFilePath, whisperToken, "[Quick recording]");
                // No-audio is transient (shorten → retry), not fatal like an API error.
                if (whisperResult is null || !whisperResult.IsSuccess)
                {
                    // A null result is handled as a failure with no type, which lands in the
                    // default branch and shows the plain re-upload mic.
                    var failureType = whisperResult?.FailureType;

                    // Show friendly per-failure message where applicable; everything else
                    // falls through to the plain re-upload mic.
                    switch (failureType)
                    {
                        // Silent audio and transcriptions that only echo the dictionary get a
                        // retry message rather than an error.
                        case clsHelper.WhisperFailureType.InvalidAudio:
                            ResetAfterNoAudio("No audio detected. Tap to try again");
                            break;
                        case clsHelper.WhisperFailureType.DictionaryEcho:
                            ResetAfterNoAudio("Didn't catch that clearly — please try again");
                            break;
                        case clsHelper.WhisperFailureType.NetworkConnectivity:
                            {
                                // Connectivity loss shows a four-second red toast on the expanded
                                // normal tray before returning to the re-upload state.
                                this.ShowTooltip("Check your internet connection!", this.GridNormalRecExpandedTray, 4, true);
                                ExceptionLogger.Log("Check your internet connection!", null, clsHelper.MessageDisplayLevel.Error);
                                this.ResetUploadfile();
                                break;
                            }
                        // An exhausted subscription clears both recording flags and resets the
                        // tray without offering re-upload.
                        case clsHelper.WhisperFailureType.SubscriptionExhausted:
                            // Only make sure no stale normal-dictation flag lingers.
                            clsHelper._IsQuickRecording = false;
                            _isNormalRecording = false;
                            ResetUIAfterTranscription();
                            break;
                        case clsHelper.WhisperFailureType.Cancelled:
                        case clsHelper.WhisperFailureType.Network:
                        case clsHelper.WhisperFailureType.Timeout:
                            this.ResetUploadfile();    // no red tray toast — direct retry
                            break;
                        default:
                            this.ResetUploadfile();    // plain re-upload mic (ApiError or unknown)
                            break;
                    }
                    return;
                }

                // Transcription finished, but the user tapped 'Cancel Processing' while the
                // network round-trip was in flight. Discard the result — no paste, no history
                // save, no success toast — and resume showing the re-upload prompt, the same
                // way a user-cancel pass summary or a no-audio/API-error path does.
                if (whisperToken.IsCancellationRequested || _processingCancelled)
                {
                    ExceptionLogger.Log("[Quick recording] Cancelled — result discarded, no paste; staying on re-upload.", null, clsHelper.MessageDisplayLevel.Info);
                    ResetUploadfile();
                    return;
                }

                // -----------------------------------------Step: Clipborad and paste--------------------------------//
                ExceptionLogger.Log("\n[WHISPER-FLOW] ▶ STEP 6: PASTING TRANSCRIBED TEXT (quick recording)", null, clsHelper.MessageDisplayLevel.Info);
                // ApplyResult comes before the paste, which then reads clsHelper.refineText and
                // clsHelper.rowText.
                ApplyResult(whisperResult);
                CopyPasteAndAlert(clsHelper.refineText, clsHelper.rowText, wordCount, "", "");
                try
                {
                    // Metrics run in their own try block, so a tracking failure is logged as a
                    // warning and the tray reset and log save below still happen.
                    int durationSeconds = (int)Math.Round(clsHelper.getAudioDurationInSeconds(_audioFilePath));
                    // Duration is rounded to whole seconds, 4.6 s giving 5; words are counted in
                    // the refined text when it is non-empty, else in the raw text.
                    TrackDictationSuccessMetrics(durationSeconds, CountWords(!string.IsNullOrEmpty(clsHelper.refineText) ? clsHelper.refineText : clsHelper.rowText));
                    // A null prompt is tracked as "default", but the prompt-applied event fires
                    // only for a non-blank prompt.
                    Mixpanel?.TrackPromptUsedAsync(clsHelper.defaultPrompt ?? "default");
                    if (!string.IsNullOrWhiteSpace(clsHelper.defaultPrompt))
                        Mixpanel?.TrackDictationPromptAppliedAsync(0, clsHelper.defaultPrompt);
                    // A null toggle is read as an empty string, so translation is tracked only for
                    // a case-insensitive "Translate".
                    if ((clsHelper.defaultAPIToggle ?? "").Equals("Translate", StringComparison.OrdinalIgnoreCase))
                        Mixpanel?.TrackTranslationUsedAsync("audio", "translated");
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log($"[Mixpanel] middleware quick post-paste track failed: {ex.Message}", null, clsHelper.MessageDisplayLevel.Warning);
                }
                ResetUIAfterTranscription();
                SaveApiLogs();
                ExceptionLogger.Log("\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n[WHISPER-FLOW] ✅ COMPLETE (quick recording path)\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (OperationCanceledException ex) // user tapped 'Cancel Processing' mid-network-call
            {
                // Cancellation, like the timeout below, goes back to the re-upload state through
                // ResetUploadfile; any other exception resets the tray instead.
                ResetUploadfile();
                ExceptionLogger.Log("[Quick recording] Transcription cancelled by user.", null, clsHelper.MessageDisplayLevel.Info);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, $"{nameof(QuickTranscribeAndPaste)}", $"{ex.InnerException?.ToString() ?? ex.Message}\nStackTrace:\n{ex.StackTrace}", "[Quick recording] Transcription cancelled by user.");
            }
            catch (TimeoutException ex)
            {
                // ✅ UI cleanup
                ResetUploadfile();
                // ✅ Log and notify user
                ExceptionLogger.Log("[Quick recording] Transcription timed out.", ex, clsHelper.MessageDisplayLevel.Warning);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, $"{nameof(QuickTranscribeAndPaste)}", $"{ex.InnerException?.ToString() ?? ex.Message}\nStackTrace:\n{ex.StackTrace}", "[Quick recording] Transcription timed out.");
            }
            catch (Exception ex)
            {
                // ✅ UI cleanup
                ResetUIAfterTranscription();

                // ✅ Log and inform the user
                ExceptionLogger.Log("[Quick recording] Whisper API error.", ex, clsHelper.MessageDisplayLevel.Error);
                // All three handlers send the inner exception or message plus stack trace to
                // LogData, each with its own label.
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, $"{nameof(QuickTranscribeAndPaste)}", $"{ex.InnerException?.ToString() ?? ex.Message}\nStackTrace:\n{ex.StackTrace}", "An error occurred while Quick recording transcription.");
            }
        }
    }
}
