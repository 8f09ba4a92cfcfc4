/*
 * Sends a recorded audio file to the server's speech-to-text endpoint and turns the reply into a
 * WhisperResult, whose FailureType tells the caller why a request failed. It also handles
 * long-press hotkeys and starting a quick recording. LongPressTimerAsync compares the currently
 * held keys with a snapshot and dispatches the matched action. Before doing so, it cancels a quick
 * recording that is still processing. QuickRecordingStart opens the microphone, then switches the
 * quick-record UI to Recording. Much of the state is shared through clsHelper flags and form
 * fields such as _currentPressed, _longPressSnapshot and _isNormalRecording.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FendaNo.Helper;
using FendaNo.Model;

namespace FendaNo
{
    public partial class frmRecord : Window
    {
        /// <summary>
        /// Runs its checks in a fixed order and returns at the first one that applies: offline,
        /// quota-exhausted message, 400 with "No audio", missing data, dictionary echo, then
        /// success. Exceptions are turned into results rather than rethrown, so callers only need
        /// to inspect IsSuccess and FailureType.
        /// </summary>
        private async Task<WhisperResult> TranscribeAudioFileAsync(string logPrefix, int promptId, string inputFilePath, CancellationToken token)
        {
            try
            {
                // Returns before any upload when no network interface is available, so no request
                // is attempted offline.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    return OfflineWhisperResult();
                }
                ExceptionLogger.Log($"{logPrefix} Starting Whisper transcription... | selectedPromptId={promptId} | prompt=\"{clsHelper.defaultPrompt}\"", null, clsHelper.MessageDisplayLevel.Info);
                // Only the exact toggle value "Translate" selects the translations endpoint; any
                // other value, such as "Transcribe", uses transcriptions.
                string api = clsHelper.defaultAPIToggle == "Translate" ? "translations" : "transcriptions";
                // Times the whole AudioToText call, upload included. The logged byte count is -1
                // when the input file no longer exists.
                Stopwatch othersStopwatch = Stopwatch.StartNew();
                ResponseModel responseModel = await APIHelper.AudioToText(api, promptId, clsHelper.defaultUserToggle, inputFilePath, token);
                ExceptionLogger.Log($"{logPrefix} [FILE-UPLOAD-MS] {othersStopwatch.ElapsedMilliseconds}ms | bytes={(File.Exists(inputFilePath) ? new FileInfo(inputFilePath).Length : (-1))} | status={responseModel?.StatusCode}", null, clsHelper.MessageDisplayLevel.Info);
                // Cancellation after the upload throws here and is caught by the
                // OperationCanceledException handler, which returns a Cancelled result.
                token.ThrowIfCancellationRequested();
                if (token.IsCancellationRequested)
                {
                    return new WhisperResult
                    {
                        IsSuccess = false,
                        FailureType = clsHelper.WhisperFailureType.Cancelled
                    };
                }
                // The quota check looks only at the message text and runs before any status or
                // data check. A matching message therefore wins even if Data is present, e.g.
                // "Free plan minutes used" marks the quota exhausted and shows the hard-cap card.
                if (!string.IsNullOrEmpty(responseModel?.Message) && (responseModel.Message.Contains("exhausted", StringComparison.OrdinalIgnoreCase) || responseModel.Message.Contains("upgrade to Pro", StringComparison.OrdinalIgnoreCase) || responseModel.Message.Contains("Free plan minutes", StringComparison.OrdinalIgnoreCase)))
                {
                    ExceptionLogger.Log(logPrefix + " Free plan minutes exhausted: " + responseModel.Message, null, clsHelper.MessageDisplayLevel.Warning);
                    clsHelper.MarkFreeQuotaExhausted();
                    clsHelper.ShowHardCapCard();
                    return new WhisperResult
                    {
                        IsSuccess = false,
                        FailureType = clsHelper.WhisperFailureType.SubscriptionExhausted,
                        ErrorMessage = responseModel.Message
                    };
                }
                // Only a 400 with no data and a message containing "No audio" becomes InvalidAudio
                // and shows a tooltip. Any other 400 falls through to the null-data branch and is
                // reported as Network.
                if (responseModel?.Data == null && responseModel?.StatusCode == 400)
                {
                    bool? noAudio = responseModel?.Message?.Contains("No audio", StringComparison.OrdinalIgnoreCase);
                    if (noAudio == true)
                    {
                        ExceptionLogger.Log(logPrefix + " No audio detected.", null, clsHelper.MessageDisplayLevel.Info);
                        LogSpeechLevels(logPrefix, "");
                        ShowTooltip(responseModel.Message, GridQuickRecMic, 3, true);
                        return new WhisperResult
                        {
                            IsSuccess = false,
                            FailureType = clsHelper.WhisperFailureType.InvalidAudio,
                            ErrorMessage = responseModel?.Message ?? "No audio detected"
                        };
                    }
                }
                // A null responseModel also lands here, because every access uses the
                // null-conditional operator.
                if (responseModel?.Data == null)
                {
                    ExceptionLogger.Log($"{logPrefix} Server returned no data — StatusCode={responseModel?.StatusCode} | Result={responseModel?.Result} | Message=\"{responseModel?.Message}\" | promptId={promptId} | api={api}", null, clsHelper.MessageDisplayLevel.Warning);
                    return new WhisperResult
                    {
                        IsSuccess = false,
                        FailureType = clsHelper.WhisperFailureType.Network,
                        ErrorMessage = responseModel?.Message ?? "Empty response from server"
                    };
                }
                // GetProperty throws KeyNotFoundException if "whisperRawText" is absent. The
                // general catch below then reports Network, or offline if the internet probe
                // fails.
                JsonElement data = (JsonElement)responseModel.Data;
                string rawText = data.GetProperty("whisperRawText").GetString() ?? "";
                LogSpeechLevels(logPrefix, rawText);
                // The dictionary-echo check is skipped once _processingCancelled is set, so the
                // text is returned as a successful result in that case.
                if (!_processingCancelled && clsHelper.CheckDictionaryMatchPercent(rawText))
                {
                    ExceptionLogger.Log(logPrefix + " [FILE-HALLUCINATION] Dictionary echo discarded | text=\"" + rawText + "\"", null, clsHelper.MessageDisplayLevel.Warning);
                    return new WhisperResult
                    {
                        IsSuccess = false,
                        FailureType = clsHelper.WhisperFailureType.DictionaryEcho
                    };
                }
                WhisperResult whisperResult = new WhisperResult
                {
                    IsSuccess = true,
                    RawText = rawText
                };
                // completionResultText is required in the same way as the raw text, while the two
                // timings below are optional.
                whisperResult.RefinedText = data.GetProperty("completionResultText").GetString() ?? "";
                // Timings may carry a trailing "s": "1.25s" becomes "1.25" after TrimEnd and
                // parses to 1.25 using the invariant culture. A missing or unparsable value gives
                // 0.0.
                whisperResult.WhisperTime = ((data.TryGetProperty("whisperTime", out JsonElement whisperTimeElement) && double.TryParse(whisperTimeElement.ToString().TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out double whisperTime)) ? whisperTime : 0.0);
                whisperResult.CompletionTime = ((data.TryGetProperty("completionTime", out JsonElement completionTimeElement) && double.TryParse(completionTimeElement.ToString().TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out double completionTime)) ? completionTime : 0.0);
                return whisperResult;
            }
            catch (TimeoutException ex)
            {
                // TimeoutException is caught before the general handler so that it gets its own
                // Timeout failure type.
                ExceptionLogger.Log(logPrefix + " Timeout.", ex, clsHelper.MessageDisplayLevel.Warning);
                return new WhisperResult
                {
                    IsSuccess = false,
                    FailureType = clsHelper.WhisperFailureType.Timeout
                };
            }
            catch (OperationCanceledException)
            {
                ExceptionLogger.Log(logPrefix + " Cancelled by user.", null, clsHelper.MessageDisplayLevel.Info);
                return new WhisperResult
                {
                    IsSuccess = false,
                    FailureType = clsHelper.WhisperFailureType.Cancelled
                };
            }
            catch (Exception ex)
            {
                // Probes the internet with a default token, so the caller's possibly cancelled
                // token cannot abort the probe. If the probe fails, the result is offline;
                // otherwise it is Network.
                ExceptionLogger.Log(logPrefix + " Network error.", ex, clsHelper.MessageDisplayLevel.Error);
                if (!await InternetChecker.IsInternetWorkingAsync(default(CancellationToken)))
                {
                    return OfflineWhisperResult();
                }
                return new WhisperResult
                {
                    IsSuccess = false,
                    FailureType = clsHelper.WhisperFailureType.Network
                };
            }
        }

        /// <summary>
        /// Acts only while the same non-empty key set as the snapshot is still held. The body
        /// contains no awaits, so it runs synchronously up to its return.
        /// </summary>
        private async Task LongPressTimerAsync(CancellationToken token)
        {
            try
            {
                if (!token.IsCancellationRequested && _currentPressed.SetEquals(_longPressSnapshot) && _currentPressed.Count > 0)
                {
                    // The held keys are normalised before matching. A null match skips triggering
                    // but still marks the press as reported below.
                    HashSet<Key> hashSet = HotKeyManager.NormalizeForMatch(_currentPressed);
                    string text = HotKeyManager.MatchRegisteredHotKey(hashSet);
                    // During normal recording, only the four recording-control actions may pass. A
                    // null match also fails every inequality, so it is logged and ignored here.
                    if (_isNormalRecording && text != "StartStopRecord" && text != "PauseRecord" && text != "RestartRecord" && text != "CancelAction")
                    {
                        ExceptionLogger.Log("LongPressTimerAsync: '" + text + "' ignored because normal recording is active", null, clsHelper.MessageDisplayLevel.Info);
                        return;
                    }
                    // A quick recording still in Processing while a normal recording is active is
                    // stopped first. The WebSocket stop is used only for WebSocketBase mode
                    // combined with Transcribe.
                    if (clsHelper._IsQuickRecording && quickRecordingState == clsHelper.QuickRecordingState.Processing && _isNormalRecording)
                    {
                        ExceptionLogger.Log("LongPressTimerAsync: Previous quick recording detected → cancelling first", null, clsHelper.MessageDisplayLevel.Info);
                        clsHelper._IsQuickRecording = false;
                        if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                        {
                            WebSocketQuickRecordingStop();
                        }
                        else
                        {
                            QuickRecordingStop();
                        }
                        ExceptionLogger.Log("LongPressTimerAsync: Previous quick recording cancelled, ready for new recording", null, clsHelper.MessageDisplayLevel.Info);
                    }
                    // These flags are set before the action runs. ToList copies the snapshot, so
                    // later changes to _longPressSnapshot do not alter _reportedLongPressCombo.
                    _longPressReported = true;
                    _waitingForRelease = true;
                    _reportedLongPressCombo = _longPressSnapshot.ToList();
                    if (ShouldLogKeys(hashSet, text))
                    {
                        ExceptionLogger.Log($"LongPressTimerAsync: Long-press detected for combo {HotKeyManager.ComboToString(hashSet)}; Matched='" + text + "'", null, clsHelper.MessageDisplayLevel.Info);
                    }
                    if (text != null)
                    {
                        // Only the exception message is logged, and the reported and waiting flags
                        // stay set even if the action throws.
                        try
                        {
                            ExceptionLogger.Log("LongPressTimerAsync: Triggering hotkey action '" + text + "'", null, clsHelper.MessageDisplayLevel.Info);
                            SafeTriggerAction(text, HotKeyManager.ComboToString(hashSet));
                        }
                        catch (Exception ex)
                        {
                            ExceptionLogger.Log("LongPressTimerAsync Exception: " + ex.Message, null, clsHelper.MessageDisplayLevel.Error);
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// Because the method is async void, exceptions cannot reach the caller, so everything is
        /// caught here. If QuickRecordingCommonStart returns false, nothing else runs.
        /// </summary>
        private async void QuickRecordingStart()
        {
            try
            {
                if (!QuickRecordingCommonStart())
                {
                    return;
                }
                try
                {
                    ExceptionLogger.Log("[QuickRecordingStart] Initializing microphone input", null, clsHelper.MessageDisplayLevel.Info);
                    // The first successful microphone start per form instance is tracked once,
                    // guarded by _micPermissionGrantedTracked.
                    await StartWaveInRecording(false);
                    if (!_micPermissionGrantedTracked)
                    {
                        _micPermissionGrantedTracked = true;
                        Mixpanel?.TrackMicrophonePermissionGrantedAsync();
                    }
                }
                catch (Exception ex)
                {
                    // Any start failure is shown for 5 seconds and tracked as a microphone
                    // permission denial, whatever its actual cause.
                    clsHelper.ShowMessage("Recording start failed: " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                    Mixpanel?.TrackMicrophonePermissionDeniedAsync();
                    ExceptionLogger.Log("[QuickRecordingStart] Recording start failed.", ex, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "QuickRecordingStart", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "[QuickRecordingStart] ERROR starting recording");
                    // After a failed start the flags are reset and the Recording UI update below
                    // is skipped.
                    ResetRecordingFlags();
                    return;
                }
                // The UI switches to Recording only after the microphone has started successfully.
                UpdateQuickRecordingUI(clsHelper.QuickRecordingState.Recording);
                // While the setup wizard is open on page index 3, its shortcut preview is switched
                // to listening.
                if (clsHelper.isSetupWizardOpen && clsHelper.setupWizardCurrentPageIndex == 3)
                {
                    frmSetupWizard.SetShortcutPreviewListening();
                }
                // The start toast needs both the visible animation grid and
                // ShouldShowQuickRecStartToast to agree.
                if (GridQuickMicAnimation.Visibility == Visibility.Visible && ShouldShowQuickRecStartToast())
                {
                    ShowTooltip("Recording started", GridQuickMicAnimation, 2, false);
                }
            }
            catch (Exception ex)
            {
                // Reached by failures outside the microphone start, for example in
                // QuickRecordingCommonStart or the UI updates. It stops the recording and clears
                // hotkey state so the next press starts fresh.
                ExceptionLogger.Log("[QuickRecordingStart] UNEXPECTED error → stopping recording", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "QuickRecordingStart", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "[QuickRecordingStart] ERROR starting recording");
                QuickRecordingStop();
                ResetHotkeyState();
            }
        }
    }
}
