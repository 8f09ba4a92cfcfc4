/*
 * Handles two recording controls of the record window: restarting a live recording from zero and
 * stopping it for processing. Both choose their path from the same two settings: the streaming
 * socket session when clsHelper.defaultAudioProcessingMode is "WebSocketBase" and defaultAPIToggle
 * is "Transcribe", and the WaveIn capture otherwise. Restart tears down the current session,
 * resets stopwatch, timer and elapsedOffset, then starts a new session. Stop freezes the timer
 * label, locks most tray buttons and asks the capture to stop, under waveLock with the isStopping,
 * isStarting and isPausing flags.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Identity.Client;
using NAudio.Wave;
using FendaNo.Helper;
using FendaNo.Model;
using Button = System.Windows.Controls.Button;
using Point = System.Windows.Point;

namespace FendaNo
{
    public partial class frmRecord : Window
    {
        private async void Restart_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("[Restart_Click] Restart button clicked.", null, clsHelper.MessageDisplayLevel.Info);

            // Reset Tray UI and make it ready to log
            BottomPanelHide();

            // A click that ends a drag of the window is swallowed here and the flag cleared, so
            // only the next real click restarts.
            if (_isDragging)
            {
                _isDragging = false;
                return; // ignore click while dragging
            }

            // When the quota check returns true, nothing is stopped or reset and the current
            // recording carries on.
            if (RefuseResumeIfQuotaExhausted(nameof(Restart_Click))) return;

            try
            {
                // ------------------------------------------------------------
                // STEP 1 — Stop the current active session
                // ------------------------------------------------------------
                if (_ws != null && _ws.State == WebSocketState.Open)
                {
                    ExceptionLogger.Log("[Restart_Click] Stopping WebSocket recording", null, clsHelper.MessageDisplayLevel.Info);
                    // An open socket means the streaming session is live, so it is torn down with
                    // DisposeAll(false); a socket in any other state falls to the WaveIn cleanup
                    // instead.
                    await DisposeAll(false);
                }
                else
                {
                    ExceptionLogger.Log("[Restart_Click] Stopping normal recording", null, clsHelper.MessageDisplayLevel.Info);

                    // CleanupAudio detaches the handlers before it releases the capture, so the
                    // old device's stop is not taken for the end of the restarted recording.
                    CleanupAudio();
                }

                // The Stop button is dimmed while the old session is replaced, and is brought back
                // to full opacity once the new session has been started.
                btnStop.Opacity = 0.5;
                // Prepare UI for freshly restart
                timer.Stop();
                stopwatch.Stop();
                stopwatch.Reset();
                // Clearing elapsedOffset drops time kept from before a pause, so the label counts
                // from 00:00 rather than adding the old total.
                elapsedOffset = TimeSpan.Zero;
                lblTimer.Text = "00:00";
                ShowTooltip("Recording Restarted", OverlayForm, 2);
                stopwatch.Start();
                timer.Start();
               


                // ------------------------------------------------------------
                // STEP 2 — Give WaveIn one last block to arrive
                // ------------------------------------------------------------
                ExceptionLogger.Log("[Restart_Click] Recording reset and restarting...", null, clsHelper.MessageDisplayLevel.Info);
                await Task.Delay(80);

                // UI → back to "recording" state
                UpdateOverlayUI(clsHelper.RecordingState.Recording);

                // ------------------------------------------------------------
                // STEP 3 — Start a brand new recording session
                // ------------------------------------------------------------
                if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                {
                    ExceptionLogger.Log("[Restart_Click] Starting NEW WebSocket session", null, clsHelper.MessageDisplayLevel.Info);

                    // The socket session task is stored, not awaited, so the handler finishes
                    // while the connection opens.
                    _startSessionTask = StartWebSocketSessionAsync();
                    StartMaxDurationTimer(); // restart the client-side cap
                }
                else
                {
                    ExceptionLogger.Log("[Restart_Click] Starting normal WaveIn recording", null, clsHelper.MessageDisplayLevel.Info);

                    await StartWaveInRecording(false);
                }
                btnStop.Opacity = 1;
                ExceptionLogger.Log("[Restart_Click] Restart completed successfully.", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[Restart_Click] Restart failed", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }
        /// <summary>
        /// Stops the active recording session (WebSocket-based or normal WaveIn recording).
        /// Ensures all streams are properly flushed, disposed, and resources are cleaned up.
        /// </summary>
        private async Task StopRecording()
        {
            // Buttons are disabled before any stop work, so Stop, Pause, Resume or Restart can't
            // be pressed during processing; Cancel and Options stay enabled.
            try
            {
                ExceptionLogger.LogRecording("STOPPED");

                ExceptionLogger.Log("[StopRecording] StopRecording invoked.", null, clsHelper.MessageDisplayLevel.Info);
                this.Opacity = 0.95;


                // 🔹 Step 1: UI state
                UpdateOverlayUI(clsHelper.RecordingState.Processing);
                btnPrompt.IsEnabled = false;
                btnPrompt.Opacity = 0.8;
                btnStop.IsEnabled = btnPause.IsEnabled = btnResume.IsEnabled = btnRestart.IsEnabled = false;
                btnUploadFile.IsEnabled = false;
                btnCancel.IsEnabled = btnOptions.IsEnabled = true;
                if (clsHelper.defaultRecordStartSound)
                    Helper.AudioManager.Play("stop");

                if (stopwatch.IsRunning)
                {
                    stopwatch.Stop();
                    timer.Stop();
                    // The label shows the stopped total, stopwatch plus elapsedOffset: 50 s plus
                    // 70 s shows 02:00. The mm part is the minutes component only, so 1 h 05 min
                    // shows 05:00.
                    lblTimer.Text = (stopwatch.Elapsed + elapsedOffset).ToString(@"mm\:ss");
                }

                if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                    await StopRecordingCommonAsync(false);
                else
                {
                    ExceptionLogger.Log("\n[WHISPER-FLOW] ▶ STEP 2: WHISPER RECORDING STOP — flushing mic, waiting for WaveIn_RecordingStopped", null, clsHelper.MessageDisplayLevel.Info);

                    // A stop already in progress, or a start not yet finished, ends this call
                    // here, after the UI changes above have been made.
                    if (isStopping || isStarting)
                    {
                        return;
                    }

                    lock (waveLock)
                    {
                        isPausing = false;
                        // isStopping is set under waveLock before the device is told to stop, so
                        // code reading the flags under the same lock sees the stop as requested.
                        isStopping = true;

                       
                        if (waveIn == null)
                        {
                            // With no capture device there is nothing to stop, so the stop is
                            // finished here directly.
                            FinalizeStop();
                            return;
                        }

                        if (waveIn != null)
                        {
                            // Only the stop is requested here; the log line above names
                            // WaveIn_RecordingStopped as the step that follows. If the request
                            // throws, the audio is cleaned up at once instead.
                            try { waveIn?.StopRecording(); }
                            catch (Exception exStop)
                            {
                                ExceptionLogger.Log("[StopRecording ERROR] " + exStop.Message, exStop, clsHelper.MessageDisplayLevel.Warning);
                                CleanupAudio();
                            }
                        }
                        else
                        {
                            CleanupAudio();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is shown to the user for 5 seconds, logged, and sent with the inner
                // exception or message plus stack trace.
                clsHelper.ShowMessage("Failed to stop recording." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("[StopRecording ERROR] " + ex.Message, ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, $"{nameof(StopRecording)}", $"{ex.InnerException?.ToString() ?? ex.Message}\nStackTrace:\n{ex.StackTrace}", "StopRecording ERROR]");
            }
        }
    }
}
