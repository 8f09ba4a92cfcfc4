/*
 * Handles the end of a quick-recording session when the realtime WebSocket fails. It also runs the
 * prompt rewrite and paste once a transcript exists, and supplies helpers the setup wizard uses to
 * show, hide and reset the recording pill. The methods share the socket fields (_ws, _wsCts,
 * _wsChannel, _wsHealthy, _finalReceived), the transcript buffers and quickRecordingState. The
 * failure handlers abort and null the socket. ResetQuickRecordingState drops whatever references
 * remain. Callers reset the UI with ResetUIAfterTranscription before ResetQuickRecordingState.
 * _processingCancelled lets a cancel that arrives mid-flight stop a paste and the final reset.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FendaNo.Helper;
using FendaNo.Model;
using static NAudio.Wave.WaveFileWriter;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for frmRecord.xaml
    /// </summary>
    public partial class frmRecord : Window
    {
        /// <summary>
        /// Sends the raw transcript (clsHelper.rowText) through the chosen prompt, then pastes the
        /// rewrite. A missing response or an exception before the paste leaves the session in its
        /// retry/upload state instead of resetting it. A cancel stops the paste and skips the reset
        /// entirely.
        /// </summary>
        public async Task ChatCompletionTranscribeAndPaste(int promptId)
        {
            // When true, the finally block skips its reset, so the failed session stays on screen
            // for retry or upload.
            bool keepFailState = false;   // Android parity: a failed prompt keeps the session (upload_state + recording) for retry
            // Separates failures before the paste from failures after it. Only a pre-paste failure
            // sets keepFailState in the catch block.
            bool reachedPaste = false;
            try
            {
                // Get prompt name for analytics
                var prompt = clsHelper.objUserPromptList.FirstOrDefault(x => x.Id == promptId);
                // An id that matches no prompt gives "Default". That value reaches
                // CopyPasteAndAlert as promptType.
                string promptType = prompt?.PromptTitle ?? "Default";

                // The token is passed to the refine call and cancels after 25 seconds. It is
                // disposed when the try block exits.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));

                // Start the prompt-transform call first and show the processing tooltip
                // while it runs.
                var responseTask = APIHelper.AlertWindowRefineText(
                    clsHelper.rowText,
                    "",
                    promptId,
                    clsHelper.defaultUserToggle,
                    cts.Token
                );

                // Queued at Loaded priority, then yields through Loaded and Render, so the tooltip
                // is drawn after pending layout and rendering. The refine request is already
                // running meanwhile.
                await Dispatcher.InvokeAsync(async () =>
                {
                    await Dispatcher.Yield(DispatcherPriority.Loaded);
                    await Dispatcher.Yield(DispatcherPriority.Render);
                    ShowTooltip("Processing audio", MicIconLoaderAnimContainer, 3);
                }, DispatcherPriority.Loaded);

                // A timeout or request error that surfaces as an exception lands in the catch
                // block with reachedPaste still false.
                var response = await responseTask;

                // A null response or null Data counts as a failed rewrite, not as an empty one.
                if (response == null || response.Data == null)
                {
                    // Mixpanel: AI rewrite failed
                    Mixpanel?.TrackAiRewriteFailedAsync("empty_response");

                    ExceptionLogger.Log(
                        $"[CHAT-FAIL] Prompt rewrite failed ({response?.Message ?? "no response"}) → " +
                        "retry/upload state, recording kept (Android sttController 'keeping session owner for retry' parity; was a misleading 'No audio' that discarded the transcript)",
                        null,
                        clsHelper.MessageDisplayLevel.Error
                    );
                    // Clears the transcript buffers and aborts any socket left from the session.
                    // The returned early path still runs finally.
                    CleanupWebSocket();
                    // After a cancel, neither the fail state nor the reset in finally applies,
                    // because both are gated on _processingCancelled.
                    if (!_processingCancelled)
                    {
                        // Set before ResetUploadfile so that finally leaves the session as it is,
                        // even though the method returns here.
                        keepFailState = true;
                        ResetUploadfile();
                    }
                    return;
                }

                // Checked only after the response arrives, so a result that comes back after a
                // cancel is dropped rather than pasted.
                if (_processingCancelled)
                {
                    ExceptionLogger.Log(
                        "[WS-CANCEL] Cancelled during refine — discarding result, no paste.",
                        null,
                        clsHelper.MessageDisplayLevel.Info);
                    return;
                }

                // Null Data parses as "{}", so every property lookup below misses. Malformed JSON
                // throws into the catch block and keeps the retry state.
                var jsonElement = JsonDocument.Parse(response.Data?.ToString() ?? "{}").RootElement;

                // A missing property gives an empty string. A non-string value makes GetString
                // throw, which sends control to the catch block.
                clsHelper.refineText = jsonElement.TryGetProperty("completionResultText", out var completionResultEl)
                    ? completionResultEl.GetString() ?? string.Empty
                    : string.Empty;

                // An empty rewrite pastes the raw cleaned transcript instead of "".
                if (string.IsNullOrWhiteSpace(clsHelper.refineText))
                {
                    ExceptionLogger.Log(
                        "[CHAT-EMPTY] Prompt rewrite returned empty text → pasting the raw transcript (Android runPromptById 'returning base text' parity)",
                        null,
                        clsHelper.MessageDisplayLevel.Warning);
                    // The raw transcript replaces an empty or whitespace-only rewrite, so the
                    // paste below never receives "".
                    clsHelper.refineText = clsHelper.rowText;
                }

                // Timings may arrive with a trailing "s", for example "1.42s" gives 1.42. Any
                // value that cannot be parsed becomes 0.0. The server writes a "." decimal point
                // whatever the locale.
                clsHelper.whisperAPIProcess = jsonElement.TryGetProperty("whisperTime", out var whisperEl) &&
                    double.TryParse(whisperEl.ToString().TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out var wt)
                    ? wt
                    : 0.0;


                // Parsed the same way as whisperTime. For example, "0.87s" trims to "0.87" and
                // gives 0.87, while "n/a" gives 0.0.
                clsHelper.chatComplitionAPIProcess = jsonElement.TryGetProperty("completionTime", out var compEl) &&
                    double.TryParse(compEl.ToString().TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out var ct)
                    ? ct
                    : 0.0;

                // Set before the resets and the paste, so an exception thrown by CopyPasteAndAlert
                // no longer counts as a pre-paste failure.
                reachedPaste = true;
                // Resets before pasting. With keepFailState false, finally calls these two resets
                // again unless a cancel happened meanwhile.
                ResetUIAfterTranscription();
                ResetQuickRecordingState();
                // Receives both the rewritten and the raw text, so both are available after the UI
                // has gone back to idle.
                await CopyPasteAndAlert(
                    clsHelper.refineText,
                    clsHelper.rowText,
                    promptId,
                    promptType  // pass actual promptType
                );

                // Save to archive in background (don't await - don't block user)
                _ = Task.Run(() => SaveApiLogs());
            }
            catch (Exception ex)
            {
                // Mixpanel: AI rewrite failed
                Mixpanel?.TrackAiRewriteFailedAsync(ex.GetType().Name);

                // Logged before the branch below, so every failure is recorded, including ones
                // after the paste.
                ExceptionLogger.Log(
                    "[ChatCompletionTranscribeAndPaste] FAILED → retry/upload state, recording kept (Android parity)",
                    ex,
                    clsHelper.MessageDisplayLevel.Error
                );
                // Failures after the paste leave keepFailState false, so finally still resets the
                // recording state.
                if (!_processingCancelled && !reachedPaste)
                {
                    // A pre-paste failure keeps the session visible for retry/upload fallback.
                    // Post-paste failures keep the pasted state untouched.
                    keepFailState = true;
                    // Wrapped in its own try, so an error here cannot escape the catch block and
                    // skip finally.
                    try { ResetUploadfile(); } catch { }
                }
            }
            finally
            {
                // Runs on success and on post-paste failure. It is skipped on a cancel or a kept
                // fail state.
                if (!_processingCancelled && !keepFailState)
                {
                    // -1 clears the selected prompt for the next recording.
                    _selectedPromptId = -1;

                    // Always executed once
                    ResetUIAfterTranscription();
                    ResetQuickRecordingState();
                }
            }
        }

        /// <summary>
        /// FATAL WebSocket failure handler.
        /// This method permanently disables the realtime streaming session.
        /// After this method executes, no audio chunk may ever be sent.
        /// </summary>
        private void FailWebSocket(string reason = null)
        {
            // Marks the realtime socket dead and tears it down in a fixed order. First it
            // completes the chunk channel, then cancels the token, starts a close and disposes,
            // and finally cancels _finalReceived. The _wsHealthy check makes a second call a no-op
            // until the flag is set healthy again.
            try
            {
                // Prevent repeated execution
                if (!_wsHealthy)
                    return;

                // Immediately mark as unhealthy
                _wsHealthy = false;

                ExceptionLogger.Log(
                    $"[WS] FAIL triggered. Reason: {reason ?? "Unknown"}",
                    null,
                    clsHelper.MessageDisplayLevel.Warning
                );

                // ---------------------------------------------------
                // 1. Close audio channel immediately
                // Prevent any further chunk writes
                // ---------------------------------------------------
                try
                {
                    // Completing the writer first makes later chunk writes fail before the socket
                    // itself goes away. TryComplete returns false, rather than throwing, if the
                    // writer is already complete.
                    _wsChannel?.Writer.TryComplete();
                }
                catch
                {
                }

                // ---------------------------------------------------
                // 2. Cancel websocket token
                // Stops sender loop and connection operations
                // ---------------------------------------------------
                try
                {
                    // Cancels only once, which stops the sender loop and any connect or receive
                    // still using this token.
                    if (_wsCts != null && !_wsCts.IsCancellationRequested)
                        _wsCts.Cancel();
                }
                catch
                {
                }

                // ---------------------------------------------------
                // 3. Abort websocket immediately
                // Do NOT wait for graceful close
                // ---------------------------------------------------
                try
                {
                    if (_ws != null)
                    {
                        // CloseAsync is only started in Open or CloseReceived. It is not awaited,
                        // so Dispose runs straight after it.
                        if (_ws.State == WebSocketState.Open ||
                            _ws.State == WebSocketState.CloseReceived)
                        {
                            _ = _ws.CloseAsync(
                                WebSocketCloseStatus.InternalServerError,
                                "FailWebSocket",
                                CancellationToken.None
                            );
                        }

                        _ws.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log(
                        "[WS] Error during socket dispose",
                        ex,
                        clsHelper.MessageDisplayLevel.Warning
                    );
                }

                // ---------------------------------------------------
                // 4. Prevent accidental reuse
                // ---------------------------------------------------
                _ws = null;

                // Release final waiters if any
                try
                {
                    // Awaiters of _finalReceived see a cancelled task, which await turns into a
                    // TaskCanceledException. The mid-recording handler instead completes it with
                    // false.
                    _finalReceived?.TrySetCanceled();
                }
                catch
                {
                }

                ExceptionLogger.Log(
                    "[WS] WebSocket marked unhealthy",
                    null,
                    clsHelper.MessageDisplayLevel.Info
                );
            }
            catch (Exception ex)
            {
                // The outer catch keeps this method from throwing into whichever loop or callback
                // reported the failure.
                ExceptionLogger.Log(
                    "[WS] FailWebSocket crashed",
                    ex,
                    clsHelper.MessageDisplayLevel.Error
                );
            }
        }

        /// <summary>
        /// Clears the transcript buffers, cancels the token, then aborts and disposes the socket.
        /// The fields keep their references; ResetQuickRecordingState nulls them later. Any
        /// exception ends the sequence silently at that step.
        /// </summary>
        private void CleanupWebSocket()
        {
            try
            {
                _micStopRequested = false; // reset for minifaced mode
                                           // Reset transcript buffers
                _interimTranscript = string.Empty;
                _finalSegments.Clear();


                _wsCts?.Cancel();
                // Abort drops the connection without a close handshake, and Dispose follows.
                _ws?.Abort();
                _ws?.Dispose();
            }
            catch { }
        }



        /// <summary>
        /// Wizard-only: cancel the "Test Voice Recording" control without warning chimes
        /// or paste, and reset the hotkey and recording flags.
        /// </summary>
        public void ResetWizardTestRecording()
        {
            try
            {
                // A test counts as in flight if the state machine is not idle or the
                // quick-recording flag is still set.
                bool inFlight = quickRecordingState != clsHelper.QuickRecordingState.Idle
                                || clsHelper._IsQuickRecording;
                if (inFlight)
                {
                    ExceptionLogger.Log(
                        "[Wizard] Cancelling in-flight test recording",
                        null,
                        clsHelper.MessageDisplayLevel.Info);
                    // Marked cancelled before the cancel call, so a rewrite that finishes later
                    // drops its result and skips the paste.
                    MarkProcessingCancelled("Wizard");
                    WebSocketQuickRecordingCancel();
                }
                // These resets run whether or not anything was recording, so the wizard always
                // leaves with clean hotkey and recording flags.
                ResetHotkeyState();
                _isNormalRecording = false;
                clsHelper._IsQuickRecording = false;

                // If nothing was recording the UI may be mid-preview; restore idle.
                if (!inFlight && quickRecordingState != clsHelper.QuickRecordingState.Idle)
                    UpdateQuickRecordingUI(clsHelper.QuickRecordingState.Idle);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[ResetWizardTestRecording] failed", ex,
                    clsHelper.MessageDisplayLevel.Warning);
            }
        }

        /// <summary>
        /// Wizard-only: show the pill hidden at an off-screen location (opacity 0),
        /// keep it topmost and apply the Idle state when idle.
        /// </summary>
        public void ShowQuickRecordingIconForWizard()
        {
            try
            {
                // Invoke is synchronous, so the pill is placed and shown before this method
                // returns.
                Dispatcher.Invoke(() =>
                {
                    // Opacity 0 at -32000,-32000 keeps the window created and rendered without it
                    // ever appearing on screen.
                    Opacity = 0;
                    Left = -32000;
                    Top = -32000;
                    if (!IsVisible) Show();   // first-ever show only; renders at the off-screen slot
                    Topmost = true;
                    // Called after Topmost is set so the window is pushed back above other topmost
                    // windows.
                    ReassertTopmost();
                    // A pill already in a recording state keeps its UI. Only an idle pill is
                    // redrawn.
                    if (quickRecordingState == clsHelper.QuickRecordingState.Idle)
                        UpdateQuickRecordingUI(clsHelper.QuickRecordingState.Idle);
                });
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[ShowQuickRecordingIconForWizard] failed", ex,
                    clsHelper.MessageDisplayLevel.Warning);
            }
        }

        /// <summary>
        /// Wizard-only: hide the pill again when the user leaves the voice step.
        /// Idempotent (may be called when already hidden). Opacity is restored so the
        /// window is never left at opacity 0.
        /// </summary>
        public void HideForWizard()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    // Checking IsVisible first lets repeated calls skip the Hide.
                    if (IsVisible)
                        Hide();
                    Opacity = 1;                                       // never leave a window-level opacity-0 pill behind
                });
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[HideForWizard] failed", ex,
                    clsHelper.MessageDisplayLevel.Warning);
            }
        }

        /// <summary>
        /// Idle-return position resolution. Pin-to-right ON → right edge;
        /// otherwise the remembered window position.
        /// </summary>
        public void RestoreConfiguredPosition()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    // The pin setting is read at call time, so a change made in settings applies
                    // at the next idle return.
                    if (clsHelper.defaultPinToRight)
                        AdjustMicPositionToRight(true, true);
                    else
                        RestoreWindowPosition();
                });
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[RestoreConfiguredPosition] failed", ex,
                    clsHelper.MessageDisplayLevel.Warning);
            }
        }

        /// <summary>
        /// Returns the pill to idle and clears session-level state: hotkey, timer, transcript
        /// buffers and socket references. It touches lblTimer directly, so it runs on the UI
        /// thread; the fallback path uses Dispatcher.InvokeAsync for this.
        /// </summary>
        private void ResetQuickRecordingState()
        {
            // A Fail state is not switched to Idle, so the failure UI stays visible after the
            // reset.
            try
            {
                // Check current state BEFORE setting to Idle
                if (quickRecordingState != clsHelper.QuickRecordingState.Idle && quickRecordingState != clsHelper.QuickRecordingState.Fail)
                {
                    // Reset to idle state
                    UpdateQuickRecordingUI(clsHelper.QuickRecordingState.Idle);
                }

                ResetHotkeyState();                           // No PTT action should survive the recording owner change.
                clsHelper._IsQuickRecording = false;          // Set AFTER UI check
                _wsHealthy = false;          // WS belongs to the finished session
                                             // Stop timer
                _longPressReported = false;
                // The timer, stopwatch and elapsed offset are all reset, so the next session's
                // display starts from 00:00.
                timer?.Stop();
                stopwatch?.Stop();
                stopwatch?.Reset();
                elapsedOffset = TimeSpan.Zero;
                lblTimer.Text = "00:00";


                // Reset transcript buffers
                _finalSegments.Clear();
                _interimTranscript = string.Empty;

                // Drop websocket references
                _wsChannel = null;
                _wsCts = null;
                _ws = null;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[ResetQuickRecordingState] FAILED", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }

        // Fallback after the realtime WebSocket failed: close the WAV writer and run the
        // file-based stop/transcription pipeline.
        async Task ProcessOldEngineAfterWsFailure()
        {
            // Runs the file-based path on the WAV already being written. Any exception resets the
            // UI and shows an error message, and finally always clears the socket state.
            try
            {
                Mixpanel?.TrackTranscriptionFailedAsync("realtime_ws_failed");

                ExceptionLogger.Log(
                    "[REATTEMPT] All realtime WS retries exhausted " +
                    "(bootstrap/persistent/stop-time + grace) → AUTO fallback to file-based " +
                    "HTTP transcription on the saved WAV (no user action). Matches Android " +
                    "postProcessAndDispatch(realtimeTranscript=null).",
                    null, clsHelper.MessageDisplayLevel.Warning);
                ExceptionLogger.Log("[OLD ENGINE] Processing WAV file", null, clsHelper.MessageDisplayLevel.Info);

                // The writer is disposed before FinalizeStop so that the stop pipeline works on a
                // closed WAV file.
                DisposeWaveWriterSafe();
                FinalizeStop();

                // FinalizeStop is called synchronously, so this message follows its return.
                ExceptionLogger.Log("[OLD ENGINE] Transcription completed", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[OLD ENGINE] FAILED", ex, clsHelper.MessageDisplayLevel.Error);
                try
                {
                    // The resets touch UI elements, so they are marshalled to the dispatcher.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        ResetUIAfterTranscription();
                        ResetQuickRecordingState();
                    });
                }
                catch { }
                // Shown for 5 units of the message helper's duration, after the UI has been reset.
                clsHelper.ShowMessage("Couldn't process the recording. Please try again.",
                    clsHelper.MessageDisplayLevel.Error, 5);
            }
            finally
            {
                // Runs on success and on failure, clearing the buffers and any socket left over.
                CleanupWebSocket();
            }
        }

        /// <summary>
        /// Handles a socket failure while recording is still running. It stops chunk sending, sends
        /// the deferred finalize for the failed session, and aborts and nulls the socket. It then
        /// completes _finalReceived with false so a waiter can continue without the realtime
        /// transcript.
        /// </summary>
        private void HandleWebSocketFailureMidRecording(string reason = "")
        {
            // After a session cancel, the failure is only logged and nothing is torn down.
            if (_sessionCancelled)
            {
                ExceptionLogger.Log(
                    "[WS] Mid-recording failure ignored (session cancelled): " + reason,
                    null,
                    clsHelper.MessageDisplayLevel.Info);
                return;
            }

            bool lockHeld = false;
            // A bounded 200 ms wait serialises concurrent failure handlers. On timeout the handler
            // still runs, just without the lock.
            try
            {
                // Re-entrancy guard: serialize concurrent failure handlers through the
                // session transition lock. Bounded wait = no deadlock.
                lockHeld = _sessionTransitionLock.Wait(TimeSpan.FromMilliseconds(200));
            }
            catch
            {
            }

            try
            {
                if (!lockHeld)
                {
                    ExceptionLogger.Log(
                        "[WS] Failure handler proceeding without session lock (timed out).",
                        null,
                        clsHelper.MessageDisplayLevel.Warning);
                }

                ExceptionLogger.Log(
                    $"[WS] 💥 Failure during recording → {reason}",
                    null,
                    clsHelper.MessageDisplayLevel.Error
                );

                // ==========================================
                // MARK TO STOP ALL FUTURE CHUNK SENDS
                // ==========================================
                _wsHealthy = false;
                // Records that the failure happened mid-recording, separately from the health flag
                // that blocks further sends.
                _wsFailedMidRecording = true;
                // The session id is read once and checked for blank, so the finalize call always
                // gets a non-empty id.
                string failedSessionId = _transcriptionSessionId;
                if (!string.IsNullOrWhiteSpace(failedSessionId))
                    SendDeferredSessionFinalize(failedSessionId, false);

                // --------------------------------------------------
                // ABORT WEBSOCKET IMMEDIATELY
                // Do NOT wait for graceful close
                // --------------------------------------------------
                try
                {
                    _wsCts?.Cancel();
                }
                catch
                {
                }

                try
                {
                    // Abort is used instead of CloseAsync, so nothing waits on the server.
                    _ws?.Abort();
                }
                catch
                {
                }

                try
                {
                    _ws?.Dispose();
                }
                catch
                {
                }

                _ws = null;
                // The channel is nulled without completing its writer. The false health flag set
                // above is what stops the sends.
                _wsChannel = null;

                // Release WaitForFinalAsync() immediately
                _finalReceived?.TrySetResult(false);

                ExceptionLogger.Log(
                    "[WS-FAIL] Cleanup completed",
                    null,
                    clsHelper.MessageDisplayLevel.Info
                );

                return;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(
                    "[WS-FAIL] ❌ Cleanup crashed",
                    ex,
                    clsHelper.MessageDisplayLevel.Error
                );

                return;
            }
            finally
            {
                // Released only when Wait succeeded, so the semaphore count is not raised above
                // what it was before.
                if (lockHeld)
                {
                    try { _sessionTransitionLock.Release(); } catch { }
                }
            }
        }
    }
}
