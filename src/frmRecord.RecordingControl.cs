/*
 * Drives the floating recorder window through its recording lifecycle. It switches the
 * quick-recording overlay between idle, recording, processing and fail visuals, starts and stops
 * normal recordings from clicks and hotkeys, pauses them, and checks the microphone before
 * capture. Start and stop requests go through SafeStartRecordingAsync and SafeStopRecordingAsync,
 * which share audioMutex, so only one runs at a time and a request that finds it taken is dropped
 * rather than queued. Shown elapsed time is the stopwatch plus elapsedOffset, refreshed by
 * Timer_Tick, which also feeds the free-plan balance indicator. When the free quota is spent, a
 * static entry point shows an empty balance pill that a 5-second DispatcherTimer later returns to
 * idle, unless something else has already replaced it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NAudio.Wave;                          // WaveInEvent, WaveFileWriter, StoppedEventArgs
using NAudio.MediaFoundation;
using NAudio.CoreAudioApi;                  // MMDeviceEnumerator, audio endpoint APIs
using System.IO;                            // Path, File, directories
using System.Threading;                     // Thread.Sleep, flags
using Microsoft.Win32;                      // SaveFileDialog, RegistryKey
using System.Linq;
using System.Drawing;                        // Required for Icon, MemoryStream
using System.Diagnostics;                    // For Process
using System.Net;                            // For checking internet access
using System.Net.Http;                       // For HTTP upload
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Net.Sockets;                    // For socket detection
using System.Threading.Tasks;                // For processing API
using FendaNo.Helper;
using static FendaNo.frmRecord;
using static FendaNo.clsHelper;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Windows.Documents;
using FendaNo.Control;
using AudioFileReader = NAudio.Wave.AudioFileReader;
using WaveFileReader = NAudio.Wave.WaveFileReader;

namespace FendaNo
{
    public partial class frmRecord : Window
    {
        /// <summary>
        /// Moves the quick overlay to a new state. The Processing side effects (usage accrual,
        /// watchdog) run before the state is stored, so they happen on every Processing request,
        /// including a repeated one. The old state is read before the field is overwritten because
        /// the Fail re-entry guard compares against it. The visual work runs synchronously through
        /// Dispatcher.Invoke, so when this method returns the grids already match the new state.
        /// </summary>
        private void UpdateQuickRecordingUI(clsHelper.QuickRecordingState state)
        {
            try
            {
                // Log the incoming request for debugging
                ExceptionLogger.Log($"[QuickUI] Requested State: {state}", null, clsHelper.MessageDisplayLevel.Info);

                // Fresh processing run: accrue the clip's usage and re-arm the watchdog.
                if (state == clsHelper.QuickRecordingState.Processing)
                {
                    clsHelper.AccrueClipUsage();
                    // Clears any cancel flag left by an earlier processing run before the watchdog
                    // for this run is armed.
                    _processingCancelled = false;
                    ArmProcessingWatchdog();
                }

                // Must be read before the assignment on the next line, or the Fail re-entry check
                // would always see the new state.
                var previousState = this.quickRecordingState;
                this.quickRecordingState = state;

                // Always clear any pending tooltip on a state change
                CloseTooltip(GridMiciconLoaderAnimation);

                // Redundant Fail re-entry guard: a second Fail entry would only replay
                // the fail chime and make the Fail icon flicker, so skip it.
                if (state == clsHelper.QuickRecordingState.Fail && previousState == clsHelper.QuickRecordingState.Fail)
                {
                    ExceptionLogger.Log("[QuickUI] Redundant Fail re-entry skipped (prevents double chime + flicker).", null, clsHelper.MessageDisplayLevel.Info);
                    // By this point the field already holds Fail and the tooltip is closed; only
                    // the visual reset and the chime are skipped.
                    return;
                }

                // Always ensure UI updates occur on the WPF Dispatcher thread
                Dispatcher.Invoke(() =>
                {
                    // Hard reset all overlay visuals
                    GridQuickRecMic.Visibility = Visibility.Collapsed;
                    GridQuickRecExpandTray.Visibility = Visibility.Collapsed;
                    GridQuickMicAnimation.Visibility = Visibility.Collapsed;
                    GridMiciconLoaderAnimation.Visibility = Visibility.Collapsed;
                    GridNormalRecExpandedTray.Visibility = Visibility.Collapsed;
                    MicIcon.Visibility = Visibility.Collapsed;
                    MicHoverIcon.Visibility = Visibility.Collapsed;

                    // With every grid and both icons collapsed above, each case below only
                    // switches on what it shows, and anything a case does not mention stays
                    // hidden. The waveform is stopped on every transition, and the Recording case
                    // starts it again itself.
                    StopQuickWaveform(true);

                    // Clear tooltips instantly when the recording status changes
                    CloseTooltip(GridMiciconLoaderAnimation);

                    // Apply new state UI
                    switch (state)
                    {
                        // Idle shows the hover variant of the mic, not MicIcon, and restores the
                        // hover handlers that the Fail case removes.
                        case clsHelper.QuickRecordingState.Idle:
                            GridQuickRecExpandTray.Visibility = Visibility.Collapsed;
                            GridNormalRecExpandedTray.Visibility = Visibility.Collapsed;
                            GridMiciconLoaderAnimation.Visibility = Visibility.Collapsed;
                            GridQuickMicAnimation.Visibility = Visibility.Collapsed;

                            GridQuickRecMic.Visibility = Visibility.Visible;
                            MicHoverIcon.Visibility = Visibility.Visible;
                            MicHoverIcon.Opacity = 1;
                            MicHoverIcon.IsHitTestVisible = true;

                            MicIcon.Visibility = Visibility.Collapsed;
                            MicIcon.IsHitTestVisible = true;
                            // Removing before adding leaves exactly one subscription of each
                            // handler, however many times Idle is entered.
                            MicIcon.MouseEnter -= MicHoverIcon_MouseEnter;
                            MicIcon.MouseLeave -= MicHoverIcon_MouseLeave;
                            MicIcon.MouseEnter += MicHoverIcon_MouseEnter;
                            MicIcon.MouseLeave += MicHoverIcon_MouseLeave;
                            break;

                        case clsHelper.QuickRecordingState.Recording:
                            GridQuickRecMic.Visibility = Visibility.Collapsed;
                            GridQuickRecExpandTray.Visibility = Visibility.Collapsed;
                            GridNormalRecExpandedTray.Visibility = Visibility.Collapsed;
                            GridMiciconLoaderAnimation.Visibility = Visibility.Collapsed;

                            GridQuickMicAnimation.Visibility = Visibility.Visible;
                            // The waveform and the mic icon animation start only after their
                            // container is visible.
                            StartQuickWaveform();
                            StartMicIconAnimation();

                            // Keep the quick mic fixed at the default PinToRight X
                            // (identical to the normal mic).
                            if (clsHelper.defaultPinToRight)
                            {
                                // Recording and Processing pass runSync: false; the snap-back for
                                // Idle and Fail after the switch passes true.
                                AdjustMicPositionToRight(true, runSync: false);
                            }
                            else if (!clsHelper.isSetupWizardOpen || clsHelper.setupWizardCurrentPageIndex != 3)
                            {
                                // Without pinning, the window returns to lastWindowPosition. The
                                // exception is while the setup wizard is open on page index 3,
                                // where the window is left where it is.
                                Left = lastWindowPosition.X; Top = lastWindowPosition.Y;
                            }
                            break;

                        case clsHelper.QuickRecordingState.Processing:
                            GridQuickRecMic.Visibility = Visibility.Collapsed;
                            GridQuickRecExpandTray.Visibility = Visibility.Collapsed;
                            GridNormalRecExpandedTray.Visibility = Visibility.Collapsed;
                            GridQuickMicAnimation.Visibility = Visibility.Collapsed;

                            GridMiciconLoaderAnimation.Visibility = Visibility.Visible;
                            StartLoaderAnimation();

                            // --- ALWAYS show processing tooltip ---
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // Posted at Loaded priority, which is below Render, so it runs
                                // after the dispatcher has laid out the loader grid that was just
                                // made visible. The tooltip then has a sized container to anchor
                                // to.
                                ShowTooltip("Processing audio", MicIconLoaderAnimContainer, 3, false);
                            }), DispatcherPriority.Loaded);

                            // Keep the quick mic fixed at the default PinToRight X.
                            if (clsHelper.defaultPinToRight)
                            {
                                AdjustMicPositionToRight(true, runSync: false);
                            }
                            else if (!clsHelper.isSetupWizardOpen || clsHelper.setupWizardCurrentPageIndex != 3)
                            {
                                Left = lastWindowPosition.X; Top = lastWindowPosition.Y;
                            }
                            break;

                        // Fail expands the tray with the upload and cancel icons and shows the
                        // plain MicIcon without hover swapping. The fail chime plays only when
                        // defaultRecordStartSound is on.
                        case clsHelper.QuickRecordingState.Fail:
                            CloseTooltip(GridMiciconLoaderAnimation);

                            GridQuickRecMic.Visibility = Visibility.Collapsed;
                            GridQuickRecExpandTray.Visibility = Visibility.Visible;
                            GridNormalRecExpandedTray.Visibility = Visibility.Collapsed;

                            GridQuickMicAnimation.Visibility = Visibility.Collapsed;

                            GridMiciconLoaderAnimation.Visibility = Visibility.Collapsed;
                            if (clsHelper.defaultRecordStartSound)
                            {
                                AudioManager.Play("fail");
                            }

                            MicIcon.Visibility = Visibility.Visible;
                            MicIcon.Opacity = 1;
                            MicIcon.IsHitTestVisible = true;

                            MicHoverIcon.Visibility = Visibility.Collapsed;
                            MicHoverIcon.IsHitTestVisible = false;

                            // The hover handlers are detached here and are reattached only by the
                            // Idle case.
                            MicIcon.MouseEnter -= MicHoverIcon_MouseEnter;
                            MicIcon.MouseLeave -= MicHoverIcon_MouseLeave;

                            UploadIcon.Visibility = Visibility.Visible;
                            Cancel.Visibility = Visibility.Visible;
                            break;
                    }

                    // Runs after every visibility change above, so the overlay size is computed
                    // from the final set of visible grids.
                    AdjustQuickMicOverlaySize();

                    // Snap back to the pin once we've settled back to Idle/Failed.
                    if (quickRecordingState == clsHelper.QuickRecordingState.Idle || quickRecordingState == clsHelper.QuickRecordingState.Fail)
                    {
                        // Reads the field, which now holds the new state. Recording and Processing
                        // were already positioned inside the switch.
                        if (clsHelper.defaultPinToRight)
                        {
                            AdjustMicPositionToRight(true, runSync: true);
                        }
                        else if (!clsHelper.isSetupWizardOpen || clsHelper.setupWizardCurrentPageIndex != 3)
                        {
                            // Already on the dispatcher thread here, so this nested Invoke runs
                            // synchronously.
                            Dispatcher.Invoke(() => { Left = lastWindowPosition.X; Top = lastWindowPosition.Y; }, DispatcherPriority.Normal);
                        }
                    }

                    // Snap Zone / HUD Sync & Animations
                    CheckAndHandleSnapZone();

                    // Ensure the quick overlay stays inside the visible monitor
                    // bounds after its grid width/height changed for this state.
                    EnsureWindowWithinScreen();

                    // Reassert topmost once the visibility/size changes have settled.
                    Dispatcher.BeginInvoke(new Action(ReassertTopmost), DispatcherPriority.Background);
                }, DispatcherPriority.Normal);
            }
            catch (Exception ex)
            {
                // quickRecordingState was assigned before the failing step, so the field keeps the
                // requested value even when the visuals did not finish updating.
                ExceptionLogger.Log("[QuickUI ERROR] " + ex.Message + "\n" + ex.StackTrace, null, clsHelper.MessageDisplayLevel.Info);
                ExceptionLogger.LogData(
                    clsHelper.defaultUserId,
                    clsHelper.defaultDeviceType,
                    clsHelper.defaultDeviceModel,
                    "UpdateQuickRecordingUI",
                    $"{(ex.InnerException?.ToString() ?? ex.Message)}\nStackTrace:\n{ex.StackTrace}",
                    "[AutoCleanup] Error cleaning temp files"
                );
            }
        }

        /// <summary>
        /// Fires on the UI timer and only updates while the stopwatch runs, so a paused recording
        /// keeps its last displayed time.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (stopwatch.IsRunning)
            {
                // elapsedOffset carries time from earlier stopwatch runs. For example, 12 s folded
                // in at start plus 50 s on the stopwatch gives 00:01:02, shown as "01:02".
                TimeSpan totalElapsed = stopwatch.Elapsed + elapsedOffset;
                lblTimer.Text = totalElapsed.ToString(@"mm\:ss");
                // Called on every tick; TickBalanceIndicator itself filters out ticks where the
                // whole-minute balance is unchanged.
                TickBalanceIndicator();
            }
        }

        // Hard-cap pill: shows an empty balance bar on the active surface and
        // reverts on its own after 5s.
        public static void ShowNoTimeLeftPill(bool quick = false)
        {
            // Static so it can be called without a window reference. It does nothing when there is
            // no application, no dispatcher, or the dispatcher is shutting down.
            var app = Application.Current;
            if (app == null || app.Dispatcher == null || app.Dispatcher.HasShutdownStarted) { return; }
            // Queued at Background priority, so it runs after pending input, layout and render
            // work on the UI thread.
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Only the first open frmRecord window is updated; with none open, the pill is
                    // not shown.
                    var win = app.Windows.OfType<frmRecord>().FirstOrDefault();
                    if (win == null) { return; }
                    if (quick)
                    {
                        win.GridQuickRecMic.Visibility = Visibility.Collapsed;
                        win.GridQuickRecExpandTray.Visibility = Visibility.Collapsed;
                        win.GridNormalRecExpandedTray.Visibility = Visibility.Collapsed;
                        win.GridMiciconLoaderAnimation.Visibility = Visibility.Collapsed;
                        // In quick mode, the mic animation grid itself serves as the pill. Its
                        // waveform is stopped and the balance bar is set to Empty with 0 minutes.
                        win.GridQuickMicAnimation.Visibility = Visibility.Visible;
                        win.ApplyQuickPillEdgeOrder();
                        win.StopQuickWaveform(false);
                        win.BalanceQuick.Apply(Control.ucBalanceIndicator.BalanceState.Empty, 0);
                    }
                    else
                    {
                        // In normal mode, the pill is the NormalMode overlay. NoTimeLeftTimer_Tick
                        // later checks for that same state before dismissing it.
                        win.UpdateOverlayUI(clsHelper.RecordingState.NormalMode);
                        win.BalanceNormal.Apply(Control.ucBalanceIndicator.BalanceState.Empty, 0);
                    }
                    // Forces measure and arrange so that EnsureWindowWithinScreen sees the pill's
                    // new size rather than the previous layout.
                    win.UpdateLayout();
                    win.EnsureWindowWithinScreen();
                    win.ScheduleNoTimeLeftDismiss(quick);
                    ExceptionLogger.Log("[HARD-CAP] no-time-left pill shown", null, MessageDisplayLevel.Info);
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log("[HARD-CAP] no-time-left pill failed", ex, MessageDisplayLevel.Warning);
                }
            }), DispatcherPriority.Background);
        }

        // Auto-dismiss owner for the empty-bar pill. Idempotent: a fresh pill
        // restarts the 5s clock; the Tick re-reads live state and is a no-op if
        // the user already moved on.
        private void ScheduleNoTimeLeftDismiss(bool quick)
        {
            // Records which surface the pill is on so the tick takes the matching branch; a later
            // call overwrites it.
            _noTimeLeftWasQuick = quick;
            if (_noTimeLeftTimer == null)
            {
                // Created once and reused for every pill.
                _noTimeLeftTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(5)
                };
            }
            // Stopping before starting restarts the full 5-second interval when a new pill arrives
            // during a running countdown.
            _noTimeLeftTimer.Stop();
            // Removing before adding keeps a single Tick subscription across repeated calls.
            _noTimeLeftTimer.Tick -= NoTimeLeftTimer_Tick;
            _noTimeLeftTimer.Tick += NoTimeLeftTimer_Tick;
            _noTimeLeftTimer.Start();
        }

        private void NoTimeLeftTimer_Tick(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once per scheduled pill.
            _noTimeLeftTimer.Stop();
            if (_noTimeLeftWasQuick)
            {
                // Leave only if the quick surface is still idle on the pill.
                if (quickRecordingState == clsHelper.QuickRecordingState.Idle
                    && GridQuickMicAnimation.Visibility == Visibility.Visible)
                {
                    // Re-entering Idle runs the full reset in UpdateQuickRecordingUI, which
                    // collapses the pill grid and shows the idle mic again.
                    UpdateQuickRecordingUI(clsHelper.QuickRecordingState.Idle);
                }
            }
            else
            {
                // Leave only if the user is still on the empty pill; any other
                // state (recording/paused/processing/exit) already replaced it.
                if (recordingState == clsHelper.RecordingState.NormalMode)
                {
                    // Any state other than NormalMode means the user already moved on, and the
                    // overlay is left alone.
                    UpdateOverlayUI(clsHelper.RecordingState.Idle);
                }
            }
        }

        /// <summary>
        /// Recomputes the whole minutes left on a free plan from live usage and refreshes the
        /// indicator only when that number changes.
        /// </summary>
        private void TickBalanceIndicator()
        {
            // Only free plans with a minute allowance track the live balance.
            if (!IsFreePlan || clsHelper.defaultPlanMinute <= 0) { return; }
            // Used seconds are truncated to whole minutes. With a 30-minute plan and 125 s used:
            // 125/60 = 2.08, truncated to 2, leaving 28. At 1900 s used, 30 − 31 = −1, which
            // Math.Max clamps to 0.
            int remaining = Math.Max(0, (int)clsHelper.defaultPlanMinute
                          - (int)(clsHelper.LiveAudioSecondUsed / 60d));
            // Because the value changes at most once per minute boundary, RefreshBalanceIndicator
            // runs about once a minute rather than on every timer tick.
            if (remaining == _lastBalanceMinutes) { return; } // re-apply only on change
            _lastBalanceMinutes = remaining;
            RefreshBalanceIndicator();
        }

        /// <summary>
        /// Maps a hotkey name to its recording action on the UI thread. Dispatcher.Invoke waits for
        /// the switch to finish, and names that match no case do nothing.
        /// </summary>
        private void NormalRecordingAction(string hotkeyName)
        {
            this.Dispatcher.Invoke(() =>
            {
                // The names are those HotKeyActionHandler passes; it has already checked the state
                // each hotkey needs.
                {

                    switch (hotkeyName)
                    {
                        case "StartStopRecord":
                            // HotKeyActionHandler has just flipped _isNormalRecording: on starts a
                            // normal recording, off stops it.
                            if (_isNormalRecording)
                                SafeStartRecordingAsync();
                            else
                                SafeStopRecordingAsync();
                            break;
                        case "Upload Recording":
                            // In WebSocket transcription mode, a file upload is refused with a
                            // warning instead of being started.
                            if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                            {
                                ShowMessage(
                                    "This mode supports only capture mode recording right now.",
                                    clsHelper.MessageDisplayLevel.Warning
                                );
                            }
                            else
                            {
                                // The click handlers are reused with null sender and args, so they
                                // must not depend on either.
                                UploadFile_Click(null, null);
                            }
                            break;
                        case "PauseRecord":
                            // The same hotkey pauses and resumes; _isPlayPausePressed holds which.
                            if (_isPlayPausePressed)
                                Pause_Click(null, null);
                            else
                                Resume_Click(null, null);
                            break;
                        case "Resume Recording":
                            // Resumes directly, without looking at any toggle flag.
                            Resume_Click(null, null);
                            break;
                        case "RestartRecord":
                            // Only a recording in progress is restarted; from any other state a
                            // restart would open the mic past the free-quota gate of the start path.
                            if (recordingState == clsHelper.RecordingState.Recording || recordingState == clsHelper.RecordingState.Pause)
                                Restart_Click(null, null);
                            break;
                        case "CancelAction":
                            // Cancel, copy and navigate act without checking recordingState here.
                            Cancel_Click(null, null);
                            break;
                        case "CopyRefineResult":
                            CopyRefineText();
                            break;
                        case "CopyOriginalText":
                            CopyOriginalText();
                            break;
                        case "Press to Navigate Last Action Log":
                            ShowMessage(
                                                        "Navigate feature is currently under implementation !",
                                                        clsHelper.MessageDisplayLevel.Info
                                                    );
                            break;

                    }
                }

            }, DispatcherPriority.Render);
        }

        // Normal mode start
        private void StartMic_Click(object sender, RoutedEventArgs e)
        {
            // Clicks are ignored entirely while the setup wizard is open.
            if (clsHelper.isSetupWizardOpen) { return; }
            ExceptionLogger.Log("[StartMic] Click received", null, clsHelper.MessageDisplayLevel.Info);
            ExceptionLogger.Log($"[StartMic] Initial State → " +
                       $"recordingState={recordingState}, " +
                       $"expressMode={defaultExpressMode}, " +
                       $"isDragging={_isDragging}, " +
                       $"longPressReported={_longPressReported}, " +
                       $"stopwatchRunning={stopwatch.IsRunning}, " +
                       $"timerEnabled={timer.IsEnabled}", null, clsHelper.MessageDisplayLevel.Info);

            BottomPanelHide();
            // A drag that ends on the button also raises this click. The flag is consumed here so
            // that releasing after a drag does not start anything.
            if (_isDragging)
            {
                _isDragging = false;
                return;
            }
            ExceptionLogger.Log("[StartMic] Skipped synchronous UI mic check (deferred to background start task)", null, clsHelper.MessageDisplayLevel.Info);

            //  Reset long-press flags — always start fresh on button release
            _longPressReported = false;

            //  Check if a quick recording is already in progress
            bool quickRunning = stopwatch.IsRunning || timer.IsEnabled;

            ExceptionLogger.Log($"[StartMic] QuickRunning={quickRunning}, defaultExpressMode={defaultExpressMode}", null, clsHelper.MessageDisplayLevel.Info);

            // With express mode off and a quick recording running, the click goes straight to a
            // normal start instead of showing the NormalMode options first.
            if (!defaultExpressMode && quickRunning)
            {
                SafeStartRecordingAsync();
                return;
            }



            ExceptionLogger.Log($"[StartMic] Checking recordingState = {recordingState}", null, clsHelper.MessageDisplayLevel.Info);
            // Normal recording start logic
            if (recordingState == clsHelper.RecordingState.Idle ||
                recordingState == clsHelper.RecordingState.OptionsYesNo ||
                recordingState == clsHelper.RecordingState.Fail ||
                recordingState == clsHelper.RecordingState.Processing)
            {
                // Express mode starts capture at once. Otherwise the first click only opens the
                // NormalMode overlay, and a second click from NormalMode starts capture.
                if (defaultExpressMode)
                {
                    ExceptionLogger.Log("[StartMic] Express mode ON → Starting SafeStartRecordingAsync()", null, clsHelper.MessageDisplayLevel.Info);
                    SafeStartRecordingAsync();
                }
                else
                {
                    ExceptionLogger.Log("[StartMic] Express OFF → Switching to NormalMode UI", null, clsHelper.MessageDisplayLevel.Info);
                    UpdateOverlayUI(clsHelper.RecordingState.NormalMode);
                    // Until capture begins, only prompt, cancel and options are usable; the
                    // recording controls stay disabled.
                    btnStop.IsEnabled = false;
                    btnPrompt.IsEnabled = true;
                    btnPause.IsEnabled = false;

                    btnResume.IsEnabled = false;
                    btnRestart.IsEnabled = false;
                    btnUploadFile.IsEnabled = false;
                    btnCancel.IsEnabled = true;
                    btnOptions.IsEnabled = true;
                }
            }
            else
            {
                // In any other state (for example Recording or Pause), the label is reset. Only
                // NormalMode goes on to start, and a running Timer_Tick rewrites the label on its
                // next tick.
                lblTimer.Text = "00:00";
                if (recordingState == clsHelper.RecordingState.NormalMode)
                {
                    ExceptionLogger.Log("[StartMic] Already in NormalMode → Starting SafeStartRecordingAsync()", null, clsHelper.MessageDisplayLevel.Info);
                    SafeStartRecordingAsync();
                }
            }
        }
        #region Recording

        /// <summary>
        /// Entry point for a normal start. It checks the quota, then runs StartRecordingAsync under
        /// audioMutex, so it never overlaps a stop.
        /// </summary>
        public async Task SafeStartRecordingAsync()
        {
            // Set before the quota check, so a refused start still leaves the trigger mode as
            // Toggle.
            _triggerMode = clsHelper.TriggerMode.Toggle;

            ExceptionLogger.Log($"[SafeStartRecordingAsync] Attempting to start recording. triggerMode={_triggerMode}", null, clsHelper.MessageDisplayLevel.Info);
            // Server-side quota gate: consult the last server reply before starting.
            if (clsHelper.BlockIfFreeQuotaExhausted("normal"))
            {
                UpdateOverlayUI(clsHelper.RecordingState.Idle);
                return;
            }
            // These run before the mutex is tried, so they still happen when the mutex is busy and
            // the start is then dropped.
            clsHelper.MarkRecordingStarted();
            RefreshBalanceIndicator();
            // WaitAsync(0) tries to take the mutex without waiting. False means a start or stop is
            // already in progress, and this request is discarded rather than queued.
            if (!await audioMutex.WaitAsync(0))
            {
                return;
            }
            try
            {
                await StartRecordingAsync();
            }
            finally
            {
                // Released in finally, so a failed start does not leave later start and stop
                // requests locked out.
                audioMutex.Release();
                ExceptionLogger.Log("[SafeStartRecordingAsync] Mutex released after start attempt.", null, clsHelper.MessageDisplayLevel.Info);
            }
        }

        public async Task SafeStopRecordingAsync()
        {
            ExceptionLogger.Log("[SafeStopRecordingAsync] Attempting to stop recording.", null, clsHelper.MessageDisplayLevel.Info);
            // A stop arriving while a start still holds the mutex is dropped the same way.
            if (!await audioMutex.WaitAsync(0))
            {
                return;
            }
            try
            {
                await StopRecording();
            }
            finally
            {
                audioMutex.Release();
                ExceptionLogger.Log("[SafeStopRecordingAsync] Mutex released after stop attempt.", null, clsHelper.MessageDisplayLevel.Info);
            }
        }

        /// <summary>
        /// Performs the actual start. The isStarting flag blocks re-entry while a start is under
        /// way. The inner catch resets the overlay to Idle on failure, and the outer catch only
        /// reports.
        /// </summary>
        private async Task StartRecordingAsync()
        {
            try
            {
                // ══════════════════════════════════════════════════════════════
                // CHECKPOINT 1: TriggerMode - Already set in SafeStartRecordingAsync
                // ══════════════════════════════════════════════════════════════

                ExceptionLogger.Log("[StartRecording] StartRecording invoked.", null, clsHelper.MessageDisplayLevel.Info);
                // Returns without any message if a start or stop is already running; both stopping
                // flags are checked.
                if (isStarting || isStopping || _isStopping)
                {
                    return;
                }

                // Cleared in the inner finally, so it is reset on success, on failure and on the
                // early return.
                isStarting = true;

                try
                {
                    // ══════════════════════════════════════════════════════════════
                    // CHECKPOINT 2: UI Preparation & Timer Reset
                    // ══════════════════════════════════════════════════════════════
                    this.Opacity = 0.95;

                    // If a quick recording's stopwatch is still running, its time is folded into
                    // elapsedOffset so the count continues. For example, 12 s elapsed leaves
                    // offset 12 s and a zeroed stopwatch, and the display resumes from 00:12.
                    // Otherwise both the offset and the label start from zero.
                    if (stopwatch.IsRunning)
                    {
                        elapsedOffset += stopwatch.Elapsed;
                        stopwatch.Reset();
                    }
                    else
                    {
                        elapsedOffset = TimeSpan.Zero;
                        lblTimer.Text = "00:00";
                        stopwatch.Reset();
                    }

                    // The flag and overlay switch to Recording before capture begins; on failure
                    // the inner catch puts the overlay back to Idle.
                    _isNormalRecording = true;
                    UpdateOverlayUI(clsHelper.RecordingState.Recording);

                    if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                    {
                        // The session task is stored rather than awaited, so this method returns
                        // before the WebSocket session is up; the max-duration timer starts at the
                        // same moment.
                        _startSessionTask = StartWebSocketSessionAsync();
                        StartMaxDurationTimer();
                    }
                    else
                    {
                        // NORMAL WHISPER MODE RECORDING START
                        ExceptionLogger.Log("\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n[NORMALRECORDING-FLOW] ▶ STEP 1: WHISPER RECORDING START (file-based mode)\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━", null, clsHelper.MessageDisplayLevel.Info);

                        // Task.Run opens the capture device on a pool thread, keeping the UI
                        // thread responsive; the await then resumes on the caller's context.
                        await Task.Run(() => StartWaveInRecording(false));
                    }

                    _pendingStartSound = false;

                    ExceptionLogger.LogRecording("STARTED", "mode=" + clsHelper.defaultMode);

                    ExceptionLogger.Log("[StartRecording] Recording started successfully.", null, clsHelper.MessageDisplayLevel.Info);
                    return;
                }
                catch (Exception ex)
                {
                    // Only failures inside the start sequence reach here, and they reset the
                    // overlay before the error is shown and logged.
                    UpdateOverlayUI(clsHelper.RecordingState.Idle);
                    ShowMessage(
                                    "Recording start failed: " + ex.Message,
                                    clsHelper.MessageDisplayLevel.Error,
                                    5
                                );

                    ExceptionLogger.Log("[StartRecording ERROR] " + ex.Message, ex, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(
                        clsHelper.defaultUserId,
                        clsHelper.defaultDeviceType,
                        clsHelper.defaultDeviceModel,
                        "StartRecording",
                       $"{(ex.InnerException?.ToString() ?? ex.Message)}\nStackTrace:\n{ex.StackTrace}",
                        "StartRecording ERROR]"
                    );
                    return;

                }
                finally
                {
                    isStarting = false;
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner try, such as in the guard and the first log.
                // No overlay reset is done here.
                ShowMessage(
                               "Recording start failed: " + ex.Message,
                               clsHelper.MessageDisplayLevel.Error,
                               5
                           );
                ExceptionLogger.Log("[StartRecording ERROR] " + ex.Message, ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(
                    clsHelper.defaultUserId,
                    clsHelper.defaultDeviceType,
                    clsHelper.defaultDeviceModel,
                    "StartRecording",
                    $"{(ex.InnerException?.ToString() ?? ex.Message)}\nStackTrace:\n{ex.StackTrace}",
                    "StartRecording ERROR]"
                );
            }
        }

        /// <summary>
        /// Returns the name of the process that owns a window handle, or "Unknown" when the handle
        /// is zero, no process id comes back, or the lookup throws.
        /// </summary>
        private string GetProcessNameFromHandle(IntPtr handle)
        {
            try
            {
                if (handle == IntPtr.Zero)
                    return "Unknown";

                uint processId;
                var threadId = GetWindowThreadProcessId(handle, out processId);
                if (processId == 0)
                    return "Unknown";

                // GetProcessById throws if the process has exited since the id was read; the catch
                // below turns that into "Unknown".
                var process = System.Diagnostics.Process.GetProcessById((int)processId);
                return process.ProcessName;
            }
            catch
            {
                return "Unknown";
            }
        }
        #endregion
        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("[Stop_Click] Triggered", null, clsHelper.MessageDisplayLevel.Info);
            BottomPanelHide();
            // As with the start button, a click that ends a drag is consumed without stopping.
            if (_isDragging)
            {
                _isDragging = false;
                return;
            }
            ExceptionLogger.Log("[Stop_Click] Calling SafeStopRecordingAsync()", null, clsHelper.MessageDisplayLevel.Info);
            // Fire-and-forget: the click handler does not wait, and errors inside the stop are
            // handled by that path.
            _ = SafeStopRecordingAsync();
        }

        /// <summary>
        /// Releases the capture device and the file writer under waveLock, so it does not
        /// interleave with other code that takes the same lock.
        /// </summary>
        private void CleanupAudio()
        {
            lock (waveLock)
            {
                try
                {
                    if (waveIn != null)
                    {
                        // Handlers are detached before disposal, so events raised during or after
                        // Dispose do not reach this form.
                        waveIn.DataAvailable -= WaveIn_DataAvailable;
                        waveIn.RecordingStopped -= WaveIn_RecordingStopped;
                        // Each Dispose swallows its own error, so a failing device dispose still
                        // lets the writer be disposed and both fields be nulled.
                        try { waveIn.Dispose(); } catch { }
                        waveIn = null;
                    }

                    if (waveWriter != null)
                    {
                        // Disposing NAudio's WaveFileWriter flushes it and writes the final WAV
                        // header sizes.
                        try { waveWriter.Dispose(); } catch { }
                        waveWriter = null;
                    }
                }
                catch (Exception ex)
                {
                    ShowMessage(
                                   "Failed to stop recording." + ex.Message,
                                   clsHelper.MessageDisplayLevel.Error,
                                   5
                               );
                    ExceptionLogger.Log("[CleanupAudio ERROR] " + ex.Message, ex, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(
                            clsHelper.defaultUserId,
                            clsHelper.defaultDeviceType,
                            clsHelper.defaultDeviceModel,
                            "CleanupAudio",
                             $"{(ex.InnerException?.ToString() ?? ex.Message)}\nStackTrace:\n{ex.StackTrace}",
                            "Faile to sto recording."
                        );
                }
                isDisposed = false;
                ExceptionLogger.Log("[CleanupAudio] Audio resources cleaned up.", null, clsHelper.MessageDisplayLevel.Info);
            }
        }
        /// <summary>
        /// Returns true when recording must not start and false when the mic is usable. Every
        /// failure branch shows a message on the dispatcher and reports it.
        /// </summary>
        private bool CheckMicrophoneStatus()
        {
            try
            {
                ExceptionLogger.Log("[CheckMicrophoneStatus] Checking microphone availability.", null, clsHelper.MessageDisplayLevel.Info);
                // The resolved index must fall inside WaveInEvent's device range; a negative value
                // or a missing device aborts here.
                int devIdx = clsHelper.ResolveCaptureDeviceIndex();
                if (devIdx < 0 || devIdx >= WaveInEvent.DeviceCount)
                {
                    Dispatcher.Invoke(() =>
                    {
                        clsHelper.ShowMessage("No microphone detected. Please check your connection and try again!", clsHelper.MessageDisplayLevel.Error, 5);
                        UpdateOverlayUI(clsHelper.RecordingState.Idle);
                    });
                    ExceptionLogger.LogData(
                        clsHelper.defaultUserId,
                        clsHelper.defaultDeviceType,
                        clsHelper.defaultDeviceModel,
                        "CheckMicrophoneStatus",
                        "No microphone detected.",
                        "No microphone detected."
                    );
                    return true;
                }



                var devEnumerator = new MMDeviceEnumerator();
                MMDevice defaultDevice = null;
                try
                {
                    // A throw here is reported as microphone access being blocked by Windows
                    // privacy settings.
                    defaultDevice = devEnumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        clsHelper.ShowMessage("Unable to access microphone. Please allow microphone access in Windows Privacy settings." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                        UpdateOverlayUI(clsHelper.RecordingState.Idle);
                    });
                    ExceptionLogger.LogData(
                        clsHelper.defaultUserId,
                        clsHelper.defaultDeviceType,
                        clsHelper.defaultDeviceModel,
                        "CheckMicrophoneStatus",
                        $"{(ex.InnerException?.ToString() ?? ex.Message)}\nStackTrace:\n{ex.StackTrace}",
                        "Microphone access blocked in Privacy settings."
                    );
                    return true;
                }

                // A muted default endpoint aborts the start. Unlike the other abort branches, this
                // one does not reset the overlay to Idle.
                if (defaultDevice.AudioEndpointVolume.Mute)
                {
                    ExceptionLogger.Log("[CheckMicrophoneStatus] Microphone muted.", null, clsHelper.MessageDisplayLevel.Warning);
                    Dispatcher.Invoke(() =>
                    {
                        clsHelper.ShowMessage("Microphone is currently muted.", clsHelper.MessageDisplayLevel.Warning, 5);

                    });
                    return true;
                }

                // The selected capture mic: a mute or zero volume aborts the start,
                // a low volume only warns.
                if (TryGetCaptureMicLevel(out bool micMuted, out float micVolume))
                {
                    // A volume scalar at or below 0.0001 counts as zero; :P0 formats it as a
                    // percentage, so 0.25 logs as 25%.
                    if (micMuted || micVolume <= 0.0001f)
                    {
                        ExceptionLogger.Log(
                            $"[CheckMicrophoneStatus] Selected mic muted/zero (muted={micMuted}, vol={micVolume:P0}) → aborting start",
                            null, clsHelper.MessageDisplayLevel.Warning);
                        Dispatcher.Invoke(() =>
                        {
                            clsHelper.ShowMessage(
                                "Mic is muted or its volume is 0 — raise it in Windows Sound → Input, then try again.",
                                clsHelper.MessageDisplayLevel.Error, 8);
                            UpdateOverlayUI(clsHelper.RecordingState.Idle);
                        });
                        return true;
                    }
                    // Below LowMicVolumeScalar the user is warned, but the method still returns
                    // false and recording proceeds.
                    if (micVolume < LowMicVolumeScalar)
                    {
                        ExceptionLogger.Log(
                            $"[CheckMicrophoneStatus] Selected mic volume low ({micVolume:P0}) → warning (AGC still boosts, not aborting)",
                            null, clsHelper.MessageDisplayLevel.Warning);
                        Dispatcher.Invoke(() =>
                        {
                            clsHelper.ShowMessage(
                                "Mic volume is low — raise it in Windows Sound → Input for clearer transcription.",
                                clsHelper.MessageDisplayLevel.Warning, 6);
                        });
                    }
                }

                ExceptionLogger.Log("[CheckMicrophoneStatus] Microphone available and unmuted.", null, clsHelper.MessageDisplayLevel.Info);
                return false;

            }
            catch (Exception ex)
            {
                // Any unexpected error aborts the start with true rather than risking capture on
                // an unchecked device.
                Dispatcher.Invoke(() =>
                {
                    clsHelper.ShowMessage("Unable to check microphone status." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                });
                ExceptionLogger.Log("[CheckMicrophoneStatus] Microphone available and unmuted.", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(
                    clsHelper.defaultUserId,
                    clsHelper.defaultDeviceType,
                    clsHelper.defaultDeviceModel,
                    "CheckMicrophoneStatus",
                    $"{(ex.InnerException?.ToString() ?? ex.Message)}\nStackTrace:\n{ex.StackTrace}",
                    "Exception while checking microphone status."
                );
                return true;
            }
        }
        /// <summary>
        /// Pauses a normal recording by freezing the clock and stopping capture. Both are ignored
        /// after a drag or while processing.
        /// </summary>
        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("[Pause_Click] Pause button clicked.", null, clsHelper.MessageDisplayLevel.Info);
            if (_isDragging)
            {
                _isDragging = false;
                return;
            }
            if (recordingState == RecordingState.Processing)
            {
                return;
            }
            // Stopwatch.Stop keeps Elapsed, so a later resume continues from the paused time
            // instead of zero.
            timer.Stop();
            stopwatch.Stop();
            if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
            {
                // The pause flag is set before StopRecording, so it is already true when capture
                // stops and the stop handling can tell a pause from a real stop.
                _wsPaused = true;
                _webSocketWaveIn?.StopRecording();
            }
            else
            {
                isPausing = true;
                waveIn?.StopRecording();
            }
            // The overlay switches to Pause only after both the clock and capture have been
            // stopped.
            UpdateOverlayUI(clsHelper.RecordingState.Pause);
            ExceptionLogger.Log("[Pause_Click] Recording state set to Pause, Pulse animation hidden.", null, clsHelper.MessageDisplayLevel.Info);
        }

        /// <summary>
        /// Returns true when a resume must be refused because the free quota is spent, and false to
        /// let the resume continue.
        /// </summary>
        private bool RefuseResumeIfQuotaExhausted(string source)
        {
            // Shared guard for the normal-mode resume paths: consult the last
            // server reply, no mic/buffers touched.
            if (!clsHelper.BlockIfFreeQuotaExhausted("normal")) { return false; }
            // Both are stopped so the displayed time stays frozen at the moment the resume was
            // refused.
            stopwatch.Stop();
            timer.Stop();
            ExceptionLogger.Log("[HARD-CAP] resume refused from " + source, null, MessageDisplayLevel.Warning);
            return true;
        }

    }
}
