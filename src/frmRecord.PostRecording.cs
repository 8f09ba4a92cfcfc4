/*
 * Handles what happens after a recording stops, on the partial recorder window. It checks the
 * subscription code against the audio length and turns the WAV into an MP3 only if it holds
 * non-silent audio and fits the size limit. It pastes the result back into the window that was in
 * front before, logs the prompt and timing data, and shows an inline Yes/No prompt. Several reset
 * helpers clear the shared recording states, hotkey tracking and timers. Those states decide which
 * recording UI goes back to Idle or Fail, and where the quick-recording pill is placed on screen.
 */
using NAudio.Lame;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FendaNo.Control;
using FendaNo.Helper;
using FendaNo.Model;
using System.Text.Json;
using System.Net.WebSockets;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System;
using System.Linq;
using System.Runtime.InteropServices.JavaScript;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for frmRecord.xaml
    /// </summary>
    public partial class frmRecord
    {
        /// <summary>
        /// Picks one of three log calls from the prompt title and the user/system toggle. In the
        /// user case, prompt and transcript are merged into one input string and the response slot
        /// is left empty. In the system case, prompt and input are passed separately.
        /// </summary>
        private void SaveApiLogs()
        {
            // In developer mode the system prompt goes in front of the user's prompt text, joined
            // by a single space.
            string promptText = clsHelper.defaulttglDeveloperMode ? clsHelper.defaultSystemPrompt + " " + clsHelper.defaultPromptText : clsHelper.defaultPromptText;
            string inputvalue = "";
            // Double quotes are taken out of the transcript before it is embedded in the logged
            // input strings.
            string responseValue = clsHelper.rowText.Trim().Replace("\"", "");
            // In WebSocket mode the socket timing is logged unless it is 0, in which case the
            // Whisper timing is used. Any other mode always logs the Whisper timing.
            double webSocketOrTranscription = clsHelper.defaultAudioProcessingMode == "WebSocketBase" ? (clsHelper.webSocketProcess != 0 ? clsHelper.webSocketProcess : clsHelper.whisperAPIProcess) : clsHelper.whisperAPIProcess;

            // A value of -1 means no prompt was picked on the overlay, so the default prompt title
            // is used. An overlay id with no match in the user list gives an empty title.
            bool promptIdfromOverlay = (_selectedPromptId != -1);
            string promptTitle = promptIdfromOverlay ? (clsHelper.objUserPromptList.FirstOrDefault(x => x.Id == _selectedPromptId)?.PromptTitle ?? "")
                                   : clsHelper.defaultPrompt;
            string selectedPromptId = promptTitle;
            int Idtoggle = promptIdfromOverlay ? _selectedPromptId : clsHelper.defaultPromptId;

            // A transcript-only run makes no chat-completion call, so its timing is logged as 0
            // with the type TranscriptOnly.
            if (selectedPromptId == "Transcript Only")
            {

                // The transcript itself is logged as the response, with no refinement input
                // attached.
                clsHelper.LogSettingsAndApiCall(
                    selectedPromptId, promptText, responseValue, clsHelper.mp3AudioProcess, webSocketOrTranscription, 0, "TranscriptOnly");
                return;
            }
            else
            {
                // Both of the branches below add the refined text after a fixed instruction. They
                // differ only in which logging argument carries the prompt.
                if (clsHelper.defaultUserToggle == "User")
                {
                    inputvalue = promptText + "\n\nInput Text:\n" + responseValue + "\n\nReturn only the output text, without wrapping it in tags or adding any labels:\n" + clsHelper.refineText;

                    clsHelper.LogSettingsAndApiCall(
                        selectedPromptId, inputvalue, "", clsHelper.mp3AudioProcess, webSocketOrTranscription, clsHelper.chatComplitionAPIProcess, "CustomPrompt");
                    return;
                }
                else
                {
                    inputvalue = "Input Text:\n" + responseValue + "\n\nReturn only the output text, without wrapping it in tags or adding any labels:\n" + clsHelper.refineText;

                    clsHelper.LogSettingsAndApiCall(
                        selectedPromptId, promptText, inputvalue, clsHelper.mp3AudioProcess, webSocketOrTranscription, clsHelper.chatComplitionAPIProcess, "CustomPrompt");
                    return;
                }
            }
        }

        /// <summary>
        /// Copies the text, then pastes it into the window the user was last in if that window
        /// still exists and is not this one. If the user is already in another window, it pastes
        /// there instead. If this window is in front and no outside window is known, the text is
        /// left on the clipboard without pasting.
        /// </summary>
        private async Task PasteSmartAsync(string text)
        {
            try
            {
                // Null or blank text leaves the clipboard as it was.
                if (string.IsNullOrWhiteSpace(text))
                    return;

                // The 80 ms wait gives the clipboard time to hold the new text before any paste
                // keystroke is sent.
                ClipboardHelper.CopyText(text);
                await Task.Delay(80);

                IntPtr currentHandle = GetForegroundWindow();
                var ourHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;

                // All three checks are needed. A zero handle, this window's own handle, or a
                // window destroyed since it was recorded must not get focus.
                if (_lastExternalHandle != IntPtr.Zero &&
                    _lastExternalHandle != ourHandle &&
                    IsWindow(_lastExternalHandle))
                {
                    // The 120 ms wait lets the focus change finish, so the paste lands in the
                    // target window and not in this one.
                    SetForegroundWindow(_lastExternalHandle);
                    await Task.Delay(120);
                    ClipboardHelper.PasteText();
                    return;
                }

                if (currentHandle != ourHandle)
                {
                    ClipboardHelper.PasteText();
                    return;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failed paste never breaks the caller's
                // flow.
                ExceptionLogger.Log("[PasteSmartAsync ERROR] " + ex.Message, ex, clsHelper.MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Returns "OK" when recording may go on, and otherwise a message for the user. A free code
        /// has the form F-total-used-days. For example, "F-3600-3500-4" with 50 new seconds gives
        /// 3550 &lt; 3600, which is "OK". With 120 new seconds it gives 3620, so the minutes are
        /// exhausted.
        /// </summary>
        private async Task<string?> ValidateFreePlanCode(string analysisCode, double pUsedAudioSeconds)
        {
            try
            {
                // With no cached code, the plan list is fetched from the server. The first plan
                // whose status is "Active" (any case) supplies the code, and that code is also
                // stored in the shared default.
                if (string.IsNullOrWhiteSpace(analysisCode))
                {
                    var response = await APIHelper.UsePlanInfo();
                    if (response.Data!=null)
                    {
                        if (response.Data is JsonElement je && je.ValueKind == JsonValueKind.Array)
                        {
                            var planInfoList = JsonSerializer.Deserialize<List<SubscriptionPlanInfo>>(je.GetRawText());
                            if (planInfoList != null && planInfoList.Any())
                            {
                                var activePlan = planInfoList.FirstOrDefault(p =>
                                    string.Equals(p.Status, "Active", StringComparison.OrdinalIgnoreCase));
                                if (activePlan != null)
                                {
                                    clsHelper.DefaultAnalysisCode = activePlan.CurrentPlanInfo;
                                    analysisCode = clsHelper.DefaultAnalysisCode;
                                }
                            }
                        }
                    }
                    // Still empty means the server gave no active plan, or the response was not a
                    // JSON array.
                    if (string.IsNullOrWhiteSpace(analysisCode))
                        return "No active subscription found. Please upgrade to Pro plan to continue using FendaNo Application.";
                }

                string[] parts = analysisCode.Split('-');

                // The four-part check runs before the Pro test, so a code starting with "P-" must
                // also have exactly four dash-separated parts to pass.
                if (parts.Length != 4)
                    return "Invalid format. Expected format: F-<TotalSeconds>-<UsedSeconds>-<RemainingDays>.";

                string planType = parts[0];

                if (!string.IsNullOrWhiteSpace(analysisCode) && analysisCode.StartsWith("P-", StringComparison.OrdinalIgnoreCase))
                {
                    ExceptionLogger.Log("Subscription plan: Pro.", null, clsHelper.MessageDisplayLevel.Info);
                    return "OK";
                }

                // Any prefix other than F or P is rejected here, before the numbers are parsed.
                if (!planType.Equals("F", StringComparison.OrdinalIgnoreCase))
                    return $"Invalid plan type '{planType}': Only Free plan code is allowed.";


                ExceptionLogger.Log($"Subscription plan: {(planType == "F" ? "Free" : "Pro")}.", null, clsHelper.MessageDisplayLevel.Info);
                // A single part that fails to parse rejects the whole code. Parsing uses the
                // current culture's number format.
                if (!double.TryParse(parts[1], out double totalSeconds) ||
                    !double.TryParse(parts[2], out double usedSeconds) ||
                    !int.TryParse(parts[3], out int remainingDays))
                    return "Invalid code: Time values must be numeric.";

                // The clip being validated counts as already used, so a clip that would cross the
                // limit is refused.
                usedSeconds += pUsedAudioSeconds;

                // Equal values count as exhausted, because the test is strict less-than.
                if (usedSeconds < totalSeconds)
                {
                    return "OK";
                }
                else
                    return $"Weekly Free Plan minutes are exhausted. Please upgrade to Pro plan to continue using TelnoRo.";

            }
            catch (Exception ex)
            {
                return $"Validation failed: {ex.Message}";
            }
        }
        /// <summary>
        /// Ensures the prepared audio file exists.
        /// Re-converts WAV → MP3 if the MP3 is missing.
        /// </summary>
        private string PreparedAudioFile(string wavPath, string mp3Path)
        {
            try
            {
                // Returns the path to upload, or null when no usable audio exists. An MP3 already
                // on disk is returned at once, without the silence or size checks.
                string audioFile = string.Empty;

                // Case 1: MP3 already prepared — just verify it exists
                if (File.Exists(mp3Path))
                    return audioFile = mp3Path;

                // Case 2: MP3 was deleted (e.g. cancel happened) but WAV still exists — re-convert
                if (!File.Exists(wavPath))
                    return null;

                // Re-convert WAV → MP3
                var result = ConvertWavToMp3(wavPath, mp3Path).Result;
                // When MP3 encoding fails on audio that is not silent, the WAV is uploaded
                // instead.
                audioFile = result.FileConverted == true ? mp3Path : wavPath;

                if (!File.Exists(audioFile))
                    return null;

                // The size check runs before the silence check. A file over the limit therefore
                // shows the size message even if it is silent.
                var mp3filesize = ChekFilesize(audioFile);
                if (mp3filesize <= 0)
                    return null;

                // The result is false both for silent audio and for a WAV that could not be read.
                if (!result.valid_Audio)
                    return null;

                // Files under 1000 bytes are rejected, since they hold too little audio to send.
                FileInfo fileInfo = new FileInfo(audioFile);
                if (!fileInfo.Exists || fileInfo.Length < 1000)
                    return null;

                // The WAV is deleted only after a successful MP3 conversion, because on fallback
                // it is the file being uploaded.
                if (result.FileConverted == true && File.Exists(wavPath))
                    DeleteOutputFileIfExists(wavPath);

                return audioFile;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("PreparedAudioFile failed.", ex, clsHelper.MessageDisplayLevel.Error);
                return null;
            }
        }

        /// <summary>
        /// Punctuation is removed first, so "don't" counts as one word and a lone "-" counts as
        /// none. For example, "Hello, world!" gives 2.
        /// </summary>
        private int CountWords(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;

            // Remove special characters
            text = System.Text.RegularExpressions.Regex.Replace(text, @"[^\w\s]", "");

            // Split on whitespace and remove empty entries
            return text.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        /// <summary>
        /// Used when the file-based transcription also fails. It shows the Fail state with its
        /// re-upload option on whichever UI ran the session.
        /// </summary>
        private void ResetUploadfile()
        {
            ExceptionLogger.Log("[REATTEMPT] Terminal fallback: file-based HTTP transcription also failed (network/timeout) → showing re-upload/retry UI (Fail state). User taps Upload to re-run transcription on the saved WAV. (No further auto-retry; Windows-only safety net beyond Android.)", null, clsHelper.MessageDisplayLevel.Warning);
            _isNormalRecording = false;
            clsHelper._IsQuickRecording = false;
            // A reported long press or an active quick state marks a quick session, so the quick
            // pill gets the Fail state. Otherwise the overlay does.
            if (_longPressReported || quickRecordingState != clsHelper.QuickRecordingState.Idle)
                UpdateQuickRecordingUI(clsHelper.QuickRecordingState.Fail);
            else
                UpdateOverlayUI(clsHelper.RecordingState.Fail);
        }

        /// <summary>
        /// Sets both state machines back to Idle and the trigger mode back to Toggle. It does not
        /// touch any UI.
        /// </summary>
        private void ResetRecordingFlags()
        {
            recordingState = clsHelper.RecordingState.Idle;
            quickRecordingState = clsHelper.QuickRecordingState.Idle;
            clsHelper._IsQuickRecording = false;
            _isNormalRecording = false;
            _triggerMode = clsHelper.TriggerMode.Toggle;
        }

        /// <summary>
        /// Clears every flag, key set and lock that the hotkey handling uses to accept or ignore a
        /// press. The reason text is only used in the log.
        /// </summary>
        private void ResetAllRecordingGates(string reason)
        {
            // The states are logged before clearing, so the log shows what was reset.
            ExceptionLogger.Log(
                $"[GATE-RESET] reason={reason} | quickState={quickRecordingState} recordingState={recordingState} actionLock={_actionLock} isNormalRecording={_isNormalRecording}",
                null, clsHelper.MessageDisplayLevel.Info);
            _longPressReported = false;
            _isPlayPausePressed = false;
            clsHelper._IsQuickRecording = false;
            quickRecordingState = clsHelper.QuickRecordingState.Idle;
            _currentPressed.Clear();
            _recentComboSnapshot.Clear();
            _lastReleasedCombo.Clear();
            _actionLock = false;
            _lastHandledHotkey = null;
        }

        /// <summary>
        /// Stops capture and timing, then brings only the UI of the session that just ended back to
        /// Idle. A Fail left by an earlier session, with its upload tray, is kept if nothing newer
        /// replaced it.
        /// </summary>
        private void ResetUIAfterTranscription()
        {
            // The audio input is released before the states are reset.
            DisposeWaveIn();

            timer?.Stop();
            stopwatch?.Stop();
            stopwatch?.Reset();
            elapsedOffset = TimeSpan.Zero;
            lblTimer.Text = "00:00";

            // Only reset the UI that was actually active for this session.
            // Overlay (normal mode) shows an upload bar on Fail — waiting for user to retry.
            // Quick mode and success both return to idle normally.
            bool foreignQuickFail = quickRecordingState == clsHelper.QuickRecordingState.Fail;
            // These flags must be read before ResetRecordingFlags runs, because after that call
            // both states read Idle.
            bool foreignNormalFail = recordingState == clsHelper.RecordingState.Fail;
            bool quickWasActive = quickRecordingState != clsHelper.QuickRecordingState.Idle;
            bool normalWasActive = recordingState != clsHelper.RecordingState.Idle;
            ResetRecordingFlags();
            ResetHotkeyState(); // stop any pending state-2 redraw
            StopMicIconAnimation();

            // A mode counts as superseded when it was active but not in Fail, meaning its session
            // just ended normally. Quick is checked first. For example, with quick=Fail and
            // normal=Recording, the overlay goes to Idle and the quick Fail is dropped.
            bool staleQuickFailSuperseded = quickWasActive && !foreignQuickFail;
            bool staleNormalFailSuperseded = normalWasActive && !foreignNormalFail;

            if (staleQuickFailSuperseded)
            {
                if (foreignNormalFail)
                    ExceptionLogger.Log("[ResetUIAfterTranscription] Stale normal-mode Fail superseded by the quick session that just ended — resetting quick icon to Idle", null, clsHelper.MessageDisplayLevel.Info);
                UpdateQuickRecordingUI(clsHelper.QuickRecordingState.Idle);
            }
            else if (staleNormalFailSuperseded)
            {
                if (foreignQuickFail)
                    ExceptionLogger.Log("[ResetUIAfterTranscription] Stale quick-mode Fail superseded by the normal session that just ended — resetting overlay to Idle", null, clsHelper.MessageDisplayLevel.Info);
                UpdateOverlayUI(clsHelper.RecordingState.Idle);
            }
            else if (foreignQuickFail || foreignNormalFail)
            {
                // Restores the Fail state that ResetRecordingFlags just cleared. If both modes
                // failed, only the quick Fail is kept.
                if (foreignQuickFail)
                    quickRecordingState = clsHelper.QuickRecordingState.Fail;
                else
                    recordingState = clsHelper.RecordingState.Fail;
                ExceptionLogger.Log("[ResetUIAfterTranscription] Upload tray preserved — late transcription reset skipped after user cancel", null, clsHelper.MessageDisplayLevel.Info);
            }
            else
            {
                // Normal session → always resets both windows to Idle
                UpdateOverlayUI(clsHelper.RecordingState.Idle);
            }
            // Any tooltip left on the quick pill is closed, whichever branch ran above.
            CloseTooltip(GridQuickMicAnimation);
            CloseTooltip(GridQuickRecMic);

            // Re-enable toolbar buttons — they are disabled during recording/transcription
            btnPrompt.IsEnabled = true;
            btnPrompt.Opacity = 1.0;
            btnCancel.IsEnabled = true;
            btnCancel.Opacity = 1.0;
            btnOptions.IsEnabled = true;
            btnOptions.Opacity = 1.0;
        }
        /// <summary>
        /// Matches by substring on the enum member names, so the text must carry the exact name.
        /// Weak or missing audio counts as a cancelled action and is logged both locally and
        /// through LogData.
        /// </summary>
        private bool IsActionCancelled(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            if (text.Contains(clsHelper.TranscribeActionCode.Audio_is_Weak.ToString()) ||  // Silence / weak audio detected
                text.Contains(clsHelper.TranscribeActionCode.Audio_Not_Available.ToString()))
            {
                ExceptionLogger.Log(text, null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "IsActionCancelled", text, "Action cancelled through User");
                return true;
            }

            return false;
        }

        private bool IsNetworkError(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;

            // Network errors and timeouts are told apart from other failures by the same enum-name
            // substring match.
            if (text.Contains(clsHelper.TranscribeActionCode.Network_Error.ToString()) ||
                text.Contains(clsHelper.TranscribeActionCode.Request_Canceled_Timeout.ToString()))
            {
                ExceptionLogger.Log(text, null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "IsNetworkError", text, "Network Error while transcribing the Quick recording audio file.");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns a task that completes with true for Yes and false for No, once the user clicks.
        /// The recording timer is stopped and the stopwatch is reset while the prompt is shown.
        /// </summary>
        public Task<bool> ShowInlineConfirmationPrompt(string message)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            timer.Stop();
            stopwatch.Reset();

            Border border = new Border
            {
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            StackPanel panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };

            Border container = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(22),
                Padding = new Thickness(10),
                Width = 330
            };

            StackPanel innerPanel = new StackPanel();

            TextBlock promptText = new TextBlock
            {
                Text = message,
                Foreground = Brushes.White,
                FontSize = 12,
                FontFamily = new FontFamily("Poppins"),
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };

            innerPanel.Children.Add(promptText);

            StackPanel buttonPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            buttonPanel.Children.Add(CreateButton("No", "ConfirmPanelRoundFixButtonStyle",false, tcs));
            buttonPanel.Children.Add(CreateButton("Yes", "ConfirmPanelYesRoundFixButtonStyle",true, tcs));
            innerPanel.Children.Add(buttonPanel);

            container.Child = innerPanel;
            panel.Children.Add(container);
            border.Child = panel;

            // The prompt goes into the bottom options panel, and the panel and separator are made
            // visible.
            BottomPanelOptions.Children.Add(border);
            BottomPanelOptions.Visibility = Visibility.Visible;
            SeparatorLine.Visibility = Visibility.Visible;
            // Layout is updated first so AdjustOverlaySize measures the new prompt. The on-screen
            // check is queued at Background priority so it runs after the resize has been drawn.
            this.UpdateLayout();
            AdjustOverlaySize();
            this.Dispatcher.BeginInvoke(new Action(EnsureWindowWithinScreen), DispatcherPriority.Background);

            return tcs.Task;
        }
        /// <summary>
        /// Builds one prompt button. Its style is looked up in the application resources, and
        /// FindResource throws if the key is missing. A click hides the panel and completes the
        /// shared task with this button's value.
        /// </summary>
        private Button CreateButton(string content, string styleKey,bool result, TaskCompletionSource<bool> tcs)
        {
            var button = new Button
            {
                Content = content,
                Width = 140,
                Height = 30,
                Margin = new Thickness(5, 0, 5, 0),
                Style = (Style)Application.Current.FindResource(styleKey)
            };

            // Setting the result a second time on the same source would throw, so each prompt is
            // answered only once.
            button.Click += (s, e) =>
            {
                BottomPanelOptions.Visibility = Visibility.Collapsed;
                SeparatorLine.Visibility = Visibility.Collapsed;
                tcs.SetResult(result);
            };

            return button;
        }
        /// <summary>
        /// Does all its work synchronously and returns completed tasks, so the .Result in
        /// PreparedAudioFile does not block. The result is (converted, valid): (true,true) for an
        /// MP3, (false,true) for a WAV fallback, and (false,false) for silent or unreadable input.
        /// </summary>
        private Task<(bool FileConverted, bool valid_Audio)> ConvertWavToMp3(string wavFilePath, string mp3FilePath)
        {
            try
            {
                // Check if the WAV file has valid audio data
                using (var audioFile = new AudioFileReader(wavFilePath))
                {
                    // The buffer holds SampleRate floats, which is one second of mono audio per
                    // read or half a second for stereo.
                    var buffer = new float[audioFile.WaveFormat.SampleRate];
                    int bytesRead;
                    bool hasValidAudio = false;

                    // Read through the file looking for non-zero samples
                    while ((bytesRead = audioFile.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Here bytesRead is a count of float samples. Any sample above 0.0001 in
                        // magnitude marks the file as non-silent, and scanning stops at the first
                        // one.
                        for (int i = 0; i < bytesRead; i++)
                        {
                            // If we find any non-zero sample, the audio is valid
                            if (Math.Abs(buffer[i]) > 0.0001f)  // Small threshold to account for noise
                            {
                                hasValidAudio = true;
                                break;
                            }
                        }

                        if (hasValidAudio)
                            break;
                    }

                    // A fully silent file is never encoded, so no MP3 is created for it.
                    if (!hasValidAudio)
                    {
                        return Task.FromResult((false, false)); // Skip conversion for silent files
                    }

                    // Reset position to beginning for actual conversion
                    audioFile.Position = 0;

                    // try the MP3 encode; fall back to WAV if libmp3lame isn't present
                    // (some Release/publish configurations don't extract it).
                    try
                    {
                        // The stream is rewound before encoding because the silence scan moved the
                        // read position forward. The encoder uses the LAME ABR_160 preset.
                        using (var lameWriter = new LameMP3FileWriter(mp3FilePath, audioFile.WaveFormat, LAMEPreset.ABR_160, null))
                        {
                            audioFile.CopyTo(lameWriter);
                        }
                    }
                    catch (Exception encEx)
                    {
                        // Any partial MP3 left by the failed encode is removed so that it is not
                        // later mistaken for a finished file.
                        ExceptionLogger.Log("[MP3] LAME encode failed (libmp3lame missing/not extracted on published build?) — falling back to WAV: " + encEx.Message, encEx, clsHelper.MessageDisplayLevel.Warning);
                        DeleteOutputFileIfExists(mp3FilePath);
                        return Task.FromResult((false, true));  // valid audio, fall back to WAV
                    }
                }

                return Task.FromResult((true, true));
            }
            catch (Exception wavEx)
            {
                ExceptionLogger.Log("[MP3] ConvertWavToMp3 failed (could not read WAV): " + wavEx.Message, wavEx, clsHelper.MessageDisplayLevel.Error);
                return Task.FromResult((false, false));
            }
        }
        /// <summary>
        /// Deletes the file if it is there. Errors are logged or ignored and never reach the
        /// caller.
        /// </summary>
        private void DeleteOutputFileIfExists(string pAudioFile)
        {
            try
            {
                if (File.Exists(pAudioFile))
                {
                    try
                    {
                        File.Delete(pAudioFile);
                    }
                    catch (Exception dex)
                    {
                        ExceptionLogger.Log("Failed to delete output file.", dex.InnerException, clsHelper.MessageDisplayLevel.Error);
                    }
                }
            }
            catch(Exception)
            {

            }
        }

        /// <summary>
        /// Returns the size in KB, or -1 when the file is missing or over 25 MB. Oversized files
        /// also show a message for 5 seconds. For example, a 30 MB file gives 30720 KB &gt; 25600,
        /// so the result is -1.
        /// </summary>
        private double ChekFilesize(string mp3File)
        {
            FileInfo fileInfo = new FileInfo(mp3File);
            if (!fileInfo.Exists)
            {
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "ChekFilesize", "MP3 file not found!", "MP3 file not found!");
                return -1;
            }

            // Get file size in KB
            double fileSizeKb = fileInfo.Length / 1024.0;

            // Max file size (25 MB = 25600 KB)
            double maxFileSizeKb = 25 * 1024;

            // Check if the file size exceeds the limit
            if (fileSizeKb > maxFileSizeKb)
            {
                
                clsHelper.ShowMessage($"File size is too large ({fileSizeKb:F2} KB). Please upload a smaller file.", clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "ChekFilesize", $"File size is too large ({fileSizeKb:F2} KB). Please upload a smaller file.", $"File size is too large ({fileSizeKb:F2} KB). Please upload a smaller file.");
                return -1;
            }
            // A zero-byte file returns 0, which PreparedAudioFile treats as unusable.
            return fileSizeKb;
        }
        /// <summary>
        /// A promptId of 0 means no prompt was chosen, so the alert shows the default prompt's id,
        /// title and text instead of the given ones.
        /// </summary>
        public void AlertWithText(string result, string orgtext, int promptId, string promptType, string promptText, clsHelper.AlertType type, bool pasted = false)
        {
            var alertWindow = new AlertWindow();
            if (promptId!=0)
                alertWindow.ShowAlert(promptId,promptType,promptText, result,orgtext, pasted);
            else
                alertWindow.ShowAlert(clsHelper.defaultPromptId, clsHelper.defaultPrompt, clsHelper.defaultPromptText, result, orgtext, pasted);
        }
        /// <summary>
        /// Re-sizes the quick pill when its content changes size, but only while the recording
        /// animation is visible.
        /// </summary>
        private void QuickPillContentSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The guard stops re-entry, since the adjustment updates layout and resizes the
            // window, and that can raise this event again.
            if (_quickAutoSizing)
                return;

            if (GridQuickMicAnimation.Visibility != Visibility.Visible)
                return;

            if (!e.WidthChanged && !e.HeightChanged)
                return;

            _quickAutoSizing = true;
            try
            {
                AdjustQuickMicOverlaySize();
            }
            finally
            {
                _quickAutoSizing = false;
            }
        }

        /// <summary>
        /// Sizes the window to fit the quick-mode element that is visible, places it by the snap,
        /// pin or last-position rules, clamps it into the working area, and applies it in physical
        /// pixels.
        /// </summary>
        private void AdjustQuickMicOverlaySize()
        {
            // Layout is forced first so the sizes of the chosen element reflect its current
            // visibility and content.
            GridQuickRecExpandTray.UpdateLayout();
            this.UpdateLayout();

            // The order of precedence is: Fail tray, then recording animation, then loader, then
            // idle mic.
            FrameworkElement current = quickRecordingState == clsHelper.QuickRecordingState.Fail
                ? GridQuickRecExpandTray
                : (GridQuickMicAnimation.Visibility == Visibility.Visible
                    ? GridQuickMicAnimation
                    : (GridMiciconLoaderAnimation.Visibility == Visibility.Visible
                        ? GridMiciconLoaderAnimation
                        : GridQuickRecMic));

            // Measuring with infinite space gives the element's natural size. Taking the larger of
            // desired and actual size keeps the window from shrinking below what is already drawn.
            current.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            double width = Math.Max(current.DesiredSize.Width, current.ActualWidth);
            double height = Math.Max(current.DesiredSize.Height, current.ActualHeight);

            // Fail tray is hidden/collapsed for one layout pass after quick
            // recording ends, which can momentarily report a tiny measured
            // size. Use a sane floor so WPF → Win32 move/resize values below
            // never reach zero.
            if (quickRecordingState == clsHelper.QuickRecordingState.Fail)
            {
                if (width < 200)
                    width = Math.Max(GridQuickRecExpandTray.ActualWidth, 260);
                if (height < 70)
                    height = Math.Max(GridQuickRecExpandTray.ActualHeight, 86);
            }

            // Any size that collapsed below 2 falls back to 68 DIPs.
            if (width < 2) width = 68;
            if (height < 2) height = 68;

            // The window bounds are turned into physical pixels to pick the screen, and that
            // screen's working area is turned back into DIPs for placement.
            var dpi = VisualTreeHelper.GetDpi(this);
            System.Windows.Forms.Screen screen = GetBestScreenForWindow(
                new System.Drawing.Rectangle(
                    (int)(this.Left * dpi.DpiScaleX),
                    (int)(this.Top * dpi.DpiScaleY),
                    (int)(this.Width * dpi.DpiScaleX),
                    (int)(this.Height * dpi.DpiScaleY)));

            double force_left = screen.WorkingArea.Left / dpi.DpiScaleX;
            double force_right = screen.WorkingArea.Right / dpi.DpiScaleX;
            double force_top = screen.WorkingArea.Top / dpi.DpiScaleY;
            double force_bottom = screen.WorkingArea.Bottom / dpi.DpiScaleY;

            double left;
            double top;

            if (_isInSnapZone)
            {
                // In the snap zone the pill is centred across the working area and rests on its
                // bottom edge. For example, width 260 on a 1920-wide area gives left = 830.
                left = force_left + (force_right - force_left - width) / 2;
                top = force_bottom - height;
            }
            else if (clsHelper.defaultPinToRight && !_userDraggedManually)
            {
                // Pinned to the right edge. A saved Y of 0 counts as no saved position, so the
                // pill is centred vertically.
                left = force_right - width;
                top = lastWindowPosition.Y == 0
                    ? force_top + (force_bottom - force_top - height) / 2
                    : lastWindowPosition.Y;
            }
            else
            {
                // Otherwise the saved position is used. A 0 coordinate falls back to the window's
                // current value.
                left = lastWindowPosition.X == 0 ? this.Left : lastWindowPosition.X;
                top = lastWindowPosition.Y == 0 ? this.Top : lastWindowPosition.Y;
            }

            // Final clamp in screen bounds
            if (top + height > force_bottom)
                top = force_bottom - height;
            // Bottom and right are clamped before top and left. When the pill is larger than the
            // working area, its top-left edge stays visible.
            if (top < force_top)
                top = force_top;
            if (left + width > force_right)
                left = force_right - width;
            if (left < force_left)
                left = force_left;

            ExceptionLogger.Log($"[PIN-DIAG-QR] state={quickRecordingState} dragged={_userDraggedManually} snapZone={_isInSnapZone} pin={clsHelper.defaultPinToRight} last=({lastWindowPosition.X:0},{lastWindowPosition.Y:0}) cur=({this.Left:0},{this.Top:0}) → target=({left:0},{top:0}) size=({width:0}x{height:0}) screenRight={force_right:0}", null, clsHelper.MessageDisplayLevel.Info);

            // The values are turned back into physical pixels for SetWindowPos. For example, at
            // 150% scaling, left 830 becomes 1245.
            int x = (int)Math.Round(left * dpi.DpiScaleX);
            int y = (int)Math.Round(top * dpi.DpiScaleY);
            int cx = (int)Math.Round(width * dpi.DpiScaleX);
            int cy = (int)Math.Round(height * dpi.DpiScaleY);

            // The Win32 call is used only once a window handle exists. Before that, the WPF size
            // and position properties are set directly.
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            if (hWnd != IntPtr.Zero)
                SetWindowPos(hWnd, IntPtr.Zero, x, y, cx, cy, EVENT_SYSTEM_SWITCHSTART);
            else
            {
                this.Width = width;
                this.Height = height;
                this.Left = left;
                this.Top = top;
            }
        }
    }
}
