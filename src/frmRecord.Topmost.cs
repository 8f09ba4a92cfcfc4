/*
 * Keeps a recording overlay window shown, inside the usable desktop and above other windows,
 * closes its mic popup on outside clicks, and runs a clipboard refinement hotkey. ShowMainWindow
 * shows, restores and places the window. OnSourceInitialized starts three triggers once the window
 * handle exists: a WinEvent hook on foreground changes, a 500 ms dispatcher watchdog and a
 * one-second thread-pool timer. The hook and watchdog go through ReassertTopmost, and the timer
 * goes through BgTopmostKeeperTick. Both use FindWindowAboveOverlay and share _cachedTopmostHwnd
 * and the 500 ms repair throttle in _lastTopmostRepairUtc. A low-level mouse hook exists only
 * while the mic popup is open and is removed by the popup's Closed handler.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.IO;
using NAudio.Lame;
using NAudio.Wave;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Ink;
using System.Runtime.CompilerServices;
using Google;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using Windows.Media.AppBroadcasting;
using Windows.Storage;

using static FendaNo.clsHelper;
using Windows.UI.Popups;
using System.Windows.Forms;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;
using Point = System.Windows.Point;
using Cursors = System.Windows.Input.Cursors;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBox = System.Windows.Controls.TextBox;
using Image = System.Windows.Controls.Image;
using Window = System.Windows.Window;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Key = System.Windows.Input.Key;
using Interaction = Microsoft.VisualBasic.Interaction;
using Style = System.Windows.Style;
using Path = System.IO.Path;
using NAudio.CoreAudioApi;
using System.Windows.Automation.Peers;

using ColorConverter = System.Windows.Media.ColorConverter;

using MediaColor = System.Windows.Media.Color;
using FendaNo.Helper;
using System.Diagnostics.Eventing;
using System.Windows.Automation;
using System.Net.NetworkInformation;

namespace FendaNo
{
    public partial class frmRecord : Window
    {
        /// <summary>
        /// Places the window in one of three ways: centred on the working area of its current
        /// screen, pinned right through AdjustMicPositionToRight, or at the saved
        /// LastFormX/LastFormY, falling back to centring on the cursor's screen. It then stores and
        /// saves the position, re-asserts topmost and clamps the window to the screen. Exceptions
        /// are logged and not rethrown.
        /// </summary>
        private void ShowMainWindow(bool center = false)
        {
            ExceptionLogger.Log(
                $"[NotifyIcon] ShowMainWindow → Center={center}");

            try
            {
                // always act on the REAL visible window, not the hidden field
                var recordingForm = System.Windows.Application.Current.Windows
                                        .OfType<frmRecord>()
                                        .FirstOrDefault() ?? this;

                // Invoke is synchronous, so every move made inside has happened before
                // SaveFormPosition runs below.
                recordingForm.Dispatcher.Invoke(() =>
                {
                    // 1) show if hidden
                    if (!recordingForm.IsVisible) recordingForm.Show();

                    // 2) restore if minimised
                    if (recordingForm.WindowState == WindowState.Minimized)
                        recordingForm.WindowState = WindowState.Normal;

                    // 3) figure out which screen: the one under the window,
                    //    or the one under the mouse if it has never been placed
                    System.Windows.Forms.Screen scr = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(recordingForm).Handle);
                    // If no screen comes back for the window handle, the screen under the mouse
                    // cursor is used instead.
                    if (scr == null) scr = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);

                    // 4) convert DESIRED pixel bounds -> WPF DIPs (dpi-independent)
                    var dpi = VisualTreeHelper.GetDpi(recordingForm);
                    // Screen working areas are in device pixels while WPF Left/Top are in DIPs.
                    // For example, a working-area Left of 1920 pixels at 150% scale (DpiScaleX
                    // 1.5) becomes 1280 DIPs.
                    double left = scr.WorkingArea.Left / dpi.DpiScaleX;
                    double top = scr.WorkingArea.Top / dpi.DpiScaleY;
                    double width = scr.WorkingArea.Width / dpi.DpiScaleX;
                    double height = scr.WorkingArea.Height / dpi.DpiScaleY;

                    if (center)
                    {
                        _isInSnapZone = false;   // release right-edge so the snap timer can't fight Left/Top
                        // For example, a 1280-DIP-wide area starting at 0 and a 44-DIP window give
                        // 0 + (1280 - 44) / 2 = 618.
                        double centeredLeft = left + (width - recordingForm.ActualWidth) / 2.0;
                        double centeredTop = top + (height - recordingForm.ActualHeight) / 2.0;

                        // Clamps the centred position to [left, left + width - ActualWidth]. If
                        // the window is wider than the area, the outer Math.Max wins and its left
                        // edge sits on the area's left edge.
                        centeredLeft = Math.Max(left, Math.Min(centeredLeft, left + width - recordingForm.ActualWidth));
                        centeredTop = Math.Max(top, Math.Min(centeredTop, top + height - recordingForm.ActualHeight));

                        recordingForm.Left = centeredLeft;
                        recordingForm.Top = centeredTop;
                    }
                    else if (defaultPinToRight)
                    {
                        // Manual start location stops WPF from applying its own startup placement
                        // over the pinned position.
                        recordingForm.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                        AdjustMicPositionToRight(true);
                    }
                    else
                    {
                        int lastX = LastFormX;
                        int lastY = LastFormY;
                        // Both saved coordinates must be strictly positive. A saved 0 or a
                        // negative value, such as a monitor left of or above the primary, counts
                        // as no saved position, and the window centres on the cursor's screen
                        // instead.
                        bool hasValidLast = lastX > 0 && lastY > 0;
                        if (hasValidLast)
                        {
                            recordingForm.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
                            recordingForm.Left = lastX;
                            recordingForm.Top = lastY;
                        }
                        else
                        {
                            // For Center Or Default
                            System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position);
                            // The DPI scale used here is read from the window, not from the screen
                            // under the cursor.
                            double screenLeft = screen.WorkingArea.Left / dpi.DpiScaleX;
                            double screenTop = screen.WorkingArea.Top / dpi.DpiScaleY;
                            double screenWidth = screen.WorkingArea.Width / dpi.DpiScaleX;
                            double screenHeight = screen.WorkingArea.Height / dpi.DpiScaleY;

                            recordingForm.Left = screenLeft + (screenWidth - recordingForm.ActualWidth) / 2;
                            recordingForm.Top = screenTop + (screenHeight - recordingForm.ActualHeight) / 2;
                        }
                    }

                    // 5) always force a z-order shove
                    recordingForm.Topmost = false;
                    // Assigning false and then true makes the Topmost property actually change, so
                    // WPF applies the flag again; assigning true while it is already true would
                    // not change the value.
                    recordingForm.Topmost = true;
                });
                    
                // Reads this instance's Left/Top after the dispatcher block has finished, and
                // SaveFormPosition persists them.
                lastWindowPosition = new Point(Left, Top);
                SaveFormPosition();
                ExceptionLogger.Log("[NotifyIcon] Window displayed successfully");

                // These two calls run on the calling thread after the synchronous dispatcher
                // block, so they see the final placement.
                EnsureAlwaysOnTop();
                // Final safety check: the overlay must stay fully reachable.
                EnsureWindowWithinScreen();
            }
            catch (Exception exception)
            {
                // A failure part-way through can leave the window shown but not repositioned, and
                // nothing is rethrown.
                ExceptionLogger.Log("[NotifyIcon] ShowMainWindow FAILED", exception, MessageDisplayLevel.Error);
            }
        }
        /// <summary>
        /// Adds WS_EX_NOACTIVATE so clicking the overlay does not make it the foreground window. It
        /// then raises the window to the topmost band with NOSIZE and NOMOVE, so only z-order and
        /// visibility change. While the setup wizard is open, it does nothing except on page 3.
        /// </summary>
        public void SetWindowAlwaysOnTop()
        {
            // While the setup wizard is open, only page 3 keeps the overlay on top.
            if (isSetupWizardOpen && setupWizardCurrentPageIndex != 3) return;

            var hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            int exStyle = GetWindowLong(hWnd, GWL_EXSTYLE);
            // OR-ing keeps every other extended style bit that is already set.
            exStyle |= WS_EX_NOACTIVATE;
            SetWindowLong(hWnd, GWL_EXSTYLE, exStyle);
            SetWindowPos(hWnd,
              HWND_TOPMOST,
              0, 0, 0, 0,
              SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | 0x0040 /* SWP_SHOWWINDOW */ | SWP_NOOWNERZORDER);
        }

        // Windows broadcasts "TaskbarCreated" whenever explorer.exe restarts.
        // At that point the tray icon we added earlier is gone with the shell,
        // but the app is still running – so we need to re-add it.
        private uint _wmTaskbarCreated = 0;

        /// <summary>
        /// This is the first override where the native HWND exists, so everything that needs a
        /// handle or an HwndSource is installed here rather than in the constructor.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            EnsureAlwaysOnTop();
            // Hook foreground changes + watchdog for overlay
            InstallForegroundWatcher();
            // Re-show the tray icon when explorer.exe restarts.
            InstallTaskbarCreatedWatcher();
        }

        private void InstallTaskbarCreatedWatcher()
        {
            // RegisterWindowMessage returns the same id for the same string in every process, and
            // 0 on failure. The hook checks for 0 before comparing.
            _wmTaskbarCreated = RegisterWindowMessage("TaskbarCreated");
            var src = HwndSource.FromHwnd(
                new WindowInteropHelper(this).Handle);
            // If no HwndSource is found, the hook is not installed and shell restarts go
            // unnoticed.
            src?.AddHook(TaskbarCreatedHook);
        }

        private IntPtr TaskbarCreatedHook(IntPtr hwnd, int msg,
                                          IntPtr wParam, IntPtr lParam,
                                          ref bool handled)
        {
            // A registered message id is only known at run time, so it is compared against the
            // stored field rather than a constant.
            if (_wmTaskbarCreated != 0 && (uint)msg == _wmTaskbarCreated)
            {
                ExceptionLogger.Log("[NotifyIcon] TaskbarCreated broadcast received — re-asserting tray icon");
                // Deferring at Background priority lets the hook return at once, and the tray icon
                // is rebuilt once the dispatcher is idle.
                Dispatcher.BeginInvoke(
                    new Action(() => ReloadNotifyIcon()),
                    System.Windows.Threading.DispatcherPriority.Background);
            }
            // Returns zero and leaves handled false, so WPF and any other hooks still process the
            // broadcast.
            return IntPtr.Zero;
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Every activation of the window re-applies the always-on-top state.
            EnsureAlwaysOnTop();
        }

        /// <summary>
        /// Returns an empty string for a zero handle or when GetClassName copies nothing. Class
        /// names are truncated to the 256-character buffer. It is used only in diagnostic log text.
        /// </summary>
        private static string GetClassNameOf(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero)
                return "";

            var sb = new StringBuilder(256);
            if (GetClassName(hWnd, sb, sb.Capacity) <= 0)
                return "";

            return sb.ToString();
        }

        // ---------- Overlay always-on-top hardening ----------
        // A WinEvent hook reacts to foreground changes, a dispatcher timer
        // re-checks the overlay every 500 ms and a background timer keeps
        // the TOPMOST flag asserted once per second.
        private void InstallForegroundWatcher()
        {
            try
            {
                // A non-zero hook handle means the watcher is already installed, so repeated calls
                // do not add a second hook or second timers.
                if (_foregroundHook != IntPtr.Zero) return;

                // The delegate is kept in a field so the garbage collector cannot reclaim it while
                // native code still holds its function pointer.
                _foregroundWinEventProc = new WinEventDelegate(OnForegroundChanged);
                // The hook covers every system event from EVENT_SYSTEM_FOREGROUND through
                // EVENT_SYSTEM_MINIMIZEEND, which includes the switch events checked in
                // OnForegroundChanged. Process and thread 0 with WINEVENT_OUTOFCONTEXT mean all
                // processes, with callbacks delivered through this thread's message loop.
                _foregroundHook = SetWinEventHook(
                    0x0003 /* EVENT_SYSTEM_FOREGROUND */,
                    EVENT_SYSTEM_MINIMIZEEND,
                    IntPtr.Zero,
                    _foregroundWinEventProc,
                    0, 0,
                    0 /* WINEVENT_OUTOFCONTEXT */);

                // The watchdog ticks on the UI thread, so ReassertTopmost can read WPF properties
                // directly.
                _topmostWatchdog = new DispatcherTimer(DispatcherPriority.Render)
                {
                    Interval = TimeSpan.FromMilliseconds(500)
                };
                _topmostWatchdog.Tick += (s, args) => ReassertTopmost();
                _topmostWatchdog.Start();

                // The handle is cached here on the UI thread, so the thread-pool timer never has
                // to create a WindowInteropHelper.
                _cachedTopmostHwnd = new WindowInteropHelper(this).Handle;

                // The first tick comes after 1000 ms, then one every 1000 ms on thread-pool
                // threads.
                _bgTopmostKeeper = new System.Threading.Timer(BgTopmostKeeperTick, null, 1000, 1000);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("InstallForegroundWatcher failed", ex, MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Reverses InstallForegroundWatcher and resets every field to null or zero, so a later
        /// install starts fresh instead of returning early.
        /// </summary>
        private void UninstallForegroundWatcher()
        {
            try
            {
                if (_foregroundHook != IntPtr.Zero)
                {
                    UnhookWinEvent(_foregroundHook);
                    _foregroundHook = IntPtr.Zero;
                }
                // The delegate is released only after the hook is removed, because native code may
                // call it until UnhookWinEvent returns.
                _foregroundWinEventProc = null;

                if (_topmostWatchdog != null)
                {
                    _topmostWatchdog.Stop();
                    _topmostWatchdog = null;
                }

                if (_bgTopmostKeeper != null)
                {
                    _bgTopmostKeeper.Dispose();
                    _bgTopmostKeeper = null;
                }

                // Clearing the cached handle makes any later BgTopmostKeeperTick return without
                // touching the window.
                _cachedTopmostHwnd = IntPtr.Zero;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("UninstallForegroundWatcher failed", ex, MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Runs for each event in the hooked range. It logs switch and foreground events with the
        /// window class, ignores non-window objects, closes the mic popup when another process
        /// takes the foreground, then re-asserts topmost.
        /// </summary>
        private void OnForegroundChanged(IntPtr hWinEventHook,
                                          uint eventType,
                                          IntPtr hwnd,
                                          int idObject,
                                          int idChild,
                                          uint dwEventThread,
                                          uint dwmsEventTime)
        {
            try
            {
                // Other events in the range, such as minimize start and end, are not logged but
                // still reach the reassertion below.
                if (eventType == EVENT_SYSTEM_SWITCHSTART
                    || eventType == EVENT_SYSTEM_SWITCHEND
                    || eventType == 0x0003 /* EVENT_SYSTEM_FOREGROUND */)
                {
                    ExceptionLogger.Log(
                        "[ALTTAB-DIAG] " +
                        $"winEvent=0x{eventType:X4} " +
                        $"hwnd=0x{hwnd.ToInt64():X} " +
                        $"idObject={idObject} " +
                        $"class='{GetClassNameOf(hwnd)}'",
                        null,
                        MessageDisplayLevel.Info);
                }

                // Only window-level events (OBJID_WINDOW) are of interest.
                if (idObject != 0) return;

                // If the mic context menu is open and some other app's
                // window just came to the foreground, close the menu now.
                try
                {
                    // The popup check runs in its own try block, so a failure here still lets
                    // ReassertTopmost run.
                    if (hwnd != IntPtr.Zero
                        && MicIconPopup != null
                        && MicIconPopup.IsOpen)
                    {
                        uint fgPid;
                        // The process id of the window that just became foreground is written to
                        // fgPid; 0 means it could not be determined and is ignored.
                        GetWindowThreadProcessId(hwnd, out fgPid);
                        // The foreground window belongs to another process.
                        if (fgPid != 0
                            && fgPid != GetCurrentProcessId())
                        {
                            // Setting IsOpen to false raises Closed, which also removes the
                            // low-level mouse hook through MicIconPopup_Closed_RemoveHook once
                            // that handler is attached.
                            MicIconPopup.IsOpen = false;
                        }
                    }
                }
                catch { }

                ReassertTopmost();
            }
            catch { /* swallow; this runs on the STA dispatcher thread */ }
        }

        /// <summary>
        /// Called by the watchdog, the WinEvent hook and other callers. Steps in order: gate
        /// against re-entry, skip while the wizard is open, fix low opacity, fix an invisible idle
        /// icon, then Show if hidden. A zero size schedules a layout refresh and ends this pass.
        /// Otherwise it moves the overlay into the work area, and unless the popup is open,
        /// corrects z-order.
        /// </summary>
        public void ReassertTopmost()
        {
            try
            {
                // These checks run before the gate is taken, so an unloaded or disposed window
                // never sets the gate.
                if (!IsLoaded || isDisposed) return;

                // Re-entrancy guard. SetWindowPos can deliver synchronous
                // SizeChanged/LocationChanged events. Without a gate, this
                // can recurse and make the overlay visually vanish/reappear.
                lock (_overlayHealLock)
                {
                    // A second call while a pass is running returns at once instead of waiting, so
                    // overlapping triggers collapse into one pass.
                    if (_overlayHealInProgress)
                        return;

                    _overlayHealInProgress = true;
                }

                try
                {
                    // Returning inside this try still runs the finally block, which clears the
                    // gate.
                    if (isSetupWizardOpen)
                    {
                        return;
                    }

                    // --- resolve hwnd fast from cache ---
                    var hwnd = _cachedTopmostHwnd;
                    // Fills the cache lazily if the watcher was installed before a handle existed
                    // or the cache was cleared.
                    if (hwnd == IntPtr.Zero)
                    {
                        hwnd = new WindowInteropHelper(this).Handle;
                        if (hwnd != IntPtr.Zero) _cachedTopmostHwnd = hwnd;
                    }
                    if (hwnd == IntPtr.Zero) return;

                    // Restore renderability without changing its rectangle.
                    if (IsVisible && Opacity < 0.9)
                    {
                        // Any visible opacity below 0.9, for example a fade stuck at 0.5, is
                        // snapped back to fully opaque.
                        ExceptionLogger.Log(
                            $"[OVERLAY-HEAL] " +
                            $"Overlay opacity is too low. " +
                            $"Opacity={Opacity:0.00}, " +
                            $"Visibility={Visibility}, " +
                            $"IsVisible={IsVisible}, " +
                            $"Size={ActualWidth:0}x{ActualHeight:0}, " +
                            $"Position=({Left:0},{Top:0}), " +
                            $"state={recordingState}/{quickRecordingState}. " +
                            $"Restoring opacity.",
                            null,
                            MessageDisplayLevel.Warning);

                        // Removing the opacity animation first is needed because an animated value
                        // overrides a local value; without this, Opacity = 1 would not take
                        // effect.
                        BeginAnimation(UIElement.OpacityProperty, null);
                        Opacity = 1;
                    }


                    // --- IDLE ICON STILL-VISIBILITY GUARD ---
                    // In the plain IDLE state (not recording, not
                    // quick-recording) either MicHoverIcon or MicIcon
                    // should be rendered at non-zero opacity.
                    //
                    // If neither icon is visibly painted, re-show the hover
                    // icon immediately so the overlay stays recognisable.
                    if (IsVisible
                        && (int)recordingState == 0
                        && (int)quickRecordingState == 0
                        && GridQuickRecMic.Visibility == Visibility.Visible)
                    {
                        // The overlay counts as painting if at least one icon is Visible with
                        // opacity of at least 0.1. For example, hover Collapsed and mic Visible at
                        // 0.05 fails both tests, so the hover icon is restored.
                        if (!((MicHoverIcon.Visibility == Visibility.Visible
                                && MicHoverIcon.Opacity >= 0.1)
                            || (MicIcon.Visibility == Visibility.Visible
                                && MicIcon.Opacity >= 0.1)))
                        {
                            ExceptionLogger.Log(
                                $"[OVERLAY-HEAL] " +
                                $"Idle icon not painting: " +
                                $"hover=" +
                                $"{MicHoverIcon.Visibility}/" +
                                $"{MicHoverIcon.Opacity:0.00} " +
                                $"mic=" +
                                $"{MicIcon.Visibility}/" +
                                $"{MicIcon.Opacity:0.00} " +
                                $"Size={ActualWidth:0}x{ActualHeight:0} " +
                                $"Position=" +
                                $"({Left:0},{Top:0}). " +
                                $"Restoring hover icon.",
                                null,
                                MessageDisplayLevel.Warning);

                            // Clears any running opacity animation on the hover icon so the
                            // assignment below is not overridden.
                            MicHoverIcon.BeginAnimation(
                                UIElement.OpacityProperty, null);
                            MicHoverIcon.Opacity = 1.0;
                            MicHoverIcon.Visibility = Visibility.Visible;
                        }
                    }

                    // Work area of the monitor the overlay is on, in DIPs.
                    var workArea = GetOverlayWorkArea();

                    // True for both Hidden and Collapsed.
                    bool overlayIsNotVisible =
                        Visibility != Visibility.Visible;

                    // Zero size counts only while IsVisible, because a hidden window also reports
                    // 0 for ActualWidth and ActualHeight.
                    bool overlayHasZeroSize =
                        IsVisible &&
                        (
                            double.IsNaN(ActualWidth) ||
                            double.IsNaN(ActualHeight) ||
                            ActualWidth < 1 ||
                            ActualHeight < 1
                        );

                    // Fallback chain: ActualWidth if above 1, else a set Width above 1, else 44.
                    // For example, ActualWidth 0 with Width NaN (Auto) gives 44.
                    double currentWidth =
                        ActualWidth > 1
                            ? ActualWidth
                            : (!double.IsNaN(Width) && Width > 1
                                ? Width
                                : 44);

                    double currentHeight =
                        ActualHeight > 1
                            ? ActualHeight
                            : (!double.IsNaN(Height) && Height > 1
                                ? Height
                                : 44);

                    // NaN Left or Top means no position was ever set, so the bounds test below is
                    // skipped.
                    bool overlayHasPosition =
                        !double.IsNaN(Left) &&
                        !double.IsNaN(Top);

                    // Important:
                    // A zero-size overlay usually has Left=0 and Top=0.
                    // If we treat that as "outside the work area", we would
                    // call EnsureOverlayInsideWorkArea() continuously.
                    //
                    // For a zero-size overlay, do not force-move it.
                    // First ask WPF to refresh its measured size.
                    bool overlayIsOutsideUsableDesktop = false;

                    if (overlayHasPosition && !overlayHasZeroSize)
                    {
                        // For example, a work area from 0 to 1280, Left 1260 and width 44 give a
                        // right edge of 1304, which is over 1280, so the overlay is outside.
                        overlayIsOutsideUsableDesktop =
                            Left < workArea.Left ||
                            Top < workArea.Top ||
                            Left + currentWidth > workArea.Right ||
                            Top + currentHeight > workArea.Bottom;
                    }

                    if (overlayIsNotVisible)
                    {
                        ExceptionLogger.Log(
                            $"[OVERLAY-HEAL] " +
                            $"Overlay Visibility is not Visible. " +
                            $"Visibility={Visibility}, " +
                            $"IsVisible={IsVisible}, " +
                            $"Size={ActualWidth:0}x{ActualHeight:0}, " +
                            $"Position=({Left:0},{Top:0}), " +
                            $"state={recordingState}/{quickRecordingState}. " +
                            $"Calling Show().",
                            null,
                            MessageDisplayLevel.Warning);

                        // The zero-size and outside flags were computed before this call, so they
                        // still describe the window as it was before Show.
                        Show();
                    }

                    if (overlayHasZeroSize)
                    {
                        ExceptionLogger.Log(
                            $"[OVERLAY-HEAL] " +
                            $"Overlay has zero/invalid size. " +
                            $"ActualSize={ActualWidth:0}x{ActualHeight:0}, " +
                            $"RequestedSize={Width:0}x{Height:0}, " +
                            $"Visibility={Visibility}, " +
                            $"Position=({Left:0},{Top:0}), " +
                            $"state={recordingState}/{quickRecordingState}. " +
                            $"Requesting WPF layout refresh.",
                            null,
                            MessageDisplayLevel.Warning);

                        // Ask WPF to measure the window again.
                        Dispatcher.BeginInvoke(
                            new Action(() =>
                            {
                                try
                                {
                                    // This runs later at Loaded priority, after the current pass
                                    // has released the gate. The window may have closed in the
                                    // meantime, so the checks are repeated.
                                    if (!IsLoaded || isDisposed)
                                        return;

                                    // Invalidating measure and arrange and then calling
                                    // UpdateLayout forces a synchronous layout pass, so
                                    // ActualWidth and ActualHeight are fresh for the check below.
                                    InvalidateMeasure();
                                    InvalidateArrange();
                                    UpdateLayout();

                                    ExceptionLogger.Log(
                                        $"[OVERLAY-HEAL] " +
                                        $"After layout refresh: " +
                                        $"ActualSize={ActualWidth:0}x{ActualHeight:0}, " +
                                        $"RequestedSize={Width:0}x{Height:0}",
                                        null,
                                        MessageDisplayLevel.Info);

                                    // Last-resort fallback.
                                    // This does not move the overlay.
                                    // It just ensures WPF has a real size.
                                    if (ActualWidth < 1 || ActualHeight < 1)
                                    {
                                        // Same fallback chain as above without ActualWidth: a set
                                        // Width above 1, else 44.
                                        double fallbackWidth =
                                            !double.IsNaN(Width) && Width > 1
                                                ? Width
                                                : 44;

                                        double fallbackHeight =
                                            !double.IsNaN(Height) && Height > 1
                                                ? Height
                                                : 44;

                                        // Explicit Width and Height replace Auto sizing, so the
                                        // window keeps at least this size from now on.
                                        Width = fallbackWidth;
                                        Height = fallbackHeight;

                                        InvalidateMeasure();
                                        InvalidateArrange();
                                        UpdateLayout();

                                        ExceptionLogger.Log(
                                            $"[OVERLAY-HEAL] " +
                                            $"Applied fallback overlay size " +
                                            $"{fallbackWidth:0}x{fallbackHeight:0}.",
                                            null,
                                            MessageDisplayLevel.Warning);
                                    }

                                    // This does nothing if the rectangle is
                                    // already inside the desktop.
                                    EnsureOverlayInsideWorkArea();
                                }
                                catch (Exception exception)
                                {
                                    ExceptionLogger.Log(
                                        "[OVERLAY-HEAL] " +
                                        "Zero-size recovery failed",
                                        exception,
                                        MessageDisplayLevel.Warning);
                                }
                            }),
                            DispatcherPriority.Loaded);

                        // No z-order work happens on this pass; the next watchdog tick, about 500
                        // ms later, goes through the full sequence again.
                        return;
                    }

                    if (overlayIsOutsideUsableDesktop)
                    {
                        ExceptionLogger.Log(
                            $"[OVERLAY-HEAL] " +
                            $"Overlay outside usable desktop area. " +
                            $"Position=({Left:0},{Top:0}), " +
                            $"Size={currentWidth:0}x{currentHeight:0}, " +
                            $"Right={Left + currentWidth:0}, " +
                            $"Bottom={Top + currentHeight:0}, " +
                            $"WorkArea=({workArea.Left:0},{workArea.Top:0})-" +
                            $"({workArea.Right:0},{workArea.Bottom:0}), " +
                            $"state={recordingState}/{quickRecordingState}. " +
                            $"Moving overlay inside work area.",
                            null,
                            MessageDisplayLevel.Warning);

                        // Clamps the window into the work area of its own monitor and moves it
                        // only if it is off by more than half a DIP.
                        EnsureOverlayInsideWorkArea();
                    }


                    // While the mic popup is open, no SetWindowPos call is made on this pass.
                    bool popupBlocksTopmost =
                        MicIconPopup != null
                        && MicIconPopup.IsOpen;

                    if (popupBlocksTopmost)
                        return;

                    bool coverIsForeign;
                    var cover = FindWindowAboveOverlay(
                        hwnd, out coverIsForeign);

                    if (cover != IntPtr.Zero && coverIsForeign)
                    {
                        // LogCoveringWindow throttles itself, so a window that stays on top is
                        // logged at most every 5 seconds.
                        LogCoveringWindow(cover);

                        // At most one NOTOPMOST/TOPMOST toggle per 500 ms, shared with
                        // BgTopmostKeeperTick through _lastTopmostRepairUtc. For example, after a
                        // repair at t=0, a cover seen at t=300 ms is left alone and one seen at
                        // t=600 ms is repaired.
                        if ((DateTime.UtcNow - _lastTopmostRepairUtc)
                            .TotalMilliseconds >= 500)
                        {
                            _lastTopmostRepairUtc = DateTime.UtcNow;

                            // Taking the overlay out of the topmost band and putting it straight
                            // back places it above the other topmost windows, including the
                            // covering one. NOACTIVATE keeps focus in the user's application.
                            SetWindowPos(hwnd, HWND_NOTOPMOST, 0, 0, 0, 0,
                                SWP_NOMOVE | SWP_NOSIZE |
                                SWP_NOACTIVATE | SWP_NOOWNERZORDER);

                            SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                                SWP_NOMOVE | SWP_NOSIZE |
                                SWP_NOACTIVATE | SWP_NOOWNERZORDER);
                        }
                    }
                    else
                    {
                        // With no cover, or a cover from this process, a single TOPMOST call is
                        // made on every pass without throttling.
                        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                            SWP_NOMOVE | SWP_NOSIZE |
                            SWP_NOACTIVATE | SWP_NOOWNERZORDER);
                    }

                    // This is recorded only when a pass reaches the end; early returns leave it
                    // unchanged.
                    _lastOverlayHealUtc = DateTime.UtcNow;
                }
                finally
                {
                    lock (_overlayHealLock)
                    {
                        // Runs on every exit from the inner block, including the early returns, so
                        // the next trigger can run.
                        _overlayHealInProgress = false;
                    }
                }
            }
            catch (Exception exception)
            {
                // Clears the gate again from the outer catch, so an exception cannot leave every
                // later pass returning at the gate.
                lock (_overlayHealLock)
                {
                    _overlayHealInProgress = false;
                }

                ExceptionLogger.Log(
                    "[OVERLAY-HEAL] ReassertTopmost failed",
                    exception,
                    MessageDisplayLevel.Warning);
            }
        }

        /// <summary>
        /// Converts the pixel working area of the overlay's screen to DIPs using the window's DPI
        /// scale. Right and Bottom of the returned Rect follow from Left + Width and Top + Height.
        /// </summary>
        private System.Windows.Rect GetOverlayWorkArea()
        {
            var scr = GetScreenForOverlayWindow();
            var dpi = VisualTreeHelper.GetDpi(this);
            var wa = scr.WorkingArea;
            return new System.Windows.Rect(wa.Left / dpi.DpiScaleX, wa.Top / dpi.DpiScaleY,
                wa.Width / dpi.DpiScaleX, wa.Height / dpi.DpiScaleY);
        }

        /// <summary>
        /// Clamps Left and Top so the overlay's rectangle lies inside its monitor's work area. It
        /// writes the new values only when they differ by more than half a DIP, and does nothing
        /// while unloaded, disposed or while the wizard is open.
        /// </summary>
        private void EnsureOverlayInsideWorkArea()
        {
            try
            {
                if (!IsLoaded || isDisposed || isSetupWizardOpen)
                    return;

                var workArea = GetOverlayWorkArea();

                // Same width fallback as in ReassertTopmost: ActualWidth, then a set Width, then
                // 44.
                double currentWidth =
                    ActualWidth > 1
                        ? ActualWidth
                        : (!double.IsNaN(Width) && Width > 1
                            ? Width
                            : 44);

                double currentHeight =
                    ActualHeight > 1
                        ? ActualHeight
                        : (!double.IsNaN(Height) && Height > 1
                            ? Height
                            : 44);

                // Without a position, fall back to the bottom-right corner.
                double targetLeft =
                    !double.IsNaN(Left)
                        ? Left
                        : workArea.Right - currentWidth;

                // Without a top position, the overlay falls back to the bottom of the work area.
                double targetTop =
                    !double.IsNaN(Top)
                        ? Top
                        : workArea.Bottom - currentHeight;

                if (targetLeft < workArea.Left)
                    targetLeft = workArea.Left;

                if (targetLeft + currentWidth > workArea.Right)
                    targetLeft = workArea.Right - currentWidth;

                if (targetTop < workArea.Top)
                    targetTop = workArea.Top;

                if (targetTop + currentHeight > workArea.Bottom)
                    targetTop = workArea.Bottom - currentHeight;

                // A window larger than the work area keeps its top-left corner inside.
                targetLeft = Math.Max(workArea.Left, targetLeft);
                // For example, a 1280-wide area at 0 and a 1400-wide window give 0, then 1280 -
                // 1400 = -120, then Math.Max(0, -120) = 0.
                targetTop = Math.Max(workArea.Top, targetTop);

                // The half-DIP tolerance keeps rounding differences from rewriting Left and Top,
                // and from logging, on every call.
                if (Math.Abs(Left - targetLeft) > 0.5
                    || Math.Abs(Top - targetTop) > 0.5)
                {
                    ExceptionLogger.Log(
                        $"[OVERLAY-HEAL] " +
                        $"Moving overlay into WorkArea: " +
                        $"old=({Left:0},{Top:0}), " +
                        $"new=({targetLeft:0},{targetTop:0}), " +
                        $"size={currentWidth:0}x{currentHeight:0}, " +
                        $"workArea=({workArea.Left:0},{workArea.Top:0})-" +
                        $"({workArea.Right:0},{workArea.Bottom:0})",
                        null,
                        MessageDisplayLevel.Warning);

                    Left = targetLeft;
                    Top = targetTop;
                }
            }
            catch (Exception exception)
            {
                ExceptionLogger.Log(
                    "[OVERLAY-HEAL] EnsureOverlayInsideWorkArea failed",
                    exception,
                    MessageDisplayLevel.Warning);
            }
        }

        // Runs on a thread-pool timer, so it only touches the cached hwnd.
        private void BgTopmostKeeperTick(object state)
        {
            // Runs on a thread-pool thread every second. It reads only the cached handle and
            // native window state, never WPF properties.
            try
            {
                if (isDisposed) return;

                var hwnd = _cachedTopmostHwnd;
                if (hwnd == IntPtr.Zero) return;

                bool coverIsForeign;
                var cover = FindWindowAboveOverlay(hwnd, out coverIsForeign);

                if (cover != IntPtr.Zero && coverIsForeign)
                {
                    // Shares the 500 ms throttle with ReassertTopmost, so the two threads together
                    // toggle at most once per window.
                    if ((DateTime.UtcNow - _lastTopmostRepairUtc)
                        .TotalMilliseconds < 500)
                        return;

                    _lastTopmostRepairUtc = DateTime.UtcNow;

                    // SWP_ASYNCWINDOWPOS posts the change to the window's owning thread rather
                    // than waiting for it, so this pool thread does not block on the UI thread.
                    SetWindowPos(hwnd, HWND_NOTOPMOST, 0, 0, 0, 0,
                        SWP_NOMOVE | SWP_NOSIZE |
                        SWP_NOACTIVATE | SWP_NOOWNERZORDER |
                        0x4000 /* SWP_ASYNCWINDOWPOS */);

                    SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                        SWP_NOMOVE | SWP_NOSIZE |
                        SWP_NOACTIVATE | SWP_NOOWNERZORDER |
                        0x4000 /* SWP_ASYNCWINDOWPOS */);
                }
                else
                {
                    // With no foreign cover, a single asynchronous TOPMOST call is made on every
                    // tick.
                    SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0,
                        SWP_NOMOVE | SWP_NOSIZE |
                        SWP_NOACTIVATE | SWP_NOOWNERZORDER |
                        0x4000 /* SWP_ASYNCWINDOWPOS */);
                }
            }
            catch { }
        }

        /// <summary>
        /// Walks up the z-order from the overlay and returns the first visible,
        /// non-cloaked window whose rectangle overlaps it.
        /// </summary>
        private static IntPtr FindWindowAboveOverlay(IntPtr self, out bool foreignProcess)
        {
            // foreignProcess stays false on every path except a found cover that belongs to
            // another process.
            foreignProcess = false;

            try
            {
                if (self == IntPtr.Zero)
                    return IntPtr.Zero;

                RECT_DIAG selfRect;
                if (!GetWindowRect(self, out selfRect))
                    return IntPtr.Zero;

                int selfWidth = selfRect.Right - selfRect.Left;
                int selfHeight = selfRect.Bottom - selfRect.Top;
                // A window rectangle of 1 pixel or less in either direction is reported as not
                // covered.
                if (selfWidth <= 1 || selfHeight <= 1)
                    return IntPtr.Zero;

                IntPtr current = self;
                // Looks at most 24 windows up the z-order; anything further up is treated as not
                // covering.
                for (int i = 0; i < 24; i++)
                {
                    // GW_HWNDPREV gives the next window above; zero means the overlay is at the
                    // top, so nothing covers it.
                    current = GetWindow(current, 3 /* GW_HWNDPREV */);
                    if (current == IntPtr.Zero)
                        return IntPtr.Zero;

                    if (!IsWindowVisible(current))
                        continue;

                    // Skip cloaked windows (DWMWA_CLOAKED).
                    int cloaked;
                    // A return of 0 is S_OK. Cloaked windows, for example those on another virtual
                    // desktop, can pass IsWindowVisible without being drawn, so they are skipped.
                    if (DwmGetWindowAttribute(current, 14, out cloaked, 4) == 0
                        && cloaked != 0)
                        continue;

                    RECT_DIAG rect;
                    if (!GetWindowRect(current, out rect))
                        continue;

                    int width = rect.Right - rect.Left;
                    int height = rect.Bottom - rect.Top;
                    if (width <= 1 || height <= 1)
                        continue;

                    // The strict comparisons mean windows that only share an edge do not count.
                    // For example, an overlay spanning x 100 to 144 and a window whose right edge
                    // is exactly 100 do not overlap.
                    bool overlaps =
                        rect.Left < selfRect.Right &&
                        rect.Right > selfRect.Left &&
                        rect.Top < selfRect.Bottom &&
                        rect.Bottom > selfRect.Top;

                    if (!overlaps)
                        continue;

                    uint pid;
                    GetWindowThreadProcessId(current, out pid);
                    // A process id of 0, meaning the lookup failed, counts as not foreign.
                    foreignProcess = pid != 0 && pid != GetCurrentProcessId();
                    // The first overlapping window is returned even if it is this process's own
                    // window, such as the popup; callers then treat it as not foreign.
                    return current;
                }
            }
            catch { }

            return IntPtr.Zero;
        }

        private void LogCoveringWindow(IntPtr h)
        {
            try
            {
                if (h == IntPtr.Zero)
                    return;

                // The same window is logged at most once per 5 seconds, while a different covering
                // window is logged at once and restarts the timer.
                if (h == _lastCoverHwnd
                    && (DateTime.UtcNow - _lastCoverLogUtc).TotalSeconds < 5)
                    return;

                _lastCoverHwnd = h;
                _lastCoverLogUtc = DateTime.UtcNow;

                GetWindowThreadProcessId(h, out uint pid);

                string proc = "?";
                // If the process has exited or cannot be read, the name stays "?".
                try { proc = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName; }
                catch { }

                // Is it elevated?
                string elevated = "no";
                // Opening the process is only a probe. Access denied (error 5) is reported as
                // likely elevated, any other failure as unknown, and success as "no", after the
                // handle is closed.
                IntPtr hProc = OpenProcessDiag(PROCESS_QUERY_INFORMATION_DIAG, false, pid);
                if (hProc == IntPtr.Zero)
                {
                    if (Marshal.GetLastWin32Error() == 5) // ERROR_ACCESS_DENIED
                        elevated = "LIKELY-YES (access denied)";
                    else
                        elevated = "unknown";
                }
                else
                {
                    CloseHandleDiag(hProc);
                }

                var sb = new StringBuilder(256);
                GetWindowTextDiag(h, sb, sb.Capacity);

                // Reports whether the covering window carries the topmost extended style itself.
                bool isTopmostFlag =
                    (GetWindowLong(h, GWL_EXSTYLE) & WS_EX_TOPMOST_DIAG) != 0;

                ExceptionLogger.Log(
                     $"[TOPMOST-DIAG] " +
                     $"Overlay covered by " +
                     $"proc='{proc}' " +
                     $"pid={pid} " +
                     $"elevated={elevated} " +
                     $"topmost={isTopmostFlag} " +
                     $"class='{GetClassNameOf(h)}' " +
                     $"title='{sb}' " +
                     $"hwnd=0x{h.ToInt64():X}",
                     null,
                     MessageDisplayLevel.Warning);
            }
            catch { }
        }

        /// <summary>
        /// Installs a low-level mouse hook that closes the mic popup when the
        /// user clicks outside of it. The hook is removed when the popup closes.
        /// </summary>
        private void InstallPopupClickOutsideHook()
        {
            try
            {
                // Only one hook is installed at a time; a non-zero id means the popup's hook is
                // already active.
                if (_popupMouseHookID != IntPtr.Zero) return;
                // The Closed handler is attached only once for the life of the window, and the
                // flag prevents duplicate handlers when the popup is opened many times.
                if (!_popupClosedHandlerAttached && MicIconPopup != null)
                {
                    MicIconPopup.Closed += MicIconPopup_Closed_RemoveHook;
                    _popupClosedHandlerAttached = true;
                }

                // The delegate is kept in a field so it is not collected while the native hook
                // still calls it.
                _popupMouseProc = PopupMouseHookCallback;
                using (var pModule = System.Diagnostics.Process.GetCurrentProcess())
                using (var pMainModule = pModule.MainModule)
                {
                    // WH_MOUSE_LL with thread 0 is system-wide, and its callback runs on this
                    // thread's message loop. The using blocks dispose only the Process and module
                    // objects, not the hook.
                    _popupMouseHookID = SetWindowsHookEx(
                        14 /* WH_MOUSE_LL */,
                        _popupMouseProc,
                        GetModuleHandle(pMainModule.ModuleName),
                        0);
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("InstallPopupClickOutsideHook failed", ex, MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Removes the hook and resets both fields, so the next InstallPopupClickOutsideHook call
        /// installs a fresh hook.
        /// </summary>
        private void MicIconPopup_Closed_RemoveHook(
            object sender, EventArgs e)
        {
            try
            {
                if (_popupMouseHookID != IntPtr.Zero)
                {
                    UnhookWindowsHookEx(_popupMouseHookID);
                    _popupMouseHookID = IntPtr.Zero;
                }
                _popupMouseProc = null;
            }
            catch { }
        }

        private IntPtr PopupMouseHookCallback(int nCode, IntPtr wParam, IntPtr lParam)
        {
            try
            {
                // A negative nCode must be passed straight on, so only non-negative codes are
                // examined.
                if (nCode >= 0)
                {
                    int msg = wParam.ToInt32();
                    if (msg == WM_LBUTTONDOWN ||
                        msg == WM_RBUTTONDOWN ||
                        msg == WM_MBUTTONDOWN ||
                        msg == WM_NCLBUTTONDOWN ||
                        msg == WM_NCRBUTTONDOWN)
                    {
                        // lParam is valid only during this callback, so the point is copied into
                        // locals before the work is posted.
                        var info = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
                        int screenX = info.pt.x;
                        int screenY = info.pt.y;

                        // Marshal back to the UI thread to examine the Popup state.
                        Dispatcher.BeginInvoke((Action)(() =>
                            ClosePopupIfClickOutside(screenX, screenY)));
                    }
                }
            }
            catch { }

            // CallNextHookEx is called every time, so the click still reaches the window it was
            // meant for; the hook only watches.
            return CallNextHookEx(_popupMouseHookID, nCode, wParam, lParam);
        }

        /// <summary>
        /// Hit-tests the click against the popup content's screen rectangle, edges included, and
        /// closes the popup when the click is outside. PointToScreen returns device pixels, the
        /// same units as the hook's point. For example, with corners (100,200) and (300,260), a
        /// click at (300,230) keeps it open and one at (301,230) closes it.
        /// </summary>
        private void ClosePopupIfClickOutside(int screenX, int screenY)
        {
            try
            {
                if (MicIconPopup == null || !MicIconPopup.IsOpen) return;
                // Hit-test against the popup's content.
                var child = MicIconPopup.Child as FrameworkElement;
                // A missing or invisible child has nothing to hit-test, so the popup is closed.
                if (child == null || !child.IsVisible)
                {
                    MicIconPopup.IsOpen = false;
                    return;
                }

                Point tl = child.PointToScreen(new Point(0, 0));
                Point br = child.PointToScreen(new Point(child.ActualWidth, child.ActualHeight));

                bool insideHorizontally =
                    screenX >= tl.X && screenX <= br.X;
                bool insideVertically =
                    screenY >= tl.Y && screenY <= br.Y;

                if (!(insideHorizontally && insideVertically))
                {
                    // Close only; focus is left where it is.
                    MicIconPopup.IsOpen = false;
                }
            }
            catch
            {
                // Any failure in the hit test closes the popup as a fallback, with errors from
                // that ignored too.
                try { if (MicIconPopup != null) MicIconPopup.IsOpen = false; } catch { }
            }
        }

        // Hotkey
        // Guard to prevent overlapping executions
        private async Task ProcessClipboardIfTextChanged()
        {
            // Wait(0) does not block: if a refinement is already running, this press is dropped
            // rather than queued.
            if (!clipboardProcessingLock.Wait(0))
                return; // Already processing, skip this hotkey press

            try
            {
                string currentText = GetClipboardTextSafely();
                // Whitespace-only text, or text identical to the last processed text, is skipped.
                // Pressing the hotkey twice on the same clipboard does nothing the second time.
                if (string.IsNullOrWhiteSpace(currentText) || currentText == lastClipboardText)
                    return;

                // Recorded before the request is sent, so text whose refinement fails is not
                // retried until the clipboard changes.
                lastClipboardText = currentText;

                clsHelper.ShowMessage("Refining clipboard text...", MessageDisplayLevel.Info, 5);

                var openai = new OpenAIManager();
                // FirstOrDefault gives null for an empty result, which leads to the warning below.
                // The result is also kept in the refineText field.
                refineText = (await openai.RefineText(currentText, defaultPromptModel, defaultPromptText, cts.Token)).FirstOrDefault();

                if (!string.IsNullOrEmpty(refineText))
                {
                    // copy to clipboard and paste into the active window
                    PasteTextToActiveWindow(refineText);
                }
                else
                {
                    clsHelper.ShowMessage("Refinement returned empty text.", MessageDisplayLevel.Warning, 5);
                }
            }
            catch (Exception ex)
            {
                ShowMessage("Clipboard processing failed.", MessageDisplayLevel.Error, 5);
                // The full exception text is sent through LogData together with the user and
                // device identifiers.
                ExceptionLogger.LogData(defaultUserId, defaultDeviceType, defaultDeviceModel, "ProcessClipboardIfTextChanged",
                    ex.ToString(), "Clipboard processing error");
            }
            finally
            {
                // Release runs only after a successful Wait(0), so the count stays balanced on
                // every path, including the early returns.
                clipboardProcessingLock.Release();
            }

        }

        /// <summary>
        /// Always puts the text on the clipboard first. It pastes only when ClipboardHelper reports
        /// a window with a text cursor, otherwise it leaves the text on the clipboard and shows a
        /// warning.
        /// </summary>
        private void PasteTextToActiveWindow(string text)
        {
            try
            {
                ClipboardHelper.CopyText(text);

                // paste only if the active window has a text cursor
                if (ClipboardHelper.IsCursorWindow())
                {
                    ClipboardHelper.PasteText();
                    clsHelper.ShowMessage("Text refined and pasted...", MessageDisplayLevel.Info, 5);
                }
                else
                {
                    clsHelper.ShowMessage("No active cursor found! Refined text copied to clipboard.", MessageDisplayLevel.Warning, 5);
                }

            }
            catch (Exception ex)
            {
                ExceptionLogger.Log($"[PasteTextToActiveWindow ERROR] " + ex.Message, ex, MessageDisplayLevel.Error);
                clsHelper.ShowMessage("Clipboard paste failed.", MessageDisplayLevel.Error, 5);
            }
        }

        private string GetClipboardTextSafely()
        {
            // Reads the clipboard through ClipboardHelper; the result is checked for null or
            // whitespace by the caller.
            return ClipboardHelper.GetClipboardText();
        }
    }
}
