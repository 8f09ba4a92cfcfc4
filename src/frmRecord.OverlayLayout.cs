/*
 * Sizes and places a recording overlay window on the monitor it overlaps most, converting between
 * WPF device-independent units and physical pixels with the window's DPI scale. AdjustOverlaySize
 * is called from the main panel's SizeChanged handler. It takes its size from the measured content
 * and its pulse-border geometry from the recording state. It then puts the window in a
 * bottom-centred snap zone, pins it to the right edge, or restores a saved position clamped into
 * the working area with a 2% edge stick. The other methods hide the bottom panels, show toasts and
 * tagged tooltips, clean up on close, and run a low-level keyboard hook that tracks held hotkey
 * keys in shared sets to drive long-press and release handling. lastWindowPosition,
 * _userDraggedManually and _isInSnapZone are read by several of these positioning methods.
 */
using Google.Apis.Auth.OAuth2;
using Microsoft.Win32;
using NAudio.Lame;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.JavaScript;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Timers;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using FendaNo.Helper;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using Timer = System.Timers.Timer;
namespace FendaNo
{
    public partial class frmRecord : Window
    {
        /// <summary>
        /// Applies the size and position in physical pixels through SetWindowPos when a native
        /// handle exists, or through WPF properties otherwise. It returns early with a fallback
        /// size while the panel is still unmeasured or the overlay is hidden.
        /// </summary>
        private void AdjustOverlaySize()
        {
            // Forces a layout pass so ActualWidth and ActualHeight describe the current content
            // rather than the size from before the last change.
            MainPanel.UpdateLayout();

            double contentWidth = MainPanel.ActualWidth;
            double contentHeight = MainPanel.ActualHeight;

            // If size not measured yet → use fallback sizes
            if (contentWidth < 2 || contentHeight < 2 ||
                OverlayForm.Visibility == Visibility.Hidden)
            {
                // Each dimension falls back on its own: MicIcon, then MicHoverIcon, then 68. For
                // example, MicIcon at 40 wide and 0 high, with MicHoverIcon also 0 high, gives a
                // 40x68 window.
                double fallbackW = MicIcon.ActualWidth;
                double fallbackH = MicIcon.ActualHeight;

                if (fallbackW < 2) fallbackW = MicHoverIcon.ActualWidth;
                if (fallbackH < 2) fallbackH = MicHoverIcon.ActualHeight;

                if (fallbackW < 2) fallbackW = 68;  // fallback small size
                if (fallbackH < 2) fallbackH = 68;

                // In this early path only the size changes; the position, the pulse geometry and
                // the native move are all skipped.
                this.Width = fallbackW;
                this.Height = fallbackH;

                this.UpdateLayout();
                return;
            }
            // The reduced values feed only the pulse border geometry; the window itself is later
            // sized to the unreduced content size.
            double calculatedWidth = contentWidth;
            double calculatedHeight = contentHeight;
            // Recording and Pause take 41.5 off the width, Processing takes 25 and every other
            // state takes 33, and each takes 2 off the height. For example, a 200x60 panel while
            // recording gives the rect (1,1,158.5,58).
            switch (recordingState)
            {
                case clsHelper.RecordingState.Recording:
                case clsHelper.RecordingState.Pause:
                    if (_isInSnapZone)
                    {
                        calculatedWidth -= 41.5;
                        calculatedHeight -= 2;
                    }
                    else
                    {

                        calculatedWidth -= 41.5;
                        calculatedHeight -= 2;
                    }
                    break;

                case clsHelper.RecordingState.Processing:
                    {
                        calculatedWidth -= 25;
                        calculatedHeight -= 2;
                        break;
                    }
                default:
                    calculatedWidth -= 33;
                    calculatedHeight -= 2;
                    break;
            }
            // The outline's clip and PulseGeometry get the same rect, so both follow the new
            // content size together.
            if (PulseBorderAnimation.Data is RectangleGeometry outerClip)
            {
                outerClip.Rect = new Rect(1, 1, calculatedWidth, calculatedHeight);
            }

            if (PulseGeometry != null)
            {
                PulseGeometry.Rect = new Rect(1, 1, calculatedWidth, calculatedHeight);
            }

            // Sets the gradient's rotation back to 0 about its centre on every resize, so the
            // stroke restarts from an unrotated angle.
            if (PulseBorderAnimation.Stroke is LinearGradientBrush brush)
            {
                brush.RelativeTransform = new RotateTransform
                {
                    Angle = 0,
                    CenterX = 0.5,
                    CenterY = 0.5
                };
            }
            // DpiScaleX turns device-independent units into pixels. At 150% scaling it is 1.5, so
            // a Left of 100 becomes pixel 150. Screen bounds are in pixels, which is why the
            // window rect is scaled up here and the working area is divided back down below.
            DpiScale dpi = VisualTreeHelper.GetDpi(this);

            // The monitor is chosen from the window's current ActualWidth and ActualHeight, not
            // from the new content size.
            var currentScreen = GetBestScreenForWindow(new System.Drawing.Rectangle(
                    (int)(this.Left * dpi.DpiScaleX),
                    (int)(this.Top * dpi.DpiScaleY),
                    (int)(this.ActualWidth * dpi.DpiScaleX),
                    (int)(this.ActualHeight * dpi.DpiScaleY)));


            double screenLeft = currentScreen.WorkingArea.Left / dpi.DpiScaleX;
            double screenTop = currentScreen.WorkingArea.Top / dpi.DpiScaleY;
            double screenRight = currentScreen.WorkingArea.Right / dpi.DpiScaleX;
            double screenBottom = currentScreen.WorkingArea.Bottom / dpi.DpiScaleY;

            double targetX = this.Left;
            double targetY = this.Top;

            // ===== SNAP ZONE =====
            if (_isInSnapZone)
            {
                // Centres horizontally on the working area and sits flush with its bottom. For
                // example, a 0–1920 working area and 200-wide content give X = 860.
                targetX = screenLeft + (screenRight - screenLeft - contentWidth) / 2;
                targetY = screenBottom - contentHeight;
            }
            // ===== PIN TO RIGHT (via helper getter) =====
            else if (clsHelper.defaultPinToRight && !_userDraggedManually)
            {
                // Pinning applies only while the user has not dragged the window. X puts the right
                // edge on the working area's right edge, and Y is centred vertically unless a
                // saved Y exists. A saved Y of 0 counts as "none", so it is recentred.
                targetX = screenRight - contentWidth;
                targetY = lastWindowPosition.Y == 0
                    ? screenTop + (screenBottom - screenTop - contentHeight) / 2
                    : lastWindowPosition.Y;
            }
            // ===== DEFAULT / RESTORE POSITION =====
            else
            {
                // Only Idle and Fail restore lastWindowPosition; in other states the current
                // Left/Top are only clamped. Each coordinate falls back to the current value on
                // its own when its saved value is 0.
                if (recordingState == clsHelper.RecordingState.Idle ||
                    recordingState == clsHelper.RecordingState.Fail)
                {
                    targetX = lastWindowPosition.X == 0
                        ? this.Left
                        : lastWindowPosition.X;

                    targetY = lastWindowPosition.Y == 0
                        ? this.Top
                        : lastWindowPosition.Y;
                }

                // Clamp inside working area
                if (targetY + contentHeight > screenBottom)
                    targetY = screenBottom - contentHeight;

                // The order matters when content is larger than the working area. Bottom is
                // clamped before top, so the top edge wins vertically. Left is clamped before
                // right, so the right edge wins horizontally.
                if (targetX < screenLeft)
                    targetX = screenLeft;

                if (targetX + contentWidth > screenRight)
                    targetX = screenRight - contentWidth;

                if (targetY < screenTop)
                    targetY = screenTop;

                // ===== 2% invisible edge-stick =====
                double leftDiff = Math.Abs(targetX - screenLeft);
                // Within 2% of the working-area width from an edge, the window sticks to it. At
                // 1920 wide the threshold is 38.4, so an X of 30 becomes 0. Left is tested first
                // and wins when both edges are in range.
                double rightDiff = Math.Abs((targetX + contentWidth) - screenRight);

                if (leftDiff < (screenRight - screenLeft) * 0.02)
                    targetX = screenLeft;
                else if (rightDiff < (screenRight - screenLeft) * 0.02)
                    targetX = screenRight - contentWidth;
            }
            // Writes one Info-level diagnostic line on every call with the inputs and the chosen
            // target.
            FendaNo.Helper.ExceptionLogger.Log($"[PIN-DIAG] state={recordingState} dragged={_userDraggedManually} snapZone={_isInSnapZone} pin={clsHelper.defaultPinToRight} " +
                                              $"last=({lastWindowPosition.X:0},{lastWindowPosition.Y:0}) cur=({this.Left:0},{this.Top:0}) → target=({targetX:0},{targetY:0}) " +
                                              $"size=({contentWidth:0}x{contentHeight:0}) screenRight={screenRight:0}",
                                              null, clsHelper.MessageDisplayLevel.Info);
            // ===== Apply DPI-aware move =====
            int px = (int)Math.Round(targetX * dpi.DpiScaleX);
            int py = (int)Math.Round(targetY * dpi.DpiScaleY);
            // Rounded pixel values. Math.Round rounds halves to even, so a target of 860.4 at a
            // scale of 1.25 gives 1075.5, which becomes 1076. Width and height come from the full
            // content size.
            int pw = (int)Math.Round(contentWidth * dpi.DpiScaleX);
            int ph = (int)Math.Round(contentHeight * dpi.DpiScaleY);

            // The handle stays zero until the window's native source exists; until then the values
            // are set as WPF units instead.
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {

                // Moves and resizes in a single native call using the pixel values computed above.
                SetWindowPos(
                        hwnd,
                        IntPtr.Zero,
                        px,
                        py,
                        pw,
                        ph,
                        EVENT_SYSTEM_SWITCHSTART
                    );

            }
            else
            {
                // Without a handle, the content size and target are assigned directly in
                // device-independent units, with no pixel conversion.
                this.Width = contentWidth;
                this.Height = contentHeight;
                this.Left = targetX;
                this.Top = targetY;
            }
        }

        /// <summary>
        /// Does nothing while the setup wizard shows page index 3, or once the user has dragged the
        /// window. Otherwise it pins the window to the right edge of its monitor, unless it is in
        /// the snap zone. It then records and saves the position and clamps it. With isPinned false
        /// it only records, saves and clamps the current position.
        /// </summary>
        private void AdjustMicPositionToRight(bool isPinned = true, bool runSync = false)
        {
            if (clsHelper.isSetupWizardOpen && clsHelper.setupWizardCurrentPageIndex == 3)
                return;

            if (_userDraggedManually)
                return;

            // The work is wrapped in a lambda so it can either run inline or be queued on the
            // dispatcher.
            Action action = () =>
            {
                this.UpdateLayout();

                DpiScale dpi = VisualTreeHelper.GetDpi(this);

                System.Drawing.Rectangle rect = new System.Drawing.Rectangle(
                    (int)(this.Left * dpi.DpiScaleX),
                    (int)(this.Top * dpi.DpiScaleY),
                    (int)(this.ActualWidth * dpi.DpiScaleX),
                    (int)(this.ActualHeight * dpi.DpiScaleY)
                );

                var screen = GetBestScreenForWindow(rect);
                System.Drawing.Rectangle workingArea = screen.WorkingArea;

                double screenLeft = workingArea.Left / dpi.DpiScaleX;
                double screenTop = workingArea.Top / dpi.DpiScaleY;
                double screenRight = workingArea.Right / dpi.DpiScaleX;
                double screenBottom = workingArea.Bottom / dpi.DpiScaleY;

                if (isPinned)
                {
                    // This return leaves the whole action, so nothing is recorded, saved or
                    // clamped while the window is in the snap zone.
                    if (_isInSnapZone)
                        return;

                    // Vertical centring uses MicIcon's height rather than the window's. For
                    // example, a working area from 0 to 1040 and a 68-high icon give Top = 486.
                    this.Left = screenRight - this.ActualWidth;
                    this.Top = lastWindowPosition.Y == 0
                        ? screenTop + (screenBottom - screenTop - MicIcon.ActualHeight) / 2.0
                        : lastWindowPosition.Y;
                }

                // Recorded and saved before clamping, so if EnsureWindowWithinScreen then moves
                // the window, the saved value is the unclamped position.
                lastWindowPosition = new Point(Left, Top);
                SaveFormPosition();
                EnsureWindowWithinScreen();
            };

            // Runs inline only when asked to and already on the UI thread. Otherwise it is queued
            // at Normal priority, and the caller returns before the window moves.
            if (runSync && Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.BeginInvoke(action, DispatcherPriority.Normal);
            }

        }

        /// <summary>
        /// Clamps the current Left/Top into the working area of the monitor the window overlaps
        /// most, then applies the same 2% edge stick as AdjustOverlaySize. Here top is clamped
        /// before bottom, so a window taller than the area ends flush with the bottom. Left is
        /// clamped before right, so the right edge wins.
        /// </summary>
        private void EnsureWindowWithinScreen()
        {
            if (clsHelper.isSetupWizardOpen && clsHelper.setupWizardCurrentPageIndex == 3)
                return;

            System.Windows.DpiScale dpi = VisualTreeHelper.GetDpi(this);
            System.Drawing.Rectangle currentScreen = GetScreenForOverlayWindow().WorkingArea;

            double screenLeft = currentScreen.Left / dpi.DpiScaleX;
            double screenTop = currentScreen.Top / dpi.DpiScaleY;
            double screenRight = currentScreen.Right / dpi.DpiScaleX;
            double screenBottom = currentScreen.Bottom / dpi.DpiScaleY;

            // Clamp above
            if (this.Top < screenTop)
                this.Top = screenTop;

            // Clamp below
            if (this.Top + this.ActualHeight > screenBottom)
                this.Top = screenBottom - this.ActualHeight;

            // Clamp left
            if (this.Left < screenLeft)
                this.Left = screenLeft;

            // Clamp right
            if (this.Left + this.ActualWidth > screenRight)
                this.Left = screenRight - this.ActualWidth;

            // Snap invisibly if very close to edges
            double leftDiff = Math.Abs(this.Left - screenLeft);
            double rightDiff = Math.Abs((this.Left + this.ActualWidth) - screenRight);
            // For example, a working area 2560 units wide gives a threshold of 51.2.
            double threshold = (screenRight - screenLeft) * 0.02; // 2% of width

            if (leftDiff < threshold)
                this.Left = screenLeft;
            else if (rightDiff < threshold)
                this.Left = screenRight - this.ActualWidth;
        }
        /// <summary>
        /// Builds a pixel rect from the window and asks GetBestScreenForWindow for the monitor. Its
        /// size comes from ActualWidth, then from Width when that is set (an auto-sized Width is
        /// NaN), then from 68. Any exception returns the primary screen.
        /// </summary>
        private System.Windows.Forms.Screen GetScreenForOverlayWindow()
        {
            try
            {
                System.Windows.DpiScale dpi = VisualTreeHelper.GetDpi(this);

                double width = ActualWidth > 1 ? ActualWidth : (!double.IsNaN(Width) && Width > 1 ? Width : 68);
                double height = ActualHeight > 1 ? ActualHeight : (!double.IsNaN(Height) && Height > 1 ? Height : 68);

                var rect = new System.Drawing.Rectangle(
                    (int)Math.Round(Left * dpi.DpiScaleX),
                    (int)Math.Round(Top * dpi.DpiScaleY),
                    (int)Math.Round(width * dpi.DpiScaleX),
                    (int)Math.Round(height * dpi.DpiScaleY)
                );

                return GetBestScreenForWindow(rect);
            }
            catch
            {
                return System.Windows.Forms.Screen.PrimaryScreen;
            }
        }
        /// <summary>
        /// Picks the screen whose bounds share the largest pixel area with the rect. For example,
        /// 300 px overlapping screen A and 100 px overlapping screen B picks A. Because the test is
        /// strictly greater, ties keep the earlier screen, and a rect touching no screen gets the
        /// primary one.
        /// </summary>
        private System.Windows.Forms.Screen GetBestScreenForWindow(System.Drawing.Rectangle windowRect)
        {
            System.Windows.Forms.Screen best = System.Windows.Forms.Screen.PrimaryScreen;
            int bestArea = 0;

            foreach (var s in System.Windows.Forms.Screen.AllScreens)
            {
                var inter = System.Drawing.Rectangle.Intersect(windowRect, s.Bounds);
                int area = inter.IsEmpty ? 0 : inter.Width * inter.Height;

                if (area > bestArea)
                {
                    bestArea = area;
                    best = s;
                }
            }
            return best;
        }
        /// <summary>
        /// Every change in content size recomputes both the window size and its position.
        /// </summary>
        private void MainPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            AdjustOverlaySize();
        }

        /// <summary>
        /// Collapses every bottom panel, resets the panel flags and closes the quick-settings
        /// popup. If a restore position was captured, it moves the window back there and clamps it.
        /// CheckAndHandleSnapZone is queued at Render priority instead of called directly, so it
        /// runs after this method returns.
        /// </summary>
        private void BottomPanelHide()
        {
            SeparatorLine.Visibility = Visibility.Collapsed;
            ToastPanel.Visibility = Visibility.Collapsed;
            IsBottomPanelVisible = false;
            currentPanel = clsHelper.PanelType.None;
            BottomPanelPrompts.Visibility = Visibility.Collapsed;
            SetDefaultPromptPanel.Visibility = Visibility.Collapsed;
            BottomPanelOptions.Visibility = Visibility.Collapsed;
            ConfirmationPanel.Visibility = Visibility.Collapsed;
            CollapsePopupAndResetQuickSettings();
            if (_isRestorePositionCaptured)
            {
                // A layout pass runs first so the clamp below uses the size after the panels
                // collapsed; the flag is cleared so a second hide does not restore again.
                this.UpdateLayout();
                this.Left = _panelRestorePosition.X;
                this.Top = _panelRestorePosition.Y;
                _isRestorePositionCaptured = false;
                EnsureWindowWithinScreen();
            }
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(CheckAndHandleSnapZone));
        }

        /// <summary>
        /// Releases hooks, timers, animations, the tooltip, audio objects, the tray icon, locks and
        /// event subscriptions. An exception skips every step after it and is logged both locally
        /// and through LogData. base.OnClosed still runs from the finally block.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                ExceptionLogger.Log("[frmRecord] OnClosed → cleanup started", null,
                    clsHelper.MessageDisplayLevel.Info);

                // Unhooks only when a hook is installed, and zeroes the handle so repeated cleanup
                // does not unhook again.
                if (_hookID != IntPtr.Zero)
                {
                    UnhookWindowsHookEx(_hookID);
                    _hookID = IntPtr.Zero;
                }

                // Remove foreground watcher hooks installed by InstallForegroundWatcher()
                UninstallForegroundWatcher();

                // The Tick handler is detached before the reference is dropped.
                if (timer != null)
                {
                    timer.Stop();
                    timer.Tick -= Timer_Tick;
                    timer = null;
                }

                if (updateTimer != null)
                {
                    updateTimer.Stop();
                    updateTimer = null;
                }

                minimizeTimer?.Stop();
                minimizeTimer = null;

                _cleanupTimer?.Stop();
                _cleanupTimer?.Dispose();
                _cleanupTimer = null;

                // ── Animations ─────────────────────────────────────────────
                StopPulseAnimation();
                StopMicIconAnimation();

                // Also stop the settings-entry loader storyboard if still alive
                _micIconLoaderStoryboard?.Stop();

                // Stop pulse storyboard in case it was active during shutdown
                _pulseStoryboard?.Stop();

                if (_currentTooltip != null)
                {
                    _currentTooltip.IsOpen = false;
                    _currentTooltip.PlacementTarget = null;
                    _currentTooltip = null;
                }

                // ── Audio ──────────────────────────────────────────────────
                waveIn?.Dispose();
                // The null-conditional calls skip audio objects that were never created; the
                // fields are nulled so later code sees them as gone.
                waveIn = null;

                waveWriter?.Dispose();
                waveWriter = null;

                try
                {
                    // This step has its own try so a media player failure does not stop the
                    // cleanup that follows.
                    _mediaPlayer?.Stop();       // stop any playing beep before exit
                    _mediaPlayer?.Close();
                }
                catch { }

                // ── Tray icon ──────────────────────────────────────────────
                if (notifyIcon != null)
                {
                    // The tray icon is hidden before disposal so it does not remain in the
                    // notification area.
                    notifyIcon.Visible = false;
                    notifyIcon.Dispose();
                    notifyIcon = null;
                }

                clipboardProcessingLock?.Dispose();
                audioMutex?.Dispose();

                // ── Unsubscribe events ──────────────────────────────────────
                this.Loaded -= Window_Load;
                this.MainPanel.SizeChanged -= MainPanel_SizeChanged;
                // SystemEvents events are static, so without removing these handlers the static
                // events keep referencing this closed window.
                SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
                SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
                SystemEvents.SessionSwitch -= NotifyIcon_SessionSwitch;

                // ── Release device-change subscriptions so unplug/replug events
                //   can no longer fire into a destroyed window, and stop the watchdog.
                try { if (_deviceWatcher != null) { _deviceWatcher.CaptureDeviceChanged -= OnCaptureDeviceChanged; _deviceWatcher.Dispose(); _deviceWatcher = null; } } catch { }
                // Each device step has its own empty catch, so a failure in one does not skip the
                // others or DisposeAll.
                try { if (_micWatchdogTimer != null) { _micWatchdogTimer.Stop(); _micWatchdogTimer.Tick -= MicWatchdog_Tick; _micWatchdogTimer = null; } } catch { }
                try { if (_muteWatchDevice != null) { _muteWatchDevice.Dispose(); _muteWatchDevice = null; } } catch { }

                DisposeAll(forceDisposeMic: true);

                ExceptionLogger.Log("[frmRecord] OnClosed → cleanup completed", null,
                    clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("Error during OnClosed cleanup", ex, clsHelper.MessageDisplayLevel.Error);
                // Also records the user and device fields, with the inner exception text or the
                // message, plus the stack trace.
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                    "RecordFormOnClosed", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                    "Error during OnClosed cleanup");
            }
            finally

            {
                // Runs whether or not the cleanup above threw.
                base.OnClosed(e);
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread through Dispatcher.Invoke, so a caller on another
        /// thread blocks until the toast is set up. It hides the pulse border, sizes the toast from
        /// the text length and restarts ToastAnimation for durationSeconds; HideToast fires when
        /// the animation completes.
        /// </summary>
        public void ShowToast(string message, int durationSeconds = 2)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (this.PulseBorderAnimation.Visibility == Visibility.Visible)
                {
                    this.PulseBorderAnimation.Visibility = Visibility.Collapsed;
                }
                // Reset animation state
                ToastAnimation.Completed += HideToast;
                clsHelper.isNotificationVisible = true;
                // Prepare message
                ToastMessage.Text = message;
                ToastBorder.Visibility = Visibility.Collapsed; // start hidden, will fade in

                // Reset animation to beginning
                FadeIn.Begin();
                ToastMessage.FontSize = 12;
                ToastMessage.Foreground = System.Windows.Media.Brushes.White;
                // Adjust size based on text length (simple proportional measure)
                int len = message.Length;
                // Width is 6.5 per character, clamped to 60..350. Five characters give 32.5, which
                // becomes 60; twenty give 130; a hundred give 650, which becomes 350. More than 40
                // characters raise the height from 20 to 30.
                double width = Math.Clamp(len * 6.5, 60, 350);   // wider based on length
                double height = (len > 40) ? 30 : 20;           // if text is long, increase height

                ToastBorder.Width = width;
                ToastBorder.Height = height;
                ToastBorder.MaxWidth = width + 80;


                // Stop any previous animation if it's running
                ToastAnimation.Stop();
                // Stopping before setting Duration and beginning again restarts the timing, so a
                // new toast replaces the countdown of one already showing.
                ToastAnimation.Duration = TimeSpan.FromSeconds(durationSeconds);
                // Run animation
                ToastAnimation.Begin();
            });
        }

        private void HideToast(object sender, EventArgs e)
        {
            // ShowToast subscribes on every call, so each finished run removes one subscription.
            // FadeIn holds the border visible until it is stopped.
            ToastAnimation.Completed -= HideToast;
            FadeIn.Stop();
            ToastBorder.Visibility = Visibility.Collapsed;
            // Clears the flag that ShowToast set when the toast appeared.
            clsHelper.isNotificationVisible = false;
        }
        /// <summary>
        /// Closes the mic popup, collapses both quick-settings panels and resets their arrow
        /// glyphs, margins and text colours. The top arrow's left margin depends on Pause: 120 when
        /// paused, 60 otherwise.
        /// </summary>
        private void CollapsePopupAndResetQuickSettings()
        {
            if (MicIconPopup.IsOpen)
            {
                MicIconPopup.IsOpen = false;
            }

            QuickSettingsPanel.Visibility = Visibility.Collapsed;
            QuickSettingsArrow.Text = "▼";
            QuickSettingsArrow.Margin = recordingState == clsHelper.RecordingState.Pause ? new Thickness(120, 0, 0, 0) : new Thickness(60, 0, 0, 0);
            QuickSettingText.Foreground = System.Windows.Media.Brushes.White;
            QuickSettingsArrow.Foreground = System.Windows.Media.Brushes.White;
            BtmQuickSettingsPanel.Visibility = Visibility.Collapsed;
            BtmQuickSettingsArrow.Text = "▼";
            BtmQuickSettingsArrow.Margin = recordingState == clsHelper.RecordingState.Pause ? new Thickness(125, 0, 0, 0) : new Thickness(125, 0, 0, 0);
            BtmQuickSettingText.Foreground = System.Windows.Media.Brushes.White;
            BtmQuickSettingsArrow.Foreground = System.Windows.Media.Brushes.White;
        }

        /// <summary>
        /// Closes any active tooltip, then maps the element's Tag to text. A missing, empty or
        /// unknown Tag leaves the text empty, and no tooltip is built. Otherwise it builds a styled
        /// ToolTip with custom placement, assigns it to the element and keeps it in _currentTooltip
        /// so it can be closed later.
        /// </summary>
        private void Control_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            CloseActiveTooltip();

            if (sender is not FrameworkElement element)
                return;

            string tag = element.Tag as string;

            if (string.IsNullOrEmpty(tag))
                return;

            string text = "";

            switch (tag)
            {
                case "Start":
                    text = "Click to start recording";
                    break;


                case "Stop":
                    text = "Click to Stop";
                    break;

                case "Prompt":
                    text = "Show Prompt Options";
                    break;

                case "Resume":
                    text = "Pause Recording";
                    break;

                case "Pause":
                    text = "Resume Recording";
                    break;
                case "Upload":
                    text = "Upload File";
                    break;

                case "Restart":
                    text = "Restart Recording";
                    break;

                case "Cancel":
                    text = "Cancel Action";
                    break;

                case "Options":
                    text = "Options";
                    break;

                // QUICK MIC TOOLTIPS

                case "QuickStart":
                    text = "Click to start recording";
                    break;

                case "QuickUpload":
                    text = "Upload File";
                    break;

                case "QuickCancel":
                    text = "Cancel Action";
                    break;
            }


            if (!string.IsNullOrEmpty(text))
            {
                var tooltip = new System.Windows.Controls.ToolTip();
                tooltip.Content = text;

                // FindResource throws if the key is missing, so these style and font resources
                // must exist in the application's resources.
                tooltip.Style = (Style)Application.Current.FindResource("CustomTooltipStyle");
                tooltip.Placement = System.Windows.Controls.Primitives.PlacementMode.Custom;
                tooltip.FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("PoppinsRegular");
                tooltip.FontWeight = FontWeights.Regular;
                tooltip.FontSize = 12;

                _currentTooltip = tooltip;

                System.Windows.Controls.ToolTipService.SetToolTip(element, tooltip);
                // Zero delays make the tooltip appear at once, both on first hover and when moving
                // between elements.
                System.Windows.Controls.ToolTipService.SetInitialShowDelay(element, 0);
                System.Windows.Controls.ToolTipService.SetBetweenShowDelay(element, 0);
                System.Windows.Controls.ToolTipService.SetHasDropShadow(element, true);
                SetTooltipMaxWidth(tooltip, element);

                // WPF calls this during placement with sizes relative to the target's top-left. It
                // returns one point, above or below the target, centred horizontally before
                // clamping. For example, a 40-wide target and a 100-wide popup give an x offset of
                // -30 before ClampTooltipXOffset keeps it on screen.
                tooltip.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                {
                    var (screen, elementScreenPosition, screenLeft, screenRight) = GetTooltipScreenInfo(element);
                    double xOffset = ClampTooltipXOffset((targetSize.Width - popupSize.Width) / 2, elementScreenPosition.X, popupSize.Width, screen, screenLeft);

                    Point abovePoint;
                    Point belowPoint;

                    // The vertical gaps vary by element: Upload and Cancel sit 6 below,
                    // QuickMicIcon's above position overlaps by 10, and the rest use 5.
                    if (element.Name == "UploadIcon" || element.Name == "Cancel")
                    {
                        abovePoint = new Point(xOffset, -popupSize.Height - 5);
                        belowPoint = new Point(xOffset, targetSize.Height + 6);
                    }
                    else if (element.Name == "QuickMicIcon")
                    {
                        abovePoint = new Point(xOffset, -popupSize.Height + 10);
                        belowPoint = new Point(xOffset, targetSize.Height + 6);
                    }
                    else
                    {
                        abovePoint = new Point(xOffset, -popupSize.Height - 5);
                        belowPoint = new Point(xOffset, targetSize.Height + 5);
                    }

                    bool useAbove = ShouldPlaceTooltipAbove(elementScreenPosition, targetSize.Height, popupSize.Height, screen, screenRight);

                    // When the tooltip is above, the bottom pointer shows and the top one hides,
                    // and the reverse when it is below. If the template lacks either part, the
                    // pointers are left as they are.
                    if (tooltip.Template.FindName("TopPointer", tooltip) is Polygon topP &&
                        tooltip.Template.FindName("BottomPointer", tooltip) is Polygon bottomP)
                    {
                        topP.Visibility = useAbove ? Visibility.Collapsed : Visibility.Visible;
                        bottomP.Visibility = useAbove ? Visibility.Visible : Visibility.Collapsed;
                    }

                    return new[]
                    {
                        new System.Windows.Controls.Primitives.CustomPopupPlacement(
                            useAbove ? abovePoint : belowPoint,
                            System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal
                        )
                    };
                };
            }
        }
        /// <summary>
        /// Opens settings at index 0; any exception is swallowed, so startup continues.
        /// </summary>
        public void ShowSettingsFromStartup()
        {
            try
            {
                OpenSettingWindow(0);
            }
            catch { }
        }

        /// <summary>
        /// Runs inline on the UI thread; from other threads it uses a synchronous Invoke, which
        /// blocks the caller until the action finishes.
        /// </summary>
        private void RunOnUI(System.Action action)
        {
            if (Dispatcher.CheckAccess())
                action();
            else
                Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Installs a WH_KEYBOARD_LL hook using the main module's handle, with thread id 0, meaning
        /// all threads on the desktop. The returned handle is what OnClosed unhooks; the Process
        /// and ProcessModule objects are disposed once the call returns.
        /// </summary>
        private IntPtr SetHook(LowLevelKeyboardProc proc)
        {
            using (Process curProcess = Process.GetCurrentProcess())
            using (ProcessModule curModule = curProcess.MainModule)
            {
                ExceptionLogger.Log("[HOTKEY-FLOW] Installing low-level keyboard hook", null,
                    clsHelper.MessageDisplayLevel.Info);
                return SetWindowsHookEx(
                    WH_KEYBOARD_LL,
                    proc,
                    GetModuleHandle(curModule.ModuleName),
                    0
                );
            }
        }
        /// <summary>
        /// Receives each keyboard event and feeds, in order, the wizard shortcut glow, the Alt/Tab
        /// diagnostics and then hotkey tracking. Every return path ends in CallNextHookEx, so
        /// events are always passed on. Windows requires nCode &lt; 0 to be passed through
        /// untouched, which is why each processing block checks nCode &gt;= 0.
        /// </summary>
        private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0 && clsHelper.isSetupWizardOpen)
            {
                if (wParam == WM_KEYDOWN || wParam == WM_KEYUP || wParam == WM_SYSKEYDOWN || wParam == WM_SYSKEYUP)
                {
                    try
                    {
                        // The struct is read from lParam; the virtual-key code and the up/down
                        // state drive the wizard's test glow.
                        KBDLLHOOKSTRUCT lHookStruct = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                        bool isKeyDown = (wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN);
                        UpdateWizardShortcutTestGlowFromKeyboard(lHookStruct.vkCode, isKeyDown);
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Log("UpdateWizardShortcutTestGlowFromKeyboard failed.", ex, clsHelper.MessageDisplayLevel.Debug);
                    }
                }
            }
            if (nCode >= 0)
            {
                if (wParam == WM_KEYDOWN || wParam == WM_KEYUP || wParam == WM_SYSKEYDOWN || wParam == WM_SYSKEYUP)
                {
                    try
                    {
                        KBDLLHOOKSTRUCT s0 = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                        int v0 = s0.vkCode;
                        // Tab, Alt, Left Alt, Right Alt
                        if (v0 == 0x09 || v0 == 0x12 || v0 == 0xA4 || v0 == 0xA5)
                        {
                            ExceptionLogger.Log(
                                $"[ALTTAB-DIAG] hook vk=0x{v0:X2} " +
                                $"{((wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN) ? "DOWN" : "UP")} " +
                                $"settingOpen={clsHelper.IsSettingOpen} wizardOpen={clsHelper.isSetupWizardOpen}",
                                null, clsHelper.MessageDisplayLevel.Info);
                        }
                    }
                    catch { }
                }
            }
            // While the wizard is open on any page but index 3, processing stops here; page 3
            // falls through to hotkey tracking.
            if (clsHelper.isSetupWizardOpen && clsHelper.setupWizardCurrentPageIndex != 3)
            {
                return CallNextHookEx(_hookID, nCode, wParam, lParam);
            }

            // Cleanup global flag if settings window was closed

            if (nCode >= 0 && clsHelper.IsSettingOpen)
            {
                // Clears IsSettingOpen when no settings window remains, since the tracking below
                // runs only while that flag is false.
                bool settingExists = System.Windows.Application
                    .Current.Windows.OfType<frmSetting>().Any();

                if (!settingExists)
                {
                    clsHelper.IsSettingOpen = false;
                }
            }

            if (nCode >= 0 && !clsHelper.IsSettingOpen)
            {
                try
                {
                    KBDLLHOOKSTRUCT s;
                    try
                    {
                        s = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
                    }
                    catch
                    {
                        ExceptionLogger.Log("[HookCallback] failed to read keyboard struct (invalid memory)", null,
                            clsHelper.MessageDisplayLevel.Warning);
                        return CallNextHookEx(_hookID, nCode, wParam, lParam);
                    }
                    // Maps the virtual-key code to a WPF Key; codes with no mapping give Key.None
                    // and are passed on without tracking.
                    Key key = KeyInterop.KeyFromVirtualKey(s.vkCode);

                    // Suppress ALL injected events while self-pasting.
                    // Physical keys are not "injected" so they pass through normally.
                    if ((s.flags & LLKHF_INJECTED) != 0 && ClipboardHelper.IsSelfPasting)
                        return CallNextHookEx(_hookID, nCode, wParam, lParam);

                    // The SYS messages are included because Windows sends them instead while Alt
                    // is held.
                    bool isDown = wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN;
                    bool isUp = wParam == WM_KEYUP || wParam == WM_SYSKEYUP;

                    if (key == Key.None)
                        return CallNextHookEx(_hookID, nCode, wParam, lParam);

                    // Diagnostic: log every relevant key in detail (when developer mode is on)

                    bool isRelevant = IsHotkeyRelevant(key);

                    // Key logging happens only in developer mode, and only for keys that
                    // ShouldLogKeys or IsCtrlAltWin allow.
                    if (clsHelper.defaulttglDeveloperMode && isRelevant && (isDown || isUp))
                    {
                        if (IsCtrlAltWin(key) || ShouldLogKeys(_currentPressed))
                            ExceptionLogger.Log(
                                $"[HOOK-DIAG] {key} {(isDown ? "DOWN" : "UP")} | " +
                                $"injected={(s.flags & LLKHF_INJECTED) != 0} | " +
                                $"selfPasting={ClipboardHelper.IsSelfPasting}",
                                null, clsHelper.MessageDisplayLevel.Info);
                    }

                    if (isDown)
                    {
                        // Relevant key pressed: update pressed set + snapshot + start long-press timer
                        if (isRelevant)
                        {
                            // _recentComboSnapshot keeps the last three distinct relevant keys,
                            // dropping the oldest. Ctrl, Alt, Shift, then Space leaves Alt, Shift,
                            // Space. The long-press timer restarts only for a key new to the
                            // snapshot, so auto-repeat keydowns of a held key do not restart it.
                            _currentPressed.Add(key);

                            if (!_recentComboSnapshot.Contains(key))
                            {
                                _recentComboSnapshot.Add(key);
                                if (_recentComboSnapshot.Count > 3)
                                    _recentComboSnapshot.RemoveAt(0);
                                RestartLongPressTimer();
                                if (ShouldLogKeys(_recentComboSnapshot))
                                    ExceptionLogger.Log(
                                        $"[HookCallback] Relevant key down detected: {key}. RecentCombo={HotKeyManager.ComboToString(_recentComboSnapshot)}",
                                        null, clsHelper.MessageDisplayLevel.Info);
                            }

                            // The inactivity timer restarts on every relevant keydown,
                            // auto-repeats included.
                            RestartInactivityTimer();
                        }
                        else
                        {
                            // Irrelevant key during a hotkey = user typing = cancel everything.
                            CancelLongPressTimer();
                            if (_currentPressed.Count > 0 && ShouldLogKeys(_currentPressed))
                                ExceptionLogger.Log(
                                    $"[HookCallback] Irrelevant key '{key}' pressed while {_currentPressed.Count} hotkey key(s) held — long-press canceled",
                                    null, clsHelper.MessageDisplayLevel.Info);

                            // If mic is open and user starts typing (irrelevant key pressed),
                            // stop the quick recording immediately — user is using keyboard shortcut.
                            if (quickRecordingState == clsHelper.QuickRecordingState.Recording)
                            {
                                ExceptionLogger.Log(
                                    $"[HookCallback] Irrelevant key '{(ShouldLogKeys(_currentPressed) ? key.ToString() : "typing key")}' pressed during quick recording — stopping recording",
                                    null, clsHelper.MessageDisplayLevel.Info);
                                // Stops the quick recording through the same release path a hotkey
                                // release uses.
                                HandleHotkeyRelease();
                            }
                        }
                    }

                    if (isUp)
                    {
                        if (isRelevant)
                        {
                            // Remove only the released key - keeps held keys in set
                            _currentPressed.Remove(key);

                            // Windows fires KEYUP for EVERY key when Win+Alt+other
                            // is released together — including Ctrl, Win, Alt.
                            // Strip whatever is physically released (GetAsyncKeyState).
                            // Without this, `_currentPressed` keeps a stale
                            // Win/Ctrl/Alt, release never matches, and mic keeps recording.
                            if (!IsWinKeyDown())
                                _currentPressed.Remove(Key.LWin);
                            _currentPressed.RemoveWhere(k => !IsPhysicallyKeyDown(k));

                            // If released key was part of TimerStart snapshot, cancel long-press timer
                            if (_longPressSnapshot.Contains(key) ||
                                !_currentPressed.SetEquals(_longPressSnapshot))
                            {
                                // If not all snapshot keys are still held, cancel long-press
                                CancelLongPressTimer();
                                // Fires when the released key was in the long-press snapshot, or
                                // when the held set differs from the snapshot in any way.
                                if (ShouldLogKeys(_longPressSnapshot))
                                    ExceptionLogger.Log(
                                        $"[HookCallback] Key released that affects long-press snapshot: {key}. LongPress canceled.",
                                        null, clsHelper.MessageDisplayLevel.Info);
                            }

                            // If a non-hotkey key is still held -> cancel long-press and resolve pending combos
                            if (_currentPressed.Any(k => !IsHotkeyRelevant(k)))
                            {
                                CancelLongPressTimer();
                                HandleHotkeyRelease();
                            }

                            // Only log and resolve if ALL keys released
                            if (_currentPressed.Count == 0)
                            {
                                // The release is resolved only once no relevant key is still held;
                                // the log runs after HandleHotkeyRelease returns.
                                HandleHotkeyRelease();
                                if (ShouldLogKeys(_lastReleasedCombo))
                                    ExceptionLogger.Log("[HookCallback] All relevant keys released. Last combo: " +
                                                        HotKeyManager.ComboToString(_lastReleasedCombo),
                                        null, clsHelper.MessageDisplayLevel.Info);
                            }

                            // Relevant key-ups also restart the inactivity timer.
                            RestartInactivityTimer();
                        }
                        else
                        {
                            // Releasing a non-hotkey key also cancels the long-press and runs
                            // release handling.
                            CancelLongPressTimer();
                            HandleHotkeyRelease();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs only the message at Warning level; the event still reaches the final
                    // CallNextHookEx.
                    ExceptionLogger.Log("HookCallback Error: " + ex.Message, null,
                        clsHelper.MessageDisplayLevel.Warning);
                }
            }

            // The default path passes every event on to the next hook in the chain.
            return CallNextHookEx(_hookID, nCode, wParam, lParam);
        }
    }
}
