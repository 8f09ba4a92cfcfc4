/*
 * Handles cancelling the recording overlay and tearing down the WebSocket streaming session.
 * CancelAction first handles an open bottom panel or an active drag, then marks any in-flight
 * processing as cancelled. It then picks one branch from the quick-mode state or the normal
 * recording state. Each branch stops capture, resets the stopwatch and timer, and moves the
 * overlay to Fail or Idle. In WebSocket transcribe mode, capture is released through DisposeAll,
 * which signals cancellation, closes and drops the socket, and clears per-session buffers so the
 * next session starts fresh. In other modes only DisposeWaveIn is called.
 */
using NAudio.CoreAudioApi;
using System;
using System.CodeDom;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using NAudio.Wave;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Media;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Shell;
using System.Windows.Threading;
using FendaNo.Helper;
using FendaNo.Model;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using System.IO.Compression;
using System.Threading.Channels;
using Newtonsoft.Json;
using System.Web;

namespace FendaNo
{
    public partial class frmRecord
    {
        /// <summary>
        /// Routes one cancel request to at most one branch. Early checks can end the call without
        /// touching the recording, and the first matching branch returns or finishes the method.
        /// </summary>
        private async Task CancelAction()
        {
            ExceptionLogger.Log("[CancelAction] CancelAction invoked.", null, clsHelper.MessageDisplayLevel.Info);

            // SPEC: Esc closes BottomPanel overlay without cancelling recording
            if (IsBottomPanelVisible)
            {
                // Only the panel is hidden here, so a recording or processing session keeps
                // running and a second Esc is needed to cancel it.
                IsBottomPanelVisible = false;
                BottomPanelHide();
                return;
            }

            // Ignore ESC if we're in the middle of a drag
            if (_isDragging)
            {
                // The flag is cleared so the Esc ends the drag, and a later Esc is handled as a
                // normal cancel.
                _isDragging = false;
                return;
            }

            // Cancelling while Processing must NOT let the in-flight transcribe/refine
            // complete late and resurrect the overlay. Mark the flag BEFORE signalling
            // the WebSocket so queued handlers can bail cleanly.
            if (IsProcessing)
            {
                MarkProcessingCancelled("CancelAction");
                SignalWebSocketCancel();
            }

            // Mixpanel: dictation_cancelled — fires for any mid-session cancel this
            // function actually handled (recording, processing). Param `reason` distinguishes
            // recording vs processing so mid-stream and mid-API-call cancels can be
            // separated. Wrapped in try/catch — telemetry must never break the cancel path.
            try
            {
                // If both flags were set, the reason reports "recording". The duration is rounded
                // to whole seconds, so 2.6 s is sent as 3.
                if (IsRecording || IsProcessing)
                {
                    Mixpanel?.TrackDictationCancelledAsync(
                        IsRecording ? "recording" : "processing",
                        (int)Math.Round(stopwatch.Elapsed.TotalSeconds),
                        _triggerMode == clsHelper.TriggerMode.Hold ? "quick" : "normal");
                }
            }
            catch (Exception mpEx)
            {
                ExceptionLogger.Log($"[Mixpanel] dictation_cancelled track failed: {mpEx.Message}", null, clsHelper.MessageDisplayLevel.Warning);
            }

            bool isQuickRecording = clsHelper._IsQuickRecording || _triggerMode == clsHelper.TriggerMode.Hold || quickRecordingState != clsHelper.QuickRecordingState.Idle;
            _isNormalRecording = false;

            // Every path past the panel and drag checks clears the quick flag and hotkey state
            // before any branch runs, so a held hotkey cannot restart a session during teardown.
            clsHelper._IsQuickRecording = false;
            ResetHotkeyState();
            CloseTooltip(GridQuickMicAnimation);

            ExceptionLogger.Log("[CancelAction] Hotkey reset and tooltip closed.", null, clsHelper.MessageDisplayLevel.Info);

            // Elapsed is read before any branch stops or resets the stopwatch. The check needs a
            // started stopwatch and excludes processing sessions. With a threshold of 3, a 2.9 s
            // recording truncates to 2 and is discarded, while 3.4 s truncates to 3 and falls
            // through to the state branches.
            TimeSpan recordedDuration = stopwatch.Elapsed;
            if (recordedDuration > TimeSpan.Zero && !IsProcessing && (int)recordedDuration.TotalSeconds < clsHelper.defaultClearRecoringTimer)
            {
                cts?.Cancel();

                // WebSocket transcribe mode releases the whole streaming session but keeps the
                // microphone object because forceDisposeMic is false. Other modes only release the
                // wave input.
                if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                    await DisposeAll(forceDisposeMic: false);
                else
                    DisposeWaveIn();

                // The stopwatch is stopped and then reset to zero, so the next session measures
                // from 00:00 and this short-recording check starts clean.
                stopwatch.Stop();
                timer.Stop();
                stopwatch.Reset();
                lblTimer.Text = "00:00";

                // The short recording is deleted rather than kept for upload, which is why the
                // message says nothing was saved.
                DeleteOutputFileIfExists(_audioFilePath);

                if (PulseBorderAnimation.Visibility == Visibility.Visible)
                    PulseBorderAnimation.Visibility = Visibility.Collapsed;

                ResetOverlayAndQuickUIToIdle();
                clsHelper.ShowMessage($"Recording was under {clsHelper.defaultClearRecoringTimer}s — too short, nothing was saved.", clsHelper.MessageDisplayLevel.Error, 5);

                ExceptionLogger.Log("[CancelAction] Short recording cancelled and UI reset.", null, clsHelper.MessageDisplayLevel.Info);
                return;
            }

            // Quick Recording and Quick Processing share one branch. Both end in the Fail state
            // with an upload tooltip instead of returning to Idle.
            bool isQuickProcessingOrRecording = quickRecordingState == clsHelper.QuickRecordingState.Recording ||
                                                quickRecordingState == clsHelper.QuickRecordingState.Processing;

            if (isQuickProcessingOrRecording)
            {
                cts?.Cancel();

                if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                    await DisposeAll(false);
                else
                    DisposeWaveIn();

                stopwatch.Stop();
                timer.Stop();
                stopwatch.Reset();
                lblTimer.Text = "00:00";

                UpdateQuickRecordingUI(clsHelper.QuickRecordingState.Fail);

                // The empty invocations wait until the dispatcher has run Loaded and then Render
                // work, plus 150 ms, so the Fail tray is laid out before the tooltip anchors to
                // it.
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
                await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                await Task.Delay(150);

                ShowTooltip("Transcript Cancelled. Click to Upload", GridQuickRecExpandTray, 4);

                ExceptionLogger.Log("[CancelAction] Quick recording cancelled.", null, clsHelper.MessageDisplayLevel.Info);
                return;
            }
            // Quick Fail state: honor ESC the same way the Quick Processing branch does,
            // then return the overlay to Idle.
            else if (quickRecordingState == clsHelper.QuickRecordingState.Fail)
            {
                cts?.Cancel();
                if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" &&
                    clsHelper.defaultAPIToggle == "Transcribe")
                    await DisposeAll(false);
                else
                    DisposeWaveIn();

                stopwatch.Stop();
                timer.Stop();
                stopwatch.Reset();
                lblTimer.Text = "00:00";

                // Cancels → demote to Idle (hotkey may still be held; mic stays hover-only).
                MicIcon.MouseEnter += MicHoverIcon_MouseEnter;
                MicIcon.MouseLeave += MicHoverIcon_MouseLeave;

                // Unlike the Recording/Processing branch, a second cancel from Fail discards the
                // failed state and shows no tooltip.
                ResetOverlayAndQuickUIToIdle();
                return;
            }
            else if (recordingState == clsHelper.RecordingState.Recording || recordingState == clsHelper.RecordingState.Pause)
            {
                // Normal Recording or Pause is cancelled into the Fail state. The captured audio
                // is prepared so the user can still upload it from the tooltip.
                try
                {
                    if (PulseBorderAnimation.Visibility == Visibility.Visible)
                        PulseBorderAnimation.Visibility = Visibility.Collapsed;

                    cts?.Cancel();
                    stopwatch.Stop();
                    timer.Stop();
                    stopwatch.Reset();

                    // Pause and restart are disabled because capture has stopped. Prompt, cancel
                    // and options are fully enabled and opaque for the Fail overlay.
                    btnPause.IsEnabled = false;
                    btnRestart.IsEnabled = false;
                    btnPrompt.IsEnabled = true;
                    btnPrompt.Opacity = 1;
                    btnCancel.IsEnabled = true;
                    btnCancel.Opacity = 1;
                    btnOptions.IsEnabled = true;
                    btnOptions.Opacity = 1;

                    if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                        await DisposeAll(forceDisposeMic: false);
                    else
                        DisposeWaveIn();

                    string inputFilePath;

                    try
                    {
                        // The file preparation runs on the thread pool so the UI thread stays
                        // responsive. It receives both the recorded path and the mp3 path.
                        inputFilePath = await Task.Run(() => PreparedAudioFile(_audioFilePath, _mp3FilePath));

                        // A null result means there is no usable file, so the overlay is reset and
                        // the Fail state and tooltip are skipped.
                        if (inputFilePath == null)
                        {
                            _isNormalRecording = false;
                            ResetUIAfterTranscription();
                            ResetHotkeyState();
                            return;
                        }

                        // The prepared path is kept on the form field, separate from the local
                        // variable, for later steps that use the file.
                        this.inputFilePath = inputFilePath;
                    }
                    catch (Exception ex)
                    {
                        // A thrown exception is logged here but does not return. Flow continues
                        // into the Fail state below, and the form field keeps its earlier value.
                        _isNormalRecording = false;
                        ResetUIAfterTranscription();
                        ResetHotkeyState();
                        ExceptionLogger.Log("[CancelAction] Normal recording cancelled.", null, clsHelper.MessageDisplayLevel.Info);
                        ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                            "CancelAction", $"{ex.InnerException?.ToString() ?? ex.Message}\nStackTrace:\n{ex.StackTrace}",
                            "[CancelAction] Normal recording cancelled.");
                    }

                    ExceptionLogger.Log("[CancelAction] Normal recording cancelled.", null, clsHelper.MessageDisplayLevel.Info);
                    _isNormalRecording = false;
                    UpdateOverlayUI(clsHelper.RecordingState.Fail);
                    ResetHotkeyState();

                    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
                    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    await Task.Delay(150);

                    ShowTooltip("Transcript Cancelled. Click to Upload", GridNormalRecExpandedTray, 4);
                }
                catch (Exception ex)
                {
                    clsHelper.ShowMessage("Error encountered during recording cancellation." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                    ExceptionLogger.Log("[CancelAction] Normal recording cancelled.", null, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                        "CancelAction", $"{ex.InnerException?.ToString() ?? ex.Message}\nStackTrace:\n{ex.StackTrace}",
                        "Error encountered during recording cancellation.");
                }
            }
            else if (recordingState == clsHelper.RecordingState.Fail || recordingState == clsHelper.RecordingState.OptionsYesNo || recordingState == clsHelper.RecordingState.NormalMode)
            {
                // The Fail, OptionsYesNo and NormalMode states have nothing in flight to preserve.
                // They return straight to Idle and delete both the recorded and mp3 files.
                if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                    await DisposeAll(forceDisposeMic: false);
                else
                    DisposeWaveIn();

                stopwatch.Stop();
                timer.Stop();
                stopwatch.Reset();
                lblTimer.Text = "00:00";

                UpdateOverlayUI(clsHelper.RecordingState.Idle);

                btnPause.IsEnabled = false;
                btnRestart.IsEnabled = false;
                btnPrompt.IsEnabled = true;
                btnPrompt.Opacity = 1;
                btnCancel.IsEnabled = true;
                btnCancel.Opacity = 1;
                btnOptions.IsEnabled = true;
                btnOptions.Opacity = 1;

                DeleteOutputFileIfExists(_audioFilePath);
                DeleteOutputFileIfExists(_mp3FilePath);
                ExceptionLogger.Log("[CancelAction] Overlay icon set to Idle after fail.", null, clsHelper.MessageDisplayLevel.Info);
            }
            else if (recordingState == clsHelper.RecordingState.Processing)
            {
                // Cancelling during processing signals both the local token and the WebSocket,
                // then shows the same Fail tray and upload tooltip as a cancelled recording.
                try
                {
                    cts?.Cancel();
                    SignalWebSocketCancel();

                    if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                        await DisposeAll(forceDisposeMic: false);
                    else
                        DisposeWaveIn();

                    stopwatch.Stop();
                    stopwatch.Reset();
                    timer.Stop();
                    UpdateOverlayUI(clsHelper.RecordingState.Fail);

                    btnOptions.IsEnabled = false;
                    btnPrompt.IsEnabled = false;
                    btnCancel.IsEnabled = true;
                    btnCancel.Opacity = 1;
                    btnOptions.IsEnabled = true;
                    btnOptions.Opacity = 1;

                    // The raw and refined text are emptied so partial results from the cancelled
                    // request are not shown or reused.
                    clsHelper.rowText = "";
                    clsHelper.refineText = "";

                    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
                    await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
                    await Task.Delay(150);

                    ShowTooltip("Transcript Cancelled. Click to Upload", GridNormalRecExpandedTray, 4);

                    ExceptionLogger.Log("[CancelAction] Processing recording cancelled.", null, clsHelper.MessageDisplayLevel.Info);
                }
                catch (Exception ex)
                {
                    clsHelper.ShowMessage("Error encountered during recording cancellation." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                    ExceptionLogger.Log("[CancelAction] Processing recording cancelled.", null, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                        "CancelAction", $"{ex.InnerException?.ToString() ?? ex.Message}\nStackTrace:\n{ex.StackTrace}",
                        "Error encountered during recording cancellation.");
                }
            }
        }

        #region Web Socket
        /// <summary>
        /// Fully releases all WebSocket and audio resources.
        /// </summary>
        private async Task DisposeAll(bool forceDisposeMic)
        {
            // Measures the whole teardown so the completion log reports its duration.
            var disposeStopwatch = Stopwatch.StartNew();
            try
            {
                Helper.ExceptionLogger.Log("[WS-DISPOSE] Full dispose started", null, clsHelper.MessageDisplayLevel.Info);

                // 1. Cancel all background streaming
                SignalWebSocketCancel();       // ← fixes false stream error
                // Marking the socket unhealthy before teardown lets code that checks the flag stop
                // treating the connection as usable.
                _wsHealthy = false;

                // CRITICAL: Always reset Quick Recording flag on dispose/cancel
                // This prevents the Up thread from triggering Quick mode after cancel
                clsHelper._IsQuickRecording = false;

                // Tear down any in-flight bleed detector so the next session starts
                // with a fresh baseline and a fresh session context.
                try { _bleedDetector?.StopAndReport("session"); _bleedDetector?.Dispose(); _bleedDetector = null; } catch { /* no-op */ }

                // Capture is stopped first so no more audio is produced. Then the channel writer
                // is completed so readers can drain and end, and then the token is cancelled. Each
                // step has its own try, so one failure does not skip the rest.
                try { _webSocketWaveIn?.StopRecording(); } catch { /* no-op */ }
                try { _wsChannel?.Writer.TryComplete(); } catch { /* no-op */ }
                try { _wsCts?.Cancel(); } catch { /* no-op */ }

                // A graceful close is attempted only on an open socket, because other states
                // cannot send a close frame.
                if (_ws?.State == WebSocketState.Open)
                {
                    try
                    {
                        // FIX: short timeout so CloseOutputAsync cannot hang forever
                        using var closeCts = new CancellationTokenSource(1000);
                        // The close is capped at 1000 ms. A timeout or other failure is swallowed
                        // because Abort runs right after in every case.
                        await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Dispose", closeCts.Token);
                    }
                    catch (OperationCanceledException) { /* timed out — ws.Abort() does the real work */ }
                    catch { /* no-op — ws.Abort() still called next */ }
                }

                // 5. Close socket
                try { _ws?.Abort(); } catch { /* no-op */ }   // force close if stalled in native TLS
                // After Abort and Dispose the field is nulled, so later checks such as the Open
                // test above see no socket.
                try { _ws?.Dispose(); } catch { /* no-op */ }
                _ws = null;

                // 6. WaveIn proper disposal
                DisposeWaveWriterSafe();

                // With forceDisposeMic false, the stopped wave input and its device index are kept
                // for reuse by the next session. Only a forced dispose releases the microphone.
                if (forceDisposeMic)
                {
                    try
                    {
                        if (_webSocketWaveIn != null)
                        {
                            // The handlers are detached before Dispose so no late callbacks reach
                            // a session that is being torn down.
                            _webSocketWaveIn.DataAvailable -= WebSocketWaveIn_DataAvailable;
                            _webSocketWaveIn.RecordingStopped -= WebSocketWaveIn_Stopped;
                            _webSocketWaveIn.Dispose();
                        }
                    }
                    catch { /* no-op */ }
                    // The field is nulled and the device index set to -1 even if Dispose threw, so
                    // no stale device is reused.
                    _webSocketWaveIn = null;
                    _webSocketWaveInDeviceIndex = -1;
                }

                // Reset the background session-start task state so the next session
                // runs it fully again.
                _startSessionTask = null;

                // Per-session transcript, channel, token, final-result handle and replay buffer
                // are cleared, and the replay counter is set to zero, so nothing from this session
                // leaks into the next one.
                _interimTranscript = string.Empty;
                _finalSegments.Clear();
                _wsChannel = null;
                _wsCts = null;
                _finalReceived = null;
                _wsReplayBuffer = null;      // drop old-session replay audio (memory)
                _replayEnqueueCount = 0L;
                // Network-change notifications are dropped so a connectivity event cannot act on
                // the disposed session.
                UnsubscribeNetworkChange();

                // Log how long the full dispose took.
                disposeStopwatch.Stop();
                Helper.ExceptionLogger.Log($"[WS-DISPOSE] Full dispose completed in {disposeStopwatch.ElapsedMilliseconds}ms", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                // Any exception outside the inner try blocks is only logged. The state resets
                // after the failing statement are skipped in that case.
                Helper.ExceptionLogger.Log("[WS-DISPOSE] Failed during dispose", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }
        #endregion
    }
}
