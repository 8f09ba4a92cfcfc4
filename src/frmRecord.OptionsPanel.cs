/*
 * Runs the bottom options area of the recording overlay window: the Options toggle, a confirmation
 * before a long recording is discarded, two quick-settings toggles, copying the transcribed or
 * refined text, and opening the Settings and history windows. btnOptions_Click either shows the
 * confirmation panel, whose Yes and No handlers finish by calling ShowOptionsPanel, or calls
 * ShowOptionsPanel directly. The handlers share window state: currentPanel, recordingState, the
 * drag flag, the timer, stopwatch and lblTimer, and the saved restore position. That position is
 * captured when a panel first opens from no panel and is restored when ShowOptionsPanel closes the
 * Options panel.
 */
using NAudio.Wave;
using System;
using System.Threading;
using System.Web;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using FendaNo.Helper;
using static System.Net.Mime.MediaTypeNames;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MouseButton = System.Windows.Input.MouseButton;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using PointConverter = System.Windows.PointConverter;
using Screen = System.Windows.Forms.Screen;
using Size = System.Drawing.Size;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Window = System.Windows.Window;

namespace FendaNo
{
    public partial class frmRecord : Window
    {
        #region Options
        /// <summary>
        /// Entry point for the Options button. A click that ends a window drag only clears the drag
        /// flag, so releasing the overlay after moving it does not also open a panel. Otherwise it
        /// saves the restore position, hides the pulse border and then picks between the
        /// confirmation panel and the Options panel using the elapsed time shown on lblTimer.
        /// </summary>
        private void btnOptions_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("[btnOptions_Click] Options button clicked.", null, clsHelper.MessageDisplayLevel.Info);

            // The drag flag is consumed here, so the next plain click goes through to the panel
            // logic.
            if (this._isDragging)
            {
                this._isDragging = false;
            }
            else
            {
                // The position is captured only when no panel is open and none is held yet. A
                // capture while a panel is already open would store the shifted position, and
                // closing would then return the window to the wrong place.
                if (this.currentPanel == clsHelper.PanelType.None && !this._isRestorePositionCaptured)
                {
                    this._panelRestorePosition = new Point(base.Left, base.Top);
                    this._isRestorePositionCaptured = true;
                }
                // Leaving the Prompt state clears currentPanel, so the options or confirmation
                // panel takes over from a clean panel state.
                if (this.currentPanel == clsHelper.PanelType.Prompt)
                {
                    this.currentPanel = clsHelper.PanelType.None;
                }
                if (PulseBorderAnimation.Visibility == System.Windows.Visibility.Visible)
                    PulseBorderAnimation.Visibility = System.Windows.Visibility.Hidden;
                // Set before either branch. ShowOptionsPanel may set it to false while stopping an
                // unpaused recording and then back to true when it opens the panel.
                this.IsBottomPanelVisible = true;
                // The confirmation path needs a positive timer whose total elapsed seconds on the
                // label are above defaultClearRecoringTimer. For example, "01:42" yields 102, which
                // is compared with the threshold. Recordings still being processed never get the
                // confirmation and go straight to Options.
                if ((TryGetTimerSeconds(this.lblTimer.Text, out double timerSeconds) && timerSeconds > 0) && (timerSeconds > clsHelper.defaultClearRecoringTimer) && this.recordingState != clsHelper.RecordingState.Processing)
                {
                    // The recording is paused through Pause_Click before the controls are locked,
                    // so the question is asked while capture is held. Only Cancel and Options stay
                    // clickable while the confirmation is up.
                    this.Pause_Click(this, new RoutedEventArgs());
                    this.btnStop.IsEnabled = false;
                    this.btnPrompt.IsEnabled = false;
                    this.btnPause.IsEnabled = false;
                    this.btnResume.IsEnabled = false;
                    this.btnRestart.IsEnabled = false;
                    this.btnUploadFile.IsEnabled = false;
                    this.btnCancel.IsEnabled = true;
                    this.btnOptions.IsEnabled = true;
                    ExceptionLogger.Log("[btnOptions_Click] Confirmation panel shown due to long recording.", null, clsHelper.MessageDisplayLevel.Info);
                    this.ShowBottomConfirmationPanel();
                }
                else
                {
                    this.ShowOptionsPanel();
                }
            }
        }

        /// <summary>
        /// Reads the timer label as base-60 groups from left to right. For "01:42" the loop gives
        /// 0*60+1 = 1, then 1*60+42 = 102. For "1:02:03" it gives 3723. Any group that int.TryParse
        /// rejects returns false, and that includes the empty group from "" or a trailing colon. In
        /// that case seconds holds only a partial sum, so callers must check the return value
        /// first.
        /// </summary>
        private static bool TryGetTimerSeconds(string text, out double seconds)
        {
            // An out parameter must be assigned on every path, including the early false return
            // inside the loop.
            seconds = 0;
            foreach (string part in text.Split(':'))
            {
                if (!int.TryParse(part, out int value))
                    return false;
                seconds = seconds * 60 + value;
            }
            return true;
        }

        /// <summary>
        /// Shows the Options panel if it is not already visible or if the Recording not paused  and hides it if it is currently visible.
        /// The original state is saved so that it can be restored when the Options panel is closed.
        /// </summary>
        private void ShowOptionsPanel()
        {
            // Same capture rule as btnOptions_Click. The method is also reached from the
            // confirmation handlers, so the check is repeated here.
            if (this.currentPanel == clsHelper.PanelType.None && !this._isRestorePositionCaptured)
            {
                this._panelRestorePosition = new Point(base.Left, base.Top);
                this._isRestorePositionCaptured = true;
            }
            // Any state other than Pause halts the recording before the panel toggles. The timer
            // and stopwatch are stopped, the label reads "00:00", and the capture source is
            // stopped. Which source is stopped depends on the mode pair: WebSocket-based
            // transcription uses _webSocketWaveIn and _wsPaused, and every other combination uses
            // waveIn and isPausing. Each flag is set before StopRecording is called.
            if (this.recordingState != clsHelper.RecordingState.Pause)
            {
                this.timer.Stop();
                this.stopwatch.Stop();
                this.lblTimer.Text = "00:00";
                this.IsBottomPanelVisible = false;
                if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                {
                    this._wsPaused = true;
                    this._webSocketWaveIn?.StopRecording();
                }
                else
                {
                    this.isPausing = true;
                    this.waveIn?.StopRecording();
                }
                // UpdateOverlayUI runs only when the state is not already OptionsYesNo, so the
                // overlay is not switched into the state it is already in.
                if (this.recordingState != clsHelper.RecordingState.OptionsYesNo)
                {
                    this.UpdateOverlayUI(clsHelper.RecordingState.OptionsYesNo);
                }
                // While the options state holds, only Prompt, Cancel and Options stay enabled, so
                // capture cannot be restarted from the bottom row.
                this.btnStop.IsEnabled = false;
                this.btnPrompt.IsEnabled = true;
                this.btnPause.IsEnabled = false;
                this.btnResume.IsEnabled = false;
                this.btnRestart.IsEnabled = false;
                this.btnUploadFile.IsEnabled = false;
                this.btnCancel.IsEnabled = true;
                this.btnOptions.IsEnabled = true;
            }
            // Toggle: any panel other than Options is replaced by the Options panel, and a second
            // call with Options open closes it. The opening branch returns early, so the closing
            // code below runs only when Options was showing.
            if (this.currentPanel != clsHelper.PanelType.Options)
            {
                ExceptionLogger.Log("[ShowOptionsPanel] Showing options panel.", null, clsHelper.MessageDisplayLevel.Info);

                this.SeparatorLine.Visibility = System.Windows.Visibility.Visible;
                this.BottomPanelOptions.Visibility = System.Windows.Visibility.Visible;
                this.BottomPanelPrompts.Visibility = System.Windows.Visibility.Hidden;
                this.SetDefaultPromptPanel.Visibility = System.Windows.Visibility.Hidden;
                this.IsBottomPanelVisible = true;
                this.currentPanel = clsHelper.PanelType.Options;
                // UpdateLayout forces a synchronous measure and arrange, so
                // EnsureWindowWithinScreen sees the window size with the newly visible panel
                // instead of the old one.
                base.UpdateLayout();
                this.EnsureWindowWithinScreen();
                ExceptionLogger.Log("[ShowOptionsPanel] Options panel fully shown.", null, clsHelper.MessageDisplayLevel.Info);
                return;
            }
            // Closing path: the panels are hidden, the saved position is restored, and the capture
            // flag is cleared so the next opening records a fresh position.
            ExceptionLogger.Log("[ShowOptionsPanel] Hiding options panel.", null, clsHelper.MessageDisplayLevel.Info);
            this.BottomPanelOptions.Visibility = System.Windows.Visibility.Hidden;
            this.SeparatorLine.Visibility = System.Windows.Visibility.Hidden;
            this.IsBottomPanelVisible = false;
            this.currentPanel = clsHelper.PanelType.None;
            base.UpdateLayout();
            // Moves the window back to where it was before the first panel opened. This undoes any
            // shift that EnsureWindowWithinScreen made to fit the taller window.
            base.Left = this._panelRestorePosition.X;
            base.Top = this._panelRestorePosition.Y;
            this._isRestorePositionCaptured = false;
            // The restored position is checked again because it was recorded for the earlier
            // window size and may no longer fit the screen.
            this.EnsureWindowWithinScreen();
            ExceptionLogger.Log("[ShowOptionsPanel] Options panel collapsed.", null, clsHelper.MessageDisplayLevel.Info);
        }

        /// <summary>
        /// Handles the click event of the quick settings toggle button.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">Event data associated with the routed event.</param>
        private void BtnBottomQuickSettingsToggle_Click(object sender, RoutedEventArgs e)
        {
            if (this.BtmQuickSettingsPanel.Visibility == System.Windows.Visibility.Visible)
            {
                this.BtmQuickSettingsPanel.Visibility = System.Windows.Visibility.Hidden;
                this.BtmQuickSettingsArrow.Text = "▼";
                this.BtmQuickSettingsArrow.Margin = this.recordingState == clsHelper.RecordingState.Pause ? new Thickness(125.0, 0.0, 8.0, 0.0) : new Thickness(125.0, 0.0, 8.0, 0.0);
                this.BtmQuickSettingText.Foreground = Brushes.White;
                this.BtmQuickSettingsArrow.Foreground = Brushes.White;
            }
            else
            {
                this.BtmQuickSettingsPanel.Visibility = System.Windows.Visibility.Visible;
                this.BtmQuickSettingsArrow.Text = "▲";
                this.BtmQuickSettingsArrow.Margin = this.recordingState == clsHelper.RecordingState.Pause ? new Thickness(125.0, 0.0, 8.0, 0.0) : new Thickness(125.0, 0.0, 8.0, 0.0);
                this.BtmQuickSettingText.Foreground = Brushes.DodgerBlue;
                this.BtmQuickSettingsArrow.Foreground = Brushes.DodgerBlue;
            }
            this.AdjustOverlaySize();
            this.EnsureWindowWithinScreen();
        }

        /// <summary>
        /// Shows the confirmation panel in place of the options, prompt and default-prompt panels
        /// and switches the overlay to its Pause look. It does not change currentPanel.
        /// </summary>
        private void ShowBottomConfirmationPanel()
        {
            this.BottomPanelOptions.Visibility = System.Windows.Visibility.Hidden;
            this.BottomPanelPrompts.Visibility = System.Windows.Visibility.Hidden;
            this.SetDefaultPromptPanel.Visibility = System.Windows.Visibility.Hidden;
            this.ConfirmationPanel.Visibility = System.Windows.Visibility.Visible;
            this.SeparatorLine.Visibility = System.Windows.Visibility.Visible;
            this.UpdateOverlayUI(clsHelper.RecordingState.Pause);
            // Each handler is removed before it is added. Removing a delegate that is not attached
            // does nothing, so repeated calls leave exactly one Yes handler and one No handler and
            // a click never runs twice.
            this.BtnConfirmationYes.Click -= new System.Windows.RoutedEventHandler(this.BtnConfirmationYes_Click);
            this.BtnConfirmationNo.Click -= new System.Windows.RoutedEventHandler(this.BtnConfirmationNo_Click);
            this.BtnConfirmationYes.Click += new System.Windows.RoutedEventHandler(this.BtnConfirmationYes_Click);
            this.BtnConfirmationNo.Click += new System.Windows.RoutedEventHandler(this.BtnConfirmationNo_Click);
            this.EnsureWindowWithinScreen();
        }

        /// <summary>
        /// Cancel the recoring.
        /// Handles the Click event of the BtnConfirmationYes button.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event data.</param>
        private void BtnConfirmationYes_Click(object sender, RoutedEventArgs e)
        {
            this.timer.Stop();
            // Reset zeroes the elapsed time, so the next recording starts counting from "00:00"
            // and not from the discarded total.
            this.stopwatch.Reset();
            this.stopwatch.Stop();
            this.lblTimer.Text = "00:00";
            // The streaming transcription mode is torn down with DisposeAll without forcing the
            // microphone to be disposed. Every other mode goes through CleanupAudio. In both cases
            // the pause flag and _isNormalRecording are cleared first.
            if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
            {
                this._wsPaused = false;
                this._isNormalRecording = false;
                this.DisposeAll(forceDisposeMic: false);
            }
            else
            {
                this.isPausing = false;
                this._isNormalRecording = false;
                this.CleanupAudio();
            }
            this.ConfirmationPanel.Visibility = System.Windows.Visibility.Hidden;
            this.SeparatorLine.Visibility = System.Windows.Visibility.Hidden;
            this.UpdateOverlayUI(clsHelper.RecordingState.OptionsYesNo);
            this.btnStop.IsEnabled = false;
            this.btnPrompt.IsEnabled = true;
            this.btnPause.IsEnabled = false;
            this.btnResume.IsEnabled = true;
            this.btnRestart.IsEnabled = false;
            this.btnUploadFile.IsEnabled = false;
            this.btnCancel.IsEnabled = true;
            this.btnOptions.IsEnabled = true;
            this.ShowOptionsPanel();
        }

        /// <summary>
        /// The No answer keeps the paused recording. Its controls are enabled again, except upload,
        /// and ShowOptionsPanel is then called just as in the Yes path.
        /// </summary>
        private void BtnConfirmationNo_Click(object sender, RoutedEventArgs e)
        {
            this.ConfirmationPanel.Visibility = System.Windows.Visibility.Hidden;
            this.btnStop.IsEnabled = true;
            this.btnPrompt.IsEnabled = true;
            this.btnPause.IsEnabled = true;
            this.btnResume.IsEnabled = true;
            this.btnRestart.IsEnabled = true;
            this.btnUploadFile.IsEnabled = false;
            this.btnCancel.IsEnabled = true;
            this.btnOptions.IsEnabled = true;
            this.ShowOptionsPanel();
        }
        /// <summary>
        /// Opens the recent panel window with the specified mode.
        /// </summary>
        private async void btnOpenRecentNotification_Click(object sender, RoutedEventArgs e)
        {
            this.BottomPanelHide();

            if (clsHelper.defaultExpressMode == true && this.recordingState == clsHelper.RecordingState.OptionsYesNo)
            {
                this.UpdateOverlayUI(clsHelper.RecordingState.Idle);
            }
            // Awaiting empty callbacks at Loaded and then Render priority lets the queued layout
            // and render work for the collapsed overlay run first. The 50 ms delay adds a short
            // gap before the other window appears.
            await this.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            await this.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Render);
            await Task.Delay(50);
            // At most one history window is looked up among the application's open windows, so
            // repeated clicks do not stack copies.
            var existing = System.Windows.Application.Current.Windows.OfType<frmHistoryNotificationPanel>().FirstOrDefault();
            if (existing != null)
            {
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;

                // SHOW only; do NOT force toggling Topmost here
                existing.Show();
            }
            else
            {
                var newWin = new frmHistoryNotificationPanel();

                newWin.Show();
            }
            EnsureAlwaysOnTop();

            this.Dispatcher.BeginInvoke(new Action(SetWindowAlwaysOnTop), DispatcherPriority.Background);
        }

        /// <summary>
        /// Brings a window to the front among topmost windows by clearing Topmost and setting it
        /// again, after restoring the window from minimized. A null window is ignored.
        /// </summary>
        private static void ToggleTopmost(Window window)
        {
            if (window == null)
                return;

            if (window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;

            window.Topmost = false;
            window.Topmost = true;
        }

        private void btnCustomPrompt_Click(object sender, RoutedEventArgs e)
        {
            BottomPanelHide();
            // The mode number picks the page that OpenSettingWindow passes to frmSetting. The
            // three prompt buttons use 0, 1 and 2, and subscription uses 5.
            OpenSettingWindow(0);
        }

        private void btnSystemPrompt_Click(object sender, RoutedEventArgs e)
        {
            BottomPanelHide();
            OpenSettingWindow(1);
        }

        private void btnSpecialWord_Click(object sender, RoutedEventArgs e)
        {
            BottomPanelHide();
            OpenSettingWindow(2);
        }
        /// <summary>
        /// Copy the recoring text to clipboard.
        /// Handles the click event of the copy original text button.
        /// Validates the recording and copies the text to the clipboard.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event data.</param>
        private void btnCopyOriginalText_Click(object sender, RoutedEventArgs e)
        {
            if (clsHelper.objUserPromptList == null || clsHelper.objUserPromptList.Count == 0)
            {
                ShowToast("Please wait while processing data!", 2);
                return;
            }

            this.BottomPanelHide();
            if (clsHelper.defaultExpressMode == true && this.recordingState == clsHelper.RecordingState.OptionsYesNo)
            {
                this.UpdateOverlayUI(clsHelper.RecordingState.Idle);
            }
            // CopyOriginalText is async void and is not awaited, so this handler returns before
            // any of its delayed feedback appears.
            CopyOriginalText();
        }
        /// <summary>
        /// Copies clsHelper.rowText to the clipboard and, if auto-paste is on, pastes it into the
        /// window that has a text cursor. If there is nothing to copy, it shows a "record first"
        /// hint instead. Feedback goes to a toast or to a tooltip anchored on the quick-record mic
        /// or the expanded normal-record tray, depending on the recording states. A click that ends
        /// a drag does nothing.
        /// </summary>
        private async void CopyOriginalText()
        {
            ExceptionLogger.Log("[CopyOriginalText] Attempting to copy original text.", ex: null, clsHelper.MessageDisplayLevel.Info);
            if (this._isDragging)
            {
                this._isDragging = false;
                return;
            }
            // With no text, the method first yields at Loaded and Render priority and waits 50 ms,
            // so the panel collapse is drawn before the hint appears on it.
            if (string.IsNullOrEmpty(clsHelper.rowText))
            {
                await this.Dispatcher.InvokeAsync(delegate () { }, DispatcherPriority.Loaded);
                await this.Dispatcher.InvokeAsync(delegate () { }, DispatcherPriority.Render);
                await Task.Delay(50);
                // Hint target: a toast in OptionsYesNo, the quick mic grid when both normal and
                // quick recording are Idle, and the expanded tray in every other state.
                if (this.recordingState == clsHelper.RecordingState.OptionsYesNo)
                {
                    ShowToast("Kindly record the audio first!", 2);
                }
                else if (this.quickRecordingState == clsHelper.QuickRecordingState.Idle && this.recordingState == clsHelper.RecordingState.Idle)
                {
                    this.ShowTooltip("Kindly record the audio first!", this.GridQuickRecMic, 2);
                }
                else
                {
                    this.ShowTooltip("Kindly record the audio first!", this.GridNormalRecExpandedTray, 2);
                }
                ExceptionLogger.Log("[CopyOriginalText] No Transcribe text available.", null, clsHelper.MessageDisplayLevel.Warning);
            }
            else
            {
                ClipboardHelper.CopyText(clsHelper.rowText);
                ExceptionLogger.Log("[CopyOriginalText] Transcribe text copied to clipboard.", null, clsHelper.MessageDisplayLevel.Info);

                // Auto-paste needs a window with a text cursor. Without one, the text stays on the
                // clipboard and a five-second warning says so.
                if (clsHelper.defaultAutoPaste)
                {
                    if (ClipboardHelper.IsCursorWindow())
                    {
                        ClipboardHelper.PasteText();
                        ExceptionLogger.Log("[CopyOriginalText] Auto-paste enabled. Text pasted.", null, clsHelper.MessageDisplayLevel.Info);
                    }
                    else
                    {
                        clsHelper.ShowMessage("No active cursor found! Text copied to clipboard.", clsHelper.MessageDisplayLevel.Warning, 5);
                    }
                }

                // Same target rule as the empty case, minus the OptionsYesNo toast. In
                // OptionsYesNo the tooltip goes to the tray.
                if (this.quickRecordingState == clsHelper.QuickRecordingState.Idle && this.recordingState == clsHelper.RecordingState.Idle)
                {
                    this.ShowTooltip("Transcribe text copied to the clipboard!", this.GridQuickRecMic, 2);
                }
                else
                {
                    this.ShowTooltip("Transcribe text copied to the clipboard!", this.GridNormalRecExpandedTray, 2);
                }
            }
        }
        /// <summary>
        /// Copy the recoring text to clipboard.
        /// Handles the click event of the copy refine text button.
        /// Validates the recording and copies the text to the clipboard.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event data.</param>
        private void btnCopyRefineText_Click(object sender, RoutedEventArgs e)
        {
            if (clsHelper.objUserPromptList == null || clsHelper.objUserPromptList.Count == 0)
            {
                ShowToast("Please wait while processing data!", 2);
                return;
            }

            BottomPanelHide();
            if (clsHelper.defaultExpressMode == true && this.recordingState == clsHelper.RecordingState.OptionsYesNo)
            {
                this.UpdateOverlayUI(clsHelper.RecordingState.Idle);
            }
            // CopyRefineText is async void and is not awaited, the same as the original-text path.
            CopyRefineText();
        }

        /// <summary>
        /// Same flow as CopyOriginalText, but the source is clsHelper.refineText and the wording
        /// says refine text. The empty check, the dispatcher yields, the auto-paste rule and the
        /// tooltip targets all match.
        /// </summary>
        private async void CopyRefineText()
        {
            ExceptionLogger.Log("[CopyRefineText] Attempting to copy refined text.", ex: null, clsHelper.MessageDisplayLevel.Info);
            if (this._isDragging)
            {
                this._isDragging = false;
                return;
            }
            if (string.IsNullOrEmpty(clsHelper.refineText))
            {
                await this.Dispatcher.InvokeAsync(delegate () { }, DispatcherPriority.Loaded);
                await this.Dispatcher.InvokeAsync(delegate () { }, DispatcherPriority.Render);
                await Task.Delay(50);
                if (this.recordingState == clsHelper.RecordingState.OptionsYesNo)
                {
                    ShowToast("Kindly record the audio first!", 2);
                }
                else if (this.quickRecordingState == clsHelper.QuickRecordingState.Idle && this.recordingState == clsHelper.RecordingState.Idle)
                {
                    this.ShowTooltip("Kindly record the audio first!", this.GridQuickRecMic, 2);
                }
                else
                {
                    this.ShowTooltip("Kindly record the audio first!", this.GridNormalRecExpandedTray, 2);
                }
                ExceptionLogger.Log("[CopyRefineText] No refine text available", null, clsHelper.MessageDisplayLevel.Warning);
            }
            else
            {
                ClipboardHelper.CopyText(clsHelper.refineText);
                ExceptionLogger.Log("[CopyRefineText] Refine text copied to clipboard.", null, clsHelper.MessageDisplayLevel.Info);

                if (clsHelper.defaultAutoPaste)
                {
                    if (ClipboardHelper.IsCursorWindow())
                    {
                        ClipboardHelper.PasteText();
                        ExceptionLogger.Log("[CopyRefineText] Auto-paste enabled. Text pasted.", null, clsHelper.MessageDisplayLevel.Info);
                    }
                    else
                    {
                        clsHelper.ShowMessage("No active cursor found! Text copied to clipboard.", clsHelper.MessageDisplayLevel.Warning, 5);
                    }
                }

                if (this.quickRecordingState == clsHelper.QuickRecordingState.Idle && this.recordingState == clsHelper.RecordingState.Idle)
                {
                    this.ShowTooltip("Refine text copied to the clipboard!", this.GridQuickRecMic, 2);
                }
                else
                {
                    this.ShowTooltip("Refine text copied to the clipboard!", this.GridNormalRecExpandedTray, 2);
                }
            }
        }
        /// <summary>
        /// Opens the settings panel window with the specified mode.
        /// </summary>
        private void btnSetting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExceptionLogger.Log("[btnSetting_Click] Settings button clicked.", null, clsHelper.MessageDisplayLevel.Info);
                MicIconPopup.IsOpen = false;

                if (this._isDragging)
                {
                    this._isDragging = false;
                    return;
                }

                // Teardown runs if any one of the WebSocket capture, the socket, waveIn or the
                // file writer is still present, even when no recording is formally running.
                if (_webSocketWaveIn != null || _ws != null || waveIn != null || waveWriter != null)
                {
                    try { cts?.Cancel(); } catch { }

                    // The path is copied into a local before teardown begins. The deletion
                    // therefore uses the path as it is at this moment, even if the field changes
                    // during disposal.
                    string? audioToDelete = _audioFilePath;

                    if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                    {
                        // In streaming mode the file is deleted in a continuation on the thread
                        // pool. This runs only after DisposeAll's task completes, so the file is
                        // no longer in use by disposal when it is deleted.
                        DisposeAll(forceDisposeMic: false)
                            .ContinueWith(_ => DeleteOutputFileIfExists(audioToDelete), TaskScheduler.Default);
                    }
                    else
                    {
                        // A failure in StopRecording is swallowed so disposal still happens. The
                        // writer is disposed, which closes its file, before
                        // DeleteOutputFileIfExists runs.
                        try
                        {
                            waveIn?.StopRecording();
                        }
                        catch { }

                        waveIn?.Dispose();
                        waveIn = null;

                        waveWriter?.Dispose();
                        waveWriter = null;
                        DeleteOutputFileIfExists(audioToDelete);
                    }

                    // The recording flags and the timer are cleared in both modes. The timer reset
                    // is guarded so that a failure there does not stop Settings from opening.
                    _isNormalRecording = false;
                    clsHelper._IsQuickRecording = false;
                    try
                    {
                        stopwatch.Stop();
                        timer.Stop();
                        stopwatch.Reset();
                        lblTimer.Text = "00:00";
                    }
                    catch { }
                }

                this.BottomPanelHide();

                // An open Settings window is reused and switched to page 0. Setting Topmost true,
                // activating the window and then setting Topmost false brings it to the front
                // without leaving it always-on-top.
                var existing = Application.Current.Windows.OfType<frmSetting>().FirstOrDefault();
                if (existing != null)
                {
                    if (existing.WindowState == WindowState.Minimized)
                        existing.WindowState = WindowState.Normal;
                    existing.ShowSetting(0);
                    existing.Show();
                    existing.Topmost = true; existing.Activate(); existing.Topmost = false;
                    // Only Idle, OptionsYesNo and NormalMode are returned to the Idle overlay.
                    // Recording, Pause and Processing keep their look.
                    if (this.recordingState == clsHelper.RecordingState.Idle || this.recordingState == clsHelper.RecordingState.OptionsYesNo || this.recordingState == clsHelper.RecordingState.NormalMode)
                    {
                        _isNormalRecording = false;
                        UpdateOverlayUI(clsHelper.RecordingState.Idle);
                    }
                    EnsureAlwaysOnTop();
                    base.Dispatcher.BeginInvoke(new Action(SetWindowAlwaysOnTop), System.Windows.Threading.DispatcherPriority.Background);
                    ExceptionLogger.Log("[btnSetting_Click] Existing Settings window activated.", null, clsHelper.MessageDisplayLevel.Info);
                }
                else
                {
                    OpenSettingWindow(0);
                    ExceptionLogger.Log("[btnSetting_Click] New Settings window opened.", null, clsHelper.MessageDisplayLevel.Info);
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage($"Failed to open Settings: {ex.Message}", clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Failed to open Settings", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "btnSetting_Click", (ex.InnerException != null ? ex.InnerException.ToString() : ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "Failed to open Settings.");
            }
        }
        /// <summary>
        /// Queues SetWindowAlwaysOnTop at Render priority and returns at once. Exceptions from the
        /// queued call are swallowed so they never reach the dispatcher.
        /// </summary>
        private void EnsureAlwaysOnTop()
        {
            _ = this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    SetWindowAlwaysOnTop();
                }
                catch { }
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Public entry that opens the Settings window on page 5.
        /// </summary>
        public void OpenSubscriptionSettings()
        {
            OpenSettingWindow(5);
        }
        /// <summary>
        /// Open the setting window according to the mode.
        /// </summary>
        /// <param name="mode"></param>
        private void OpenSettingWindow(int mode)
        {
            var existing =
                   System.Windows.Application.Current.Windows
                       .OfType<frmSetting>().FirstOrDefault();

            if (existing != null)
            {
                // 1) Ensure not minimized
                if (existing.WindowState == WindowState.Minimized)
                    existing.WindowState = WindowState.Normal;

                // 2) Reload tab and surface quickly:
                existing.ShowSetting(mode);
                existing.Show();
                existing.Topmost = true; existing.Activate(); existing.Topmost = false;
                if (this.recordingState == clsHelper.RecordingState.Idle || this.recordingState == clsHelper.RecordingState.OptionsYesNo || this.recordingState == clsHelper.RecordingState.NormalMode)
                {
                    _isNormalRecording = false;
                    UpdateOverlayUI(clsHelper.RecordingState.Idle);
                }
                EnsureAlwaysOnTop();/* Ensure always on top*/
                base.Dispatcher.BeginInvoke(new Action(SetWindowAlwaysOnTop), System.Windows.Threading.DispatcherPriority.Background);
                return;
            }
            BottomPanelHide();
            AdjustOverlaySize();
            // Recording, Processing and Pause are left running while Settings is open. Every other
            // state is returned to Idle and the input device is disposed.
            if (this.recordingState != clsHelper.RecordingState.Recording && this.recordingState != clsHelper.RecordingState.Processing && this.recordingState != clsHelper.RecordingState.Pause)
            {
                UpdateOverlayUI(clsHelper.RecordingState.Idle);
                DisposeWaveIn();
            }
            var settingsWindow = new frmSetting(this, mode);
            settingsWindow.ShowActivated = true;
            // The variable is declared as null first so the lambda can refer to itself and
            // unsubscribe on the first close.
            EventHandler? settingsClosedHandler = null;
            settingsClosedHandler = (s, args) =>
            {
                settingsWindow.Closed -= settingsClosedHandler;
                // After a normal close, settings that may have changed are reloaded: hotkeys are
                // re-hooked and reloaded from the ini file, the tray icon is rebuilt, the minimize
                // timer is refreshed and IsSettingOpen is cleared. Express mode also returns
                // idle-like states to Idle.
                if (!clsHelper.isLogout)
                {
                    clsHelper.IsSettingOpen = false;
                    SetWindowAlwaysOnTop();
                    HookGlobalHotkey();
                    BottomPanelHide();
                    RefreshMinimizeTimer();
                    clsHelper.LoadHotkeysFromIni();
                    ReloadNotifyIcon();

                    if (clsHelper.defaultExpressMode == true/*Express mode is Enable*/ &&
                        (this.recordingState == clsHelper.RecordingState.Idle || this.recordingState == clsHelper.RecordingState.OptionsYesNo || this.recordingState == clsHelper.RecordingState.NormalMode))
                    {
                        _isNormalRecording = false;
                        UpdateOverlayUI(clsHelper.RecordingState.Idle);
                        DisposeWaveIn();
                    }
                }
                else
                {
                    // After a logout close, an Idle overlay stays Idle and any other state
                    // switches to NormalMode. The input device is disposed in both cases.
                    if (this.recordingState == clsHelper.RecordingState.Idle)
                    {
                        _isNormalRecording = false;
                        UpdateOverlayUI(clsHelper.RecordingState.Idle);
                        DisposeWaveIn();
                    }
                    else
                    {
                        _isNormalRecording = false;
                        UpdateOverlayUI(clsHelper.RecordingState.NormalMode);
                        DisposeWaveIn();
                    }
                }
                // Apply pinned state after Mic window is restored
                if (clsHelper.defaultPinToRight)
                {
                    _userDraggedManually = false;
                    AdjustMicPositionToRight(isPinned: true, false);
                }

                // While the setup wizard is open, any quick WebSocket session is cancelled, all
                // recording state is reset and the overlay is hidden. A session counts as present
                // if the quick-record flag is set, the socket exists or a start task is pending.
                if (clsHelper.isSetupWizardOpen)
                {
                    if (clsHelper._IsQuickRecording || _ws != null || _startSessionTask != null)
                    {
                        WebSocketQuickRecordingCancel();
                    }

                    // Reset recording state and flags
                    this._isNormalRecording = false;
                    clsHelper._IsQuickRecording = false;
                    CleanupAudio();
                    ResetRecordingFlags();
                    RestoreUIStateAfterResume();
                    base.Hide();
                }
                EnsureWindowWithinScreen();
            };
            settingsWindow.Closed += settingsClosedHandler;
            // The window is shown only while the overlay is loaded and its dispatcher is not
            // shutting down. Otherwise it is built and its handler attached, but it is never
            // shown.
            if (this.IsLoaded && !IsClosingOrClosed())
            {
                settingsWindow.Show();
                settingsWindow.Topmost = true;
                settingsWindow.Activate();
                settingsWindow.Topmost = false;
            }
            SetWindowAlwaysOnTop();
        }

        /// <summary>
        /// Reports dispatcher shutdown, started or finished. It does not track the window's own
        /// Closed state.
        /// </summary>
        private bool IsClosingOrClosed()
        {
            return this.Dispatcher.HasShutdownStarted || this.Dispatcher.HasShutdownFinished;
        }
        #endregion
        #region Quick Settings
        /// <summary>
        /// Handles the click event of the quick settings toggle button.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">Event data associated with the routed event.</param>
        private void BtnQuickSettingsToggle_Click(object sender, RoutedEventArgs e)
        {
            if (QuickSettingsPanel.Visibility == System.Windows.Visibility.Visible)
            {
                QuickSettingsPanel.Visibility = System.Windows.Visibility.Hidden;
                QuickSettingsArrow.Text = "▼";
                QuickSettingsArrow.Margin = (this.recordingState == clsHelper.RecordingState.Pause) ? new Thickness(120, 0, 10, 0) : new Thickness(60, 0, 10, 0);
                QuickSettingText.Foreground = System.Windows.Media.Brushes.White;
                QuickSettingsArrow.Foreground = System.Windows.Media.Brushes.White;
                Left = lastWindowPosition.X;
                Top = lastWindowPosition.Y;
            }
            else
            {
                QuickSettingsPanel.Visibility = System.Windows.Visibility.Visible;
                QuickSettingsArrow.Text = "▲";
                QuickSettingsArrow.Margin = (this.recordingState == clsHelper.RecordingState.Pause) ? new Thickness(120, 0, 10, 0) : new Thickness(60, 0, 10, 0);
                QuickSettingText.Foreground = System.Windows.Media.Brushes.DodgerBlue;
                QuickSettingsArrow.Foreground = System.Windows.Media.Brushes.DodgerBlue;
            }

            AdjustOverlaySize();
            // The screen check is queued at Background priority, so it runs after the pending
            // layout pass for the resized overlay has finished.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                EnsureWindowWithinScreen();
            }), DispatcherPriority.Background);
        }
        #endregion
    }
}
