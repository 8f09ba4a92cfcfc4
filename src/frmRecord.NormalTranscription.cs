using NAudio.Lame;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FendaNo.Helper;
using FendaNo.Model;
using static FendaNo.clsHelper;

namespace FendaNo
{
    public partial class frmRecord
    {
        #region Normal Recording — Transcribe & Paste

        /// <summary>
        /// Prepares the recorded audio and runs the Whisper transcription flow
        /// with the default prompt.
        ///
        /// Step order (all sequential):
        ///   4. Prepare audio   (read wav, encode mp3)
        ///   5. Send API request → receive transcribed text
        ///   6. Copy to clipboard → select text → paste at cursor
        /// </summary>
        private async Task TranscribeAndPaste()
        {
            try
            {
                ExceptionLogger.Log(
                    $"\n[WHISPER-FLOW] ▶ STEP 4: TRANSCRIBE (default prompt) — preparing audio",
                    null, MessageDisplayLevel.Info);

                // Avoid TLS cert fetch + connect handshake on the first real request.
                APIHelper.WarmConnection("file-upload");

                cts = new CancellationTokenSource();
                clsHelper.stopwatchStep.Start();

                // Step 4 — read + encode audio off the UI thread
                string finalAudio = await Task.Run(() => PrepareAudioFileForNormalRec());
                if (string.IsNullOrEmpty(finalAudio))
                {
                    ExceptionLogger.Log(
                        "[WHISPER-FLOW] Audio prep returned empty → no-audio path",
                        null, MessageDisplayLevel.Warning);
                    ResetAfterNoAudio("No audio detected. Tap to try again");
                    return;
                }

                // Local VAD: skip the API round-trip if there is no speech in the audio.
                bool blankResult = defaultLocalBlankDetectionFile
                    ? await Task.Run(() => AudioTools.IsBlankAudio(finalAudio))
                    : false;

                if (blankResult)
                {
                    ExceptionLogger.Log(
                        "[WHISPER-FLOW] Blank audio detected → skipping API call",
                        null, MessageDisplayLevel.Warning);
                    _isNormalRecording = false;
                    ResetUIAfterTranscription();
                    DeleteOutputFileIfExists(_audioFilePath);
                    // Reset the step timer
                    clsHelper.stopwatchStep.Stop();
                    clsHelper.stopwatchStep.Reset();
                    // Let the UI settle before showing the tooltip.
                    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
                    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    await Task.Delay(50);
                    ShowTooltip("No audio detected. Tap to try again", GridQuickRecMic, 3, true);
                    return;
                }

                clsHelper.stopwatchStep.Stop();
                // Elapsed is read after Stop and before Reset; Reset zeroes it, so swapping these
                // lines would record 0 in mp3AudioProcess. The blank-audio path above resets
                // without recording, so only prepared audio that goes on to the API gets an
                // audio-process time.
                TimeSpan elapsed = clsHelper.stopwatchStep.Elapsed;
                clsHelper.mp3AudioProcess = elapsed.TotalSeconds;
                clsHelper.stopwatchStep.Reset();

                inputFilePath = finalAudio;
                ExceptionLogger.Log(
                    $"\n[WHISPER-FLOW] ▶ STEP 5: SENDING TO WHISPER API (file={inputFilePath})",
                    null, MessageDisplayLevel.Info);

                // Show processing spinner/tooltip before API
                await Dispatcher.InvokeAsync(() => ShowProcessingTooltip(), System.Windows.Threading.DispatcherPriority.Loaded);

                // The token is captured once, so the post-call check below tests this request's
                // source even if cts is later replaced by another flow.
                var apiCancelToken = cts.Token;

                // Step 5/6 — API call with the default prompt (no prompt refinement)
                WhisperResult result = await ExecuteWhisperAsync(
                    defaultPromptId, inputFilePath, apiCancelToken,
                    logPrefix: "[Normal recording]");

                if (result == null || !result.IsSuccess)
                {
                    // A null result falls to the default branch, since result?.FailureType is null
                    // and no case matches null.
                    switch (result?.FailureType)
                    {
                        case WhisperFailureType.InvalidAudio:
                            ResetAfterNoAudio("No audio detected. Tap to try again");
                            break;
                        case WhisperFailureType.DictionaryEcho:
                            ResetAfterNoAudio("Didn't catch that clearly — please try again");
                            break;
                        case WhisperFailureType.NetworkConnectivity:
                            clsHelper.ShowMessage("Check your internet connection!",
                                clsHelper.MessageDisplayLevel.Error, 5);
                            ResetUploadfile();
                            break;
                        case WhisperFailureType.SubscriptionExhausted:
                            // ExecuteWhisperAsync already surfaced the usage message; skip
                            // the error snackbar.
                            _IsQuickRecording = false;
                            _isNormalRecording = false;
                            ResetUIAfterTranscription();
                            break;
                        case WhisperFailureType.Cancelled:
                        case WhisperFailureType.Network:
                        case WhisperFailureType.Timeout:
                            ResetUploadfile();
                            break;
                        default:
                            // Unknown failure type or null result — reset for retry.
                            ResetUploadfile();
                            break;
                    }
                    return;
                }

                // A successful result can still arrive after the user cancelled, because the HTTP
                // reply may already be in flight. Checking both the token and _processingCancelled
                // here keeps a cancelled dictation from pasting text.
                if (apiCancelToken.IsCancellationRequested || _processingCancelled)
                {
                    ExceptionLogger.Log(
                        "[Normal recording] Cancelled — result discarded, no paste; staying on re-upload.",
                        null, MessageDisplayLevel.Info);
                    ResetUploadfile();
                    return;
                }

                ExceptionLogger.Log(
                    "\n[WHISPER-FLOW] ▶ STEP 6: PASTING TRANSCRIBED TEXT (default prompt)",
                    null, MessageDisplayLevel.Info);
                ApplyResult(result);
                // The attachment count of 0 and the empty strings mark the default-prompt path.
                // The prompt path passes the attachment count taken before the API call and the
                // prompt title instead.
                CopyPasteAndAlert(clsHelper.refineText, clsHelper.rowText, 0, "", "");

                // Mixpanel
                try
                {
                    // Duration is read from _audioFilePath, the recording, not from inputFilePath,
                    // which may be the encoded file. Math.Round then truncation gives whole
                    // seconds, e.g. 4.6 s becomes 5.
                    int audioSeconds = (int)Math.Round(clsHelper.getAudioDurationInSeconds(_audioFilePath));
                    // The refined text is counted when present, otherwise the raw transcription,
                    // so the word count matches what was pasted.
                    var textToCount = !string.IsNullOrEmpty(clsHelper.refineText) ? clsHelper.refineText : clsHelper.rowText;
                    TrackDictationSuccessMetrics(audioSeconds, CountWords(textToCount));

                    // Feature usage: which prompt and translation ran on this dictation.
                    Mixpanel?.TrackPromptUsedAsync(clsHelper.defaultPrompt ?? "default");
                    if (!string.IsNullOrWhiteSpace(clsHelper.defaultPrompt))
                    {
                        Mixpanel?.TrackDictationPromptAppliedAsync(0, clsHelper.defaultPrompt);
                    }
                    // The ?? "" guard keeps a null toggle from throwing, and the comparison
                    // ignores case, so "translate" also counts.
                    if ((clsHelper.defaultAPIToggle ?? "").Equals("Translate", StringComparison.OrdinalIgnoreCase))
                    {
                        Mixpanel?.TrackTranslationUsedAsync("audio", "translated");
                    }
                }
                catch (Exception mpex)
                {
                    // Analytics failures are logged only. The text has already been pasted and the
                    // UI reset below must still run.
                    ExceptionLogger.Log($"[Mixpanel] middleware default-prompt post-paste track failed: {mpex.Message}",
                        null, MessageDisplayLevel.Warning);
                }

                // The UI is reset only after paste and analytics, so the user never sees the idle
                // state before the text has landed.
                ResetUIAfterTranscription();
                SaveApiLogs();

                ExceptionLogger.Log(
                    "\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n[WHISPER-FLOW] ✅ COMPLETE (default prompt path)\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n",
                    null, MessageDisplayLevel.Info);
            }
            catch (OperationCanceledException ocex)
            {
                // Cancellation and timeout reset to the re-upload state so the same recording can
                // be sent again. The general catch below resets the UI instead.
                ResetUploadfile();
                ExceptionLogger.Log("[Normal recording] Transcription cancelled by user.", null, MessageDisplayLevel.Info);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                    "TranscribeAndPaste",
                    $"{ocex.InnerException?.ToString() ?? ocex.Message}\nStackTrace:\n{ocex.StackTrace}",
                    "[Normal recording] Transcription cancelled by user.");
            }
            catch (TimeoutException tex)
            {
                ResetUploadfile();
                ExceptionLogger.Log("[Normal recording] Transcription timed out.", tex, MessageDisplayLevel.Warning);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                    "TranscribeAndPaste",
                    $"{tex.InnerException?.ToString() ?? tex.Message}\nStackTrace:\n{tex.StackTrace}",
                    "[Normal recording] Transcription timed out.");
            }
            catch (Exception ex)
            {
                // Unexpected errors reset the whole UI rather than offering a re-upload, unlike
                // cancellation and timeout.
                ResetUIAfterTranscription();
                ExceptionLogger.Log("[Normal recording] Whisper API error.", ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                    "TranscribeAndPaste",
                    $"{ex.InnerException?.ToString() ?? ex.Message}\nStackTrace:\n{ex.StackTrace}",
                    "An error occurred while [Normal recording] transcription.");
            }
        }

        #endregion

        #region Transcribe & Paste with Prompt — API Only

        /// <summary>
        /// Shared Whisper API call used by both the default-prompt path
        /// (TranscribeAndPaste) and the prompt-card path (TranscribeAndTranslate).
        ///
        /// Step 5: reads the final audio file (MP3 in Pro-Typist / corrected
        ///         Pro-Machinist contexts, or WAV in Machinist / blank-guard off)
        ///         from disk into a byte array and forwards those bytes to
        ///         APIEndpointHelper.TranscribeAudioAsync, which wraps them in
        ///         the multipart form and tags the Content-Type per the
        ///         file's extension.
        /// </summary>
        private async Task TranscribeAndTranslate(int promptId)
        {
            // Mark the window busy for the whole accept/detect/call completion so
            // focus-restore can't steal keyboard focus before the paste lands.
            Interlocked.Increment(ref _suppressReactivationCount);
            // Every return path inside this try still reaches the finally, so the reactivation
            // counter always goes back down, including on exceptions.
            try
            {
                // Each call gets a fresh source, so an earlier cancellation does not carry over
                // into this request.
                cts = new CancellationTokenSource();

                // STEP 4 — Diagnostic snapshot. One line in zeroAI-YYYY-MM-DD.log
                // that tells us, for any user's log, what input path was active,
                // what attachments/preamble are in effect, and what model + prompt
                // the request will actually use. Field-read in the user's log
                // instead of inferred.
                ExceptionLogger.Log(
                    $"[STEP4-SETUP] inputType={(clsHelper.isTextType(clsHelper.InputActions) ? "Text" : "Audio")}, " +
                    $"attachmentCount={clsHelper.Attachments?.Count ?? 0}, " +
                    $"preambleLen={clsHelper.defaultSpecialWordsPrompt?.Length ?? 0}, " +
                    $"model={APIEndpointOption.GetModelForApi(clsHelper.defaultAPIToggle)}, " +
                    $"promptId={promptId}, " +
                    $"promptModelTag={clsHelper.defaultPromptModel}",
                    null, MessageDisplayLevel.Info);

                ExceptionLogger.Log(
                    $"\n[WHISPER-FLOW] ▶ STEP 4: TRANSCRIBE & PASTE (prompt={promptId})",
                    null, MessageDisplayLevel.Info);

                APIHelper.WarmConnection("file-upload");

                // Audio prep runs on the calling thread here, unlike the default path which uses
                // Task.Run.
                string finalAudio = PrepareAudioFileForNormalRec();
                if (string.IsNullOrEmpty(finalAudio))
                {
                    ExceptionLogger.Log(
                        "[WHISPER-FLOW] No audio file found → no-audio path",
                        null, MessageDisplayLevel.Warning);
                    ResetAfterNoAudio("No audio detected. Tap to try again");
                    return;
                }

                ExceptionLogger.Log(
                    $"\n[WHISPER-FLOW] ▶ STEP 5: SENDING TO WHISPER API (prompt={promptId})",
                    null, MessageDisplayLevel.Info);

                // If the user cancelled while audio prep ran, do not hit the API — that would
                // fork transcription state (this task still holds the local clipboard lock).
                var cancelPreToken = cts.Token;
                // The attachment count is taken before the API call so the paste step gets the
                // number that was present when the request was built.
                var attBeforeApi = clsHelper.Attachments?.Count ?? 0; // attachments left for API after early cap hits
                // Both the token and the _processingCancelled flag are checked, because
                // cancellation may be signalled through either one.
                if (cancelPreToken.IsCancellationRequested || _processingCancelled)
                {
                    ExceptionLogger.Log(
                        "[Prompt Studio] Cancel observed after audio prep — API not started.",
                        null, MessageDisplayLevel.Info);
                    ResetUploadfile();
                    return;
                }

                // ── HTTP: show processing UI only after checks above.
                await Dispatcher.InvokeAsync(ShowProcessingTooltip);

                // Same TranscriptionAPI wrapper as the default-prompt path — the
                // prompt-card path differs only in which prompt the Whisper call runs.
                WhisperResult result = await ExecuteWhisperAsync(
                    promptId, inputFilePath, cts.Token,
                    logPrefix: $"[Prompt Studio P{promptId}:{userPromptViewModel?.PromptTitle ?? "?"}]");

                if (result == null || !result.IsSuccess)
                {
                    switch (result?.FailureType)
                    {
                        case WhisperFailureType.InvalidAudio:
                            ResetAfterNoAudio("No audio detected. Tap to try again");
                            break;
                        case WhisperFailureType.DictionaryEcho:
                            ResetAfterNoAudio("Didn't catch that clearly — please try again");
                            break;
                        case WhisperFailureType.NetworkConnectivity:
                            clsHelper.ShowMessage("Check your internet connection!",
                                clsHelper.MessageDisplayLevel.Error, 5);
                            ResetUploadfile();
                            break;
                        case WhisperFailureType.SubscriptionExhausted:
                            // ExecuteWhisperAsync already surfaced the usage message; skip
                            // the error snackbar.
                            _IsQuickRecording = false;
                            _isNormalRecording = false;
                            ResetUIAfterTranscription();
                            break;
                        case WhisperFailureType.Cancelled:
                        case WhisperFailureType.Network:
                        case WhisperFailureType.Timeout:
                            ResetUploadfile();
                            break;
                        default:
                            // Unknown failure type or null result — reset for retry.
                            ResetUploadfile();
                            break;
                    }
                    return;
                }

                // The title may still be empty if the prompt list hasn't loaded. The fetch below
                // fills it in the background, but this paste and its analytics use the empty name.
                var promptName = userPromptViewModel?.PromptTitle;
                // The continuation marshals to the dispatcher and sets Title only if it is still
                // empty, so a title set in the meantime is not overwritten. The returned task is
                // discarded and its failures are ignored.
                if (string.IsNullOrEmpty(promptName) && userPromptViewModel != null)
                    _ = FendaNo.Helper.APIHelper.GetUserPromptAsync(promptId)
                        .ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion && t.Result != null) Dispatcher.InvokeAsync(() => { if (string.IsNullOrEmpty(userPromptViewModel?.PromptTitle)) userPromptViewModel.PromptTitle = t.Result.PromptTitle; }); });
                if (cancelPreToken.IsCancellationRequested || _processingCancelled)
                {
                    ExceptionLogger.Log(
                        "[Prompt Studio] Cancelled — result discarded, no paste; staying on re-upload.",
                        null, MessageDisplayLevel.Info);
                    ResetUploadfile();
                    return;
                }
                ApplyResult(result);
                CopyPasteAndAlert(clsHelper.refineText, clsHelper.rowText, attBeforeApi, promptName);

                try
                {
                    int audioSeconds = (int)Math.Round(clsHelper.getAudioDurationInSeconds(_audioFilePath));
                    var textToCount = !string.IsNullOrEmpty(clsHelper.refineText) ? clsHelper.refineText : clsHelper.rowText;
                    TrackDictationSuccessMetrics(audioSeconds, CountWords(textToCount));

                    // Feature usage: which prompt ran, plus specialized card events.
                    var firedPromptId = userPromptViewModel?.Id ?? promptId;
                    Mixpanel?.TrackPromptUsedAsync(promptName ?? $"prompt_{firedPromptId}");
                    Mixpanel?.TrackDictationPromptAppliedAsync(firedPromptId, promptName);

                    if ((clsHelper.defaultAPIToggle ?? "").Equals("Translate", StringComparison.OrdinalIgnoreCase))
                    {
                        Mixpanel?.TrackTranslationUsedAsync("audio", "translated");
                    }

                    // Trim removes the separator when either part is empty, e.g. " · Email"
                    // becomes "Email".
                    var cardLabel = $"{clsHelper.defaultPromptModel} · {promptName}".Trim(' ', '·');
                    var metaInput = new Dictionary<string, object?>
                    {
                        ["audio_seconds"] = audioSeconds,
                        ["prompt_length"] = clsHelper.defaultSpecialWordsPrompt.Length,
                        ["model"] = clsHelper.defaultAPIToggle?.ToString() ?? clsHelper.defaultwhisperModel
                    };
                    // The step stopwatch is stopped so the elapsed time passed with the event is
                    // fixed at this point. The fire-and-forget task gets CancellationToken.None,
                    // so later cancellation does not stop it.
                    clsHelper.stopwatchStep.Stop();
                    _ = SoftBlockHelper.FireMetaAsync("input", cardLabel, metaInput, clsHelper.rowText, clsHelper.stopwatchStep.ElapsedMilliseconds, Mixpanel, CancellationToken.None);
                }
                catch (Exception mpex)
                {
                    ExceptionLogger.Log($"[Mixpanel] middleware prompt-path post-paste track failed: {mpex.Message}",
                        null, MessageDisplayLevel.Warning);
                }

                ResetUIAfterTranscription();
                // The step stopwatch is restarted after the reset. Unlike the default path, it is
                // not reset to zero here, so time accumulates.
                clsHelper.stopwatchStep.Start();
                ExceptionLogger.Log(
                    "\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n[WHISPER-FLOW] ✅ COMPLETE (prompt path)\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n",
                    null, MessageDisplayLevel.Info);
            }
            finally
            {
                // This pairs with the increment at method entry. Without it, focus restore would
                // stay suppressed after this call.
                Interlocked.Decrement(ref _suppressReactivationCount);
            }
        }

        #endregion
    }
}
