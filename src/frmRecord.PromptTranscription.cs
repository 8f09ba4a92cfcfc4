/*
 * Runs the dictation path that applies a chosen prompt. It looks up the prompt in the shared
 * prompt list, prepares the recorded audio on a worker thread and, when enabled, rejects blank
 * audio. It then sends the file and prompt id to the transcription call, pastes the returned text
 * and records usage metrics. State is shared through static clsHelper fields (the step stopwatch,
 * timing figures, result texts) and window fields such as cts, inputFilePath, _isNormalRecording
 * and _selectedPromptId. Each failure branch resets the UI through one of the reset helpers and
 * returns.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using FendaNo.Helper;
using FendaNo.Model;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for frmRecord.xaml
    /// </summary>
    public partial class frmRecord : Window
    {
        #region Common Transcription/Pasting Process
        /// <summary>
        /// Transcribes the recorded audio with the selected prompt and pastes the result into the focused application.
        /// </summary>
        /// <param name="promptId">Id of the prompt applied to the transcription.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        public async Task TranscribeAndPasteSelectedPrompt(int promptId)
        {
            try
            {
                string finalAudio;
                // An unknown promptId returns silently before any stopwatch, token or UI change,
                // so nothing needs undoing.
                UserPromptViewModel prompt = clsHelper.objUserPromptList.FirstOrDefault(n => n.Id == promptId);
                if (prompt == null)
                {
                    return;
                }

                ExceptionLogger.Log("\n[WHISPER-FLOW] ▶ STEP 4: TRANSCRIBE (prompt='" + prompt.PromptTitle + "') — preparing audio", null, clsHelper.MessageDisplayLevel.Info);
                // The connection warm-up and a fresh CancellationTokenSource are set up before
                // audio preparation; cts is replaced on each call, and the token checked later
                // comes from this instance.
                APIHelper.WarmConnection("file-upload");
                this.cts = new CancellationTokenSource();
                // The shared stopwatch times audio preparation; on the success path it is stopped,
                // read into mp3AudioProcess and reset below.
                clsHelper.stopwatchStep.Start();

                // Audio file processing
                finalAudio = await Task.Run(() => PrepareAudioFileForNormalRec());
                if (string.IsNullOrEmpty(finalAudio))
                {
                    this.ResetAfterNoAudio("No audio detected. Tap to try again");
                    return;
                }

                // The && short-circuits, so when local blank detection is switched off
                // IsBlankAudio never runs and the audio counts as non-blank.
                bool isBlank = clsHelper.defaultLocalBlankDetectionFile && await Task.Run(() => AudioTools.IsBlankAudio(finalAudio));
                if (isBlank)
                {
                    _isNormalRecording = false;
                    ResetUIAfterTranscription();
                    DeleteOutputFileIfExists(frmRecord._audioFilePath);
                    clsHelper.stopwatchStep.Stop();
                    clsHelper.stopwatchStep.Reset();
                    // The two empty dispatcher calls at Loaded and then Render priority, plus a 50
                    // ms delay, let the UI reset finish layout and drawing before the tooltip is
                    // attached to GridQuickRecMic.
                    await this.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
                    await this.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
                    await Task.Delay(50);
                    ShowTooltip("No audio detected. Tap to try again", GridQuickRecMic, 3, true);
                    ExceptionLogger.Log("Blank audio..._isNormalRecording = false" + Environment.NewLine, null, clsHelper.MessageDisplayLevel.Warning);
                    return;
                }

                clsHelper.stopwatchStep.Stop();
                TimeSpan elapsedAudioProcess = clsHelper.stopwatchStep.Elapsed;
                // Elapsed time is stored as fractional seconds, e.g. 1.25 s of preparation becomes
                // 1.25 in mp3AudioProcess.
                clsHelper.mp3AudioProcess = elapsedAudioProcess.TotalSeconds;
                clsHelper.stopwatchStep.Reset();

                // Assign inputfile path 
                inputFilePath = finalAudio;
                // The processing tooltip is shown on the UI thread, and awaited, before the upload
                // starts.
                await this.Dispatcher.InvokeAsync(() => ShowProcessingTooltip(), DispatcherPriority.Loaded);

                ExceptionLogger.Log($"\n[WHISPER-FLOW] ▶ STEP 5: SENDING TO WHISPER API (file={inputFilePath}, prompt='{prompt.PromptTitle}')", null, clsHelper.MessageDisplayLevel.Info);
                CancellationToken token = this.cts.Token;
                // The token is captured once, so the same instance is passed to the call and
                // checked after it returns.
                WhisperResult result = await ExecuteWhisperAsync(prompt.Id, inputFilePath, token, "[Prompt recording]");

                // Handle API errors
                if (result == null || !result.IsSuccess)
                {
                    // When result itself is null, result?.FailureType is null, matches no case and
                    // falls to the default branch, which resets for re-upload.
                    switch (result?.FailureType)
                    {
                        case clsHelper.WhisperFailureType.InvalidAudio:
                            ResetAfterNoAudio("No audio detected. Tap to try again");
                            return;
                        case clsHelper.WhisperFailureType.DictionaryEcho:
                            ResetAfterNoAudio("Didn't catch that clearly — please try again");
                            return;
                        case clsHelper.WhisperFailureType.NetworkConnectivity:
                            ShowTooltip("Check your internet connection!", GridNormalRecExpandedTray, 4, true);
                            ResetUploadfile();
                            return;
                        // Exhausted subscriptions clear both recording flags and return to the
                        // post-transcription UI instead of calling ResetUploadfile.
                        case clsHelper.WhisperFailureType.SubscriptionExhausted:
                            clsHelper._IsQuickRecording = false;
                            _isNormalRecording = false;
                            ResetUIAfterTranscription();
                            return;
                        // Cancelled, network and timeout failures are handled the same way as the
                        // default branch, through ResetUploadfile.
                        case clsHelper.WhisperFailureType.Cancelled:
                        case clsHelper.WhisperFailureType.Network:
                        case clsHelper.WhisperFailureType.Timeout:
                            ResetUploadfile();
                            return;
                        default:
                            ResetUploadfile();
                            return;
                    }
                }

                // A successful result is still discarded if cancellation arrived through the token
                // or the _processingCancelled flag, so no text is pasted after the user cancelled.
                if (token.IsCancellationRequested || _processingCancelled)
                {
                    ExceptionLogger.Log("[Prompt recording] Cancelled — result discarded, no paste; staying on re-upload.", null, clsHelper.MessageDisplayLevel.Info);
                    ResetUploadfile();
                    return;
                }

                ExceptionLogger.Log("\n[WHISPER-FLOW] ▶ STEP 6: PASTING TRANSCRIBED TEXT (prompt='" + prompt.PromptTitle + "')", null, clsHelper.MessageDisplayLevel.Info);
                ApplyResult(result);
                // CopyPasteAndAlert is given the shared refineText and rowText fields, read after
                // ApplyResult has been handed the result.
                await CopyPasteAndAlert(clsHelper.refineText, clsHelper.rowText, prompt.Id, prompt.PromptTitle, "");

                // Metrics run in their own try, so an analytics failure is only logged as a
                // warning and cannot skip the UI reset and log saving that follow.
                try
                {
                    // Duration is rounded to whole seconds, e.g. 12.6 s becomes 13. The word count
                    // uses refineText, falling back to rowText when refineText is null or empty.
                    int durationSeconds = (int)Math.Round(clsHelper.getAudioDurationInSeconds(frmRecord._audioFilePath));
                    TrackDictationSuccessMetrics(durationSeconds, CountWords(string.IsNullOrEmpty(clsHelper.refineText) ? clsHelper.rowText : clsHelper.refineText));
                    Mixpanel?.TrackPromptUsedAsync(prompt?.PromptTitle ?? "custom");
                    Mixpanel?.TrackDictationPromptAppliedAsync(prompt?.Id ?? 0, prompt?.PromptTitle ?? "custom");
                    // A null toggle is treated as an empty string, so the comparison cannot throw;
                    // "Translate" matches in any letter case.
                    if ((clsHelper.defaultAPIToggle ?? "").Equals("Translate", StringComparison.OrdinalIgnoreCase))
                    {
                        Mixpanel?.TrackTranslationUsedAsync("audio", "translated");
                    }
                }
                catch (Exception trackEx)
                {
                    ExceptionLogger.Log("[Mixpanel] middleware prompt post-paste track failed: " + trackEx.Message, null, clsHelper.MessageDisplayLevel.Warning);
                }

                this.ResetUIAfterTranscription();
                this.SaveApiLogs();
                // Setting _selectedPromptId to -1 clears the selection only after a completed
                // paste; the early returns above leave it untouched.
                _selectedPromptId = -1;
                ExceptionLogger.Log("\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n[WHISPER-FLOW] ✅ COMPLETE (prompt='" + prompt.PromptTitle + "')\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation and timeout exceptions reset for re-upload, while any other
                // exception resets the post-transcription UI instead. Each writes a local log line
                // and a LogData record holding the inner exception text, or the message when there
                // is none, plus the stack trace.
                ResetUploadfile();
                ExceptionLogger.Log("[Selected Prompt recording] Transcription cancelled by user.", null, clsHelper.MessageDisplayLevel.Info);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "PromptIdTranscribeAndPaste", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "[Selected Prompt recording] Transcription cancelled by user.");
            }
            catch (TimeoutException ex)
            {
                ResetUploadfile();
                ExceptionLogger.Log("[Selected Prompt recording] Transcription timed out.", ex, clsHelper.MessageDisplayLevel.Warning);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "PromptIdTranscribeAndPaste", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "[Selected Prompt recording] Transcription timed out.");
            }
            catch (Exception ex)
            {
                this.ResetUIAfterTranscription();
                ExceptionLogger.Log("[Selected Prompt recording] Whisper API error.", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "PromptIdTranscribeAndPaste", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An error occurred while [Selected Prompt recording] transcription.");
            }
        }
        #endregion
    }
}
