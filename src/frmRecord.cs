/*
 * Handles the quick-recording mic control in the recording window: stopping and starting a
 * hold-to-record session, showing the mic icon's tooltips and popup, the quick upload and cancel
 * buttons, and the looping glow animation on the icon. QuickRecordingCommonStart runs its gates in
 * order: free quota, busy flags, then long press. Only if all pass does it set the quick-recording
 * flags and reset the timer. QuickRecordingStop releases the audio input before the writer and
 * then clears the timer state. Both tooltip builders share _currentTooltip and _tooltipTimer, so
 * only one transient tooltip is open at a time, and callbacks check ownership by reference before
 * acting. The placement helpers convert between element units and screen pixels using the target's
 * DPI scale.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Newtonsoft.Json;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using FendaNo.Helper;
using static FendaNo.clsHelper;
using Forms = System.Windows.Forms;

namespace FendaNo
{
    public partial class frmRecord : Window
    {
        #region Quick Recording Controls Logic
        private void QuickRecordingStop()
        {
            // Only the Recording state gets past this check, so a second hotkey release or click
            // while the UI is already Processing does nothing.
            if (quickRecordingState != QuickRecordingState.Recording)    // Must be called only when quick recording is in progress
            {
                return; // guard against duplicate calls
            }
            ExceptionLogger.Log("[QuickRecordingStop] Invoked", null, MessageDisplayLevel.Info);
            if (quickRecordingState == QuickRecordingState.Recording)
            {
                try
                { 
                    // The UI switches to Processing before any teardown, so the mic shows the busy
                    // state even if a later step throws.
                    UpdateQuickRecordingUI(QuickRecordingState.Processing);
                    // While the setup wizard is on page index 3, its shortcut preview also shows
                    // the processing state.
                    if (clsHelper.isSetupWizardOpen && clsHelper.setupWizardCurrentPageIndex == 3)
                        frmSetupWizard.SetShortcutPreviewProcessing();

                    // The stop sound is gated by the same setting that controls the start sound.
                    if (clsHelper.defaultRecordStartSound)
                        AudioManager.Play("stop");

                    // ensure mic stops cleanly before handing off
                    if (waveIn != null)
                    {
                        // The input device is stopped and disposed before the writer below, and
                        // the field is nulled so a later stop skips this block.
                        ExceptionLogger.Log("[QuickRecordingStop] Stopping audio input", null, MessageDisplayLevel.Debug);
                        waveIn.StopRecording();
                        waveIn.Dispose();
                        waveIn = null;
                    }

                    // The writer is released only after the input has stopped, and nulling it lets
                    // the next start create a fresh one.
                    waveWriter?.Dispose();
                    waveWriter = null;

                    timer?.Stop();
                    stopwatch?.Stop();
                    stopwatch?.Reset();
                    // Clearing the offset together with the stopwatch makes the next session count
                    // from zero instead of adding to the previous run.
                    elapsedOffset = TimeSpan.Zero;

                    lblTimer.Text = "00:00";

                    _ = stopwatch.Elapsed + elapsedOffset;
                    // Clears the hotkey tracking so the next press is treated as a new gesture.
                    ResetHotkeyState();
                }
                catch (Exception ex)
                {
                    // A failure here is written both to the local log and to the remote LogData
                    // sink, with the inner exception preferred over the outer message.
                    ExceptionLogger.Log("[QuickRecordingStop] ERROR while stopping", ex, MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(defaultUserId, defaultDeviceType, defaultDeviceModel, "QuickRecordingStop", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "[QuickRecordingStop] ERROR starting recording");

                    // Only the quick-recording flag is cleared on failure; quickRecordingState and
                    // the UI are left as the try block set them, which is Processing if the first
                    // call succeeded.
                    _IsQuickRecording = false;
                }
            }
        }

        // Returns true if the recording was actually started (for sound playback).
        private bool QuickRecordingCommonStart()
        {
            // Returns false at each gate below. The caller only plays the start sound and begins
            // capture when this returns true.
            ExceptionLogger.Log("[QuickRecordingCommonStart] Invoked", null, MessageDisplayLevel.Info);

            // ── Dismiss any lingering tooltip so the user doesn't see two toasts stacked.
            CloseTooltip(GridQuickRecMic);

            // ── Free-quota gate ─────────────────────────────────────────────────────────────
            // Block BEFORE any audio resources are allocated.
            if (clsHelper.BlockIfFreeQuotaExhausted("quick"))
            {
                // When the quota is exhausted, hotkey tracking and the mic UI go back to Idle, so
                // the control does not stay in a pressed look.
                ResetHotkeyState();
                UpdateQuickRecordingUI(QuickRecordingState.Idle);
                return false;
            }

            // Stamp activity on every quick recording
            clsHelper.MarkRecordingStarted();
            // These two calls run before the busy check below, so they also happen when a start is
            // then refused because another recording or transition is active.
            RefreshBalanceIndicator();

            // Refuse to start while a normal recording or another start/stop is in progress.
            if (_isNormalRecording || isStopping || _isStopping || isStarting)
            {
                // This gate logs all four busy flags and returns without resetting the UI, unlike
                // the quota and long-press gates.
                ExceptionLogger.Log($"[QuickRecordingStart] Blocked — _isNormalRecording={_isNormalRecording} isStopping={isStopping} _isStopping={_isStopping} isStarting={isStarting}",
                    null, MessageDisplayLevel.Warning);
                return false;
            }

            // A hold that ends before the long-press threshold is reported is treated as a tap:
            // the state is reset and no recording starts.
            if (!_longPressReported)
            {
                ExceptionLogger.Log("[QuickRecordingStart] Long press NOT detected → reset UI state", null, MessageDisplayLevel.Info);
                ResetHotkeyState();
                UpdateQuickRecordingUI(QuickRecordingState.Idle);
                return false;
            }

            // The settings popup is collapsed before recording so it does not stay open over the
            // recording UI.
            CollapsePopupAndResetQuickSettings();

            ExceptionLogger.Log("[QuickRecordingStart] Skipped synchronous UI mic check (deferred to background start task)", null, MessageDisplayLevel.Info);

            // The pending start sound is cleared here; the caller plays the sound directly based
            // on the return value.
            _pendingStartSound = false;

            // Quick recording always runs in Hold mode, so releasing the hotkey is what ends the
            // session.
            _triggerMode = TriggerMode.Hold;
            _IsQuickRecording = true;

            // Set UI Opacity
            this.Opacity = 0.95;

            // Reset the stopwatch for start recording.
            stopwatch.Reset();
            // Stopwatch, offset and label are reset together so the displayed time starts at 00:00
            // for the new session.
            elapsedOffset = TimeSpan.Zero;
            lblTimer.Text = "00:00";

            return true;
        }
        #endregion

        #region Quick Recording UI Controls
        /// <summary>
        /// Shows the Fail-state tooltip when processing failed, otherwise the hotkey hint for 2
        /// seconds.
        /// </summary>
        private void MicIcon_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The first mouse-enter after a drag only clears the drag flag, so no tooltip appears
            // when the window is dropped under the cursor.
            if (_isDragging)
            {
                _isDragging = false;              
                return; // stop here, don't show tooltips
            }

            // In Fail state, show the processing failure tooltip instead of the quick-record hint.
            if (quickRecordingState == QuickRecordingState.Fail)
            {
                ExceptionLogger.Log("[MicIcon_MouseEnter] Fail state tooltip", null, MessageDisplayLevel.Warning);
                CloseTooltip(GridQuickRecMic);
                // Passing null event args reuses the generic tooltip-opening handler to display
                // the failure message on the mic icon.
                Control_ToolTipOpening(MicIcon, null);
                return;
            }

            ShowFormattedTooltip(BuildQuickRecordingHintTooltipText(), GridQuickRecMic, 2);
        }

        private void MicIcon_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            CloseTooltip(GridQuickRecMic);
        }

        private void MicIconPopup_Opened(object sender, EventArgs e)
        {
            // The popup that raised the event
            var popup = sender as System.Windows.Controls.Primitives.Popup;
            // Flips the popup's vertical offset depending on how close the button sits to the
            // bottom of the work area. Example: with a work-area height of 1040, a button at
            // screen Y 900 is past 840, so the offset becomes +15; at Y 400 it stays -15.
            if (popup != null && popup.PlacementTarget is FrameworkElement element)
            {
                // Get the screen position of the button
                var elementPosition = element.PointToScreen(new Point(0, 0));

                // Check if button is near the bottom (within 200px of screen bottom)
                double screenHeight = SystemParameters.WorkArea.Height;

                if (elementPosition.Y > screenHeight - 200)
                {
                    // Positioned near bottom
                    popup.VerticalOffset = 15;
                }
                else
                {
                    // Normal position
                    popup.VerticalOffset = -15;
                }
            }
            // Installs the hook that closes the popup when a click lands outside it.
            InstallPopupClickOutsideHook(); // Enable click-outside-to-close
        }

        /// <summary>
        /// Builds a plain-text tooltip on the target and shows it for interval seconds. Calling it
        /// again replaces any earlier tooltip, because it closes the active one first and then
        /// takes over _currentTooltip and _tooltipTimer.
        /// </summary>
        private void ShowTooltip(string message, FrameworkElement targetElement, int interval = 2, bool pIcon = false)
        {
            // No tooltips are shown while the setup wizard is open.
            if (clsHelper.isSetupWizardOpen) return;
            CloseTooltip(targetElement);

            // Null is checked after CloseTooltip, which accepts a null target and still clears the
            // active tooltip.
            if (targetElement == null) return;

            // If element is NOT loaded yet, delay tooltip until it's ready
            if (!targetElement.IsLoaded)
            {
                // A one-shot Loaded handler unsubscribes itself before re-entering this method, so
                // it fires at most once per call. The deferred call passes pIcon as false.
                RoutedEventHandler loadedHandler = null;
                loadedHandler = (s, e) =>
                {
                    targetElement.Loaded -= loadedHandler;
                    ShowTooltip(message, targetElement, interval, false);
                };
                targetElement.Loaded += loadedHandler;
                return;
            }

            // Clear built-in tooltip to avoid conflicts
            targetElement.ToolTip = null;

            // Create our custom tooltip
            var tooltip = new ToolTip
            {
                Content = CreateTooltipContent(message, pIcon), // set "pIcon = true" for show the icon
                PlacementTarget = targetElement,
                Style = (Style)Application.Current.FindResource("MiciconCustomTooltipStyle"),
                Placement = PlacementMode.Custom,
                FontFamily = (FontFamily)Application.Current.FindResource("PoppinsRegular"),
                FontWeight = FontWeights.Regular,
                FontSize = 13,
                VerticalOffset = -5,
                StaysOpen = true,
                IsOpen = false
            };

            // The field is set before the tooltip opens; the deferred open, pointer fix-up and
            // timer below all check this reference and give up if a newer tooltip has replaced it.
            _currentTooltip = tooltip;
            // Width is capped to the target screen's working area, so long text wraps instead of
            // running off-screen.
            SetTooltipMaxWidth(tooltip, targetElement);

            // Custom positioning logic
            tooltip.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
            {
                // Screen, origin and DPI are read again at each placement call, so the result
                // follows the window if it has moved to another monitor since the tooltip was
                // created.
                var (screen, targetOrigin, scaleX, scaleY) = GetTooltipScreenInfo(targetElement);

                double offsetX = ClampTooltipXOffset(
                    (targetSize.Width - popupSize.Width) / 2,
                    targetOrigin.X,
                    popupSize.Width,
                    screen,
                    scaleX);

                CustomPopupPlacement primaryPlacement;
                CustomPopupPlacement alternatePlacement;

                // The vertical offsets depend on the exact message text: "Processing audio" sits
                // 18 units lower into the target, the two error messages sit 5 units further away,
                // and all other messages sit flush above or 5 units into the bottom edge.
                if (message == "Processing audio")
                {
                    primaryPlacement = new CustomPopupPlacement(new Point(offsetX, -popupSize.Height + 18), PopupPrimaryAxis.Horizontal);
                    alternatePlacement = new CustomPopupPlacement(new Point(offsetX, targetSize.Height - 1), PopupPrimaryAxis.Horizontal);
                }
                else if (message == "Transcript Cancelled. Click to Upload" || message == "Check your internet connection!")
                {
                    primaryPlacement = new CustomPopupPlacement(new Point(offsetX, -popupSize.Height - 5), PopupPrimaryAxis.Horizontal);
                    alternatePlacement = new CustomPopupPlacement(new Point(offsetX, targetSize.Height + 15), PopupPrimaryAxis.Horizontal);
                }
                else
                {
                    primaryPlacement = new CustomPopupPlacement(new Point(offsetX, -popupSize.Height + 0), PopupPrimaryAxis.Horizontal);
                    alternatePlacement = new CustomPopupPlacement(new Point(offsetX, targetSize.Height - 5), PopupPrimaryAxis.Horizontal);
                }

                // Dynamically adjust pointer position to connect to the hovered element
                tooltip.Dispatcher.BeginInvoke(() =>
                {
                    // Posted to the dispatcher so the pointer is moved after the popup has been
                    // laid out and has a screen position and ActualWidth.
                    try
                    {
                        // Ownership and connection checks stop stale callbacks from touching a
                        // tooltip that was replaced or torn down before this ran.
                        if (!ReferenceEquals(_currentTooltip, tooltip) || tooltip.Template == null || targetElement == null)
                            return;

                        if (PresentationSource.FromVisual(targetElement) == null || PresentationSource.FromVisual(tooltip) == null)
                            return;

                        var pointer = tooltip.Template.FindName("TooltipPointer", tooltip) as FrameworkElement;
                        if (pointer == null) return;

                        // Get hovered element's center position on screen
                        var hoveredElementCenter = targetElement.PointToScreen(
                            new Point(targetElement.ActualWidth / 2, targetElement.ActualHeight / 2));

                        // Get the tooltip's position and dimensions on screen
                        var tooltipPosition = tooltip.PointToScreen(new Point(0, 0));
                        double tooltipWidth = tooltip.ActualWidth;

                        // Check if tooltip would extend beyond screen edges
                        double screenWidth = GetTooltipScreenInfo(targetElement).Item1.WorkingArea.Width;

                        // Calculate pointer position to point at the hovered element
                        double pointerMargin = hoveredElementCenter.X - tooltipPosition.X;
                        // Edge distances use the tooltip's absolute screen X and the working-area
                        // width; within 30 pixels of either side counts as near that edge.
                        double distanceFromLeft = tooltipPosition.X;
                        double distanceFromRight = screenWidth - (tooltipPosition.X + tooltipWidth);

                        bool isNearLeftEdge = distanceFromLeft < 30;
                        bool isNearRightEdge = distanceFromRight < 30;

                        // The pointer counts as near the middle when it lies within a quarter of
                        // the tooltip width of the center. Example: for width 200, offsets from 50
                        // to 150 count.
                        bool pointerTooCloseToMiddle = Math.Abs(pointerMargin - tooltipWidth / 2) < tooltipWidth * 0.25;

                        // Away from both edges, or near the middle, the pointer is centered.
                        // Example: width 200 gives margin 95, or 45 when near the left edge.
                        // Otherwise it follows the target, clamped between 10 and width minus 40.
                        // Example: raw 180 on width 200 becomes min(170, 160) = 160.
                        if ((!isNearLeftEdge && !isNearRightEdge) || pointerTooCloseToMiddle)
                        {
                            // Center the pointer when the tooltip is away from the edges or naturally centered
                            if (isNearLeftEdge)
                                pointerMargin = (tooltipWidth - 110) / 2;
                            else if (isNearRightEdge)
                                pointerMargin = (tooltipWidth - 10) / 2;
                            else
                                pointerMargin = (tooltipWidth - 10) / 2; // Force center even if naturally close
                        }
                        else
                        {
                            // Allow pointer movement for better alignment
                            pointerMargin = Math.Max(10, Math.Min(pointerMargin - 10, tooltipWidth - 40));
                        }

                        // Apply margin
                        pointer.Margin = new Thickness(pointerMargin, 0, 0, 0);
                    }
                    catch (System.InvalidOperationException) { /* Visual detached from PresentationSource during tooltip teardown */ }
                    catch { /* Ignore any pointer adjustment errors */ }
                }, DispatcherPriority.Normal);

                // Only one placement is returned, chosen here, so WPF never falls back to the
                // other candidate on its own.
                bool placeAbove = ShouldPlaceTooltipAbove(targetOrigin, targetSize.Height, popupSize.Height, screen, scaleY);
                return new[] { placeAbove ? primaryPlacement : alternatePlacement };
            };

            // Show tooltip with delay to ensure proper rendering initialization
            tooltip.ApplyTemplate();
            // Opening is posted rather than done inline so the template applied above is in place
            // first, and it is skipped if another tooltip took over in the meantime.
            if (tooltip.Dispatcher != null)
            {
                tooltip.Dispatcher.BeginInvoke(() =>
                {
                    if (ReferenceEquals(_currentTooltip, tooltip))
                    {
                        tooltip.IsOpen = true;
                    }
                }, DispatcherPriority.Normal);
            }

            // Replace shared tooltip timer
            _tooltipTimer?.Stop();
            // Each call creates its own timer. The tick compares itself with _tooltipTimer, so an
            // old timer that fires after a replacement does nothing.
            var tooltipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(interval) };
            _tooltipTimer = tooltipTimer;
            tooltipTimer.Tick += (s, e) =>
            {
                tooltipTimer.Stop();
                if (ReferenceEquals(_tooltipTimer, tooltipTimer))
                {
                    _tooltipTimer = null;
                    // Only close if this timer still owns CloseActiveTooltip's subject — a newer
                    // ShowFormattedTooltip has overwritten _currentTooltip and may still be relevant.
                    if (ReferenceEquals(_currentTooltip, tooltip))
                        CloseTooltip(targetElement);
                }
            };
            tooltipTimer.Start();
        }
         
        /// <summary>
        /// Builds the tooltip body as a horizontal row: an optional 14x14 info icon with a 6-unit
        /// gap, followed by white wrapping text.
        /// </summary>
        private UIElement CreateTooltipContent(string message, bool showIcon)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            if (showIcon)
            {
                // Icon
                panel.Children.Add(new Image
                {
                    Source = new BitmapImage(new Uri("pack://application:,,,/Resources/AudioInfo.png")),
                    Width = 14,
                    Height = 14,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            // Text
            panel.Children.Add(new TextBlock
            {
                Text = message,
                Foreground = Brushes.White,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap
            });

            return panel;
        }

        /// <summary>
        /// Shows the standard quick-recording hint: "Click here or hold Ctrl+Shift to start recording"
        /// using a formatted tooltip with highlighted hotkey text.
        /// </summary>
        public void ShowQuickRecordingHintTooltip(int intervalSeconds = 4)
        {
            // Shows the hotkey hint on the mic grid and plays the start sound, at most once per
            // WS_RELAY_CAPS_WAIT_MS window measured with Environment.TickCount.
            if (clsHelper.isSetupWizardOpen) return;

            // Debounce: if the same hint was already shown in the last WS_RELAY_CAPS_WAIT_MS
            // window, skip it so the user doesn't see two toasts stacked.
            if (Environment.TickCount - _lastQuickHintTickCount < WS_RELAY_CAPS_WAIT_MS) return;
            // The timestamp is recorded before the dispatch, so a second call made before the hint
            // actually appears is still debounced.
            _lastQuickHintTickCount = Environment.TickCount;

            // ContextIdle priority lets pending layout and input finish first, and the load and
            // visibility checks run at that point rather than at call time.
            Dispatcher.BeginInvoke(() =>
            {
                // Skip when the mic grid or the window isn't loaded or visible.
                if (!GridQuickRecMic.IsLoaded
                    || GridQuickRecMic.Visibility != Visibility.Visible
                    || !this.IsLoaded)
                    return;

                var tooltipText = BuildQuickRecordingHintTooltipText();
                ShowFormattedTooltip(
                    tooltipText,
                    GridQuickRecMic,
                    intervalSeconds);

                // Fire-and-forget: don't stall the UI thread on audio playback.
                Task.Run(() =>
                {
                    // The sound plays on a pool thread, and playback errors are discarded so they
                    // cannot affect the UI.
                    try { AudioManager.Play("start"); }
                    catch { }
                });
            }, DispatcherPriority.ContextIdle);
        }

        private TextBlock BuildQuickRecordingHintTooltipText()
        {
            // A blank or whitespace hotkey setting falls back to the label "Ctrl+Shift"; otherwise
            // the setting is shown trimmed.
            var hotkeyText = string.IsNullOrWhiteSpace(clsHelper.hotkeyQuickRecording)
                ? "Ctrl+Shift"
                : clsHelper.hotkeyQuickRecording.Trim();

            // The text is built from three runs so that only the hotkey is bold and coloured, and
            // the whole text wraps within the tooltip's MaxWidth.
            return new TextBlock
            {
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Inlines =
                {
                    new Run("Click here or hold ")
                    {
                        FontFamily = (FontFamily)FindResource("PoppinsRegular"),
                        Foreground = Brushes.White,
                    },
                    new Run(hotkeyText)
                    {
                        FontWeight = FontWeights.Bold,
                        FontFamily = (FontFamily)FindResource("PoppinsRegular"),
                        Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#3AB1F6"),
                    },
                    new Run(" to start recording")
                    {
                        FontFamily = (FontFamily)FindResource("PoppinsRegular"),
                        Foreground = Brushes.White
                    },
                }
            };
        }

        /// <summary>
        /// Returns the target's top-left corner in screen pixels, the Forms screen that contains
        /// that point (coordinates truncated to int), and the element's DPI scale factors.
        /// </summary>
        private static (Forms.Screen screen, Point targetOrigin, double scaleX, double scaleY) GetTooltipScreenInfo(
            FrameworkElement targetElement)
        {
            Point targetOrigin = targetElement.PointToScreen(new Point(0, 0));
            var screen = Forms.Screen.FromPoint(new System.Drawing.Point((int)targetOrigin.X, (int)targetOrigin.Y));
            var dpi = VisualTreeHelper.GetDpi(targetElement);
            return (screen, targetOrigin, dpi.DpiScaleX, dpi.DpiScaleY);
        }

        /// <summary>
        /// Turns a centering offset in element units into one that keeps the popup inside the
        /// screen's working area. Example: target X 1800, scale 1.5, target width 40, popup width
        /// 300 gives centered -130, desired 1605; with right edge 1920, maxX is 1470, so the result
        /// is (1470-1800)/1.5 = -220.
        /// </summary>
        private static double ClampTooltipXOffset(
            double centeredOffset,
            double targetScreenX,
            double popupWidth,
            Forms.Screen screen,
            double scaleX)
        {
            const double margin = 0d;
            double minX = screen.WorkingArea.Left + margin;
            double maxX = screen.WorkingArea.Right - margin - popupWidth * scaleX;
            // When the popup is wider than the working area, maxX is pinned to minX so the popup
            // aligns to the left edge instead of the clamp range inverting.
            if (maxX < minX)
            {
                maxX = minX;
            }

            double desiredScreenX = targetScreenX + centeredOffset * scaleX;
            double clampedScreenX = Math.Max(minX, Math.Min(desiredScreenX, maxX));
            return (clampedScreenX - targetScreenX) / scaleX;
        }

        /// <summary>
        /// Prefers above whenever the full popup height fits there, and otherwise picks the larger
        /// side. Example: target Y 100 at screen top 0, target height 40, popup height 80, scale
        /// 1.5: 100 &lt; 120 and 100 &lt; 1040-160, so it goes below.
        /// </summary>
        private static bool ShouldPlaceTooltipAbove(
            Point targetOrigin,
            double targetHeight,
            double popupHeight,
            Forms.Screen screen,
            double scaleY)
        {
            var availableAbove = targetOrigin.Y - screen.WorkingArea.Top;
            var availableBelow = screen.WorkingArea.Bottom - (targetOrigin.Y + targetHeight * scaleY);
            return availableAbove >= popupHeight * scaleY || availableAbove > availableBelow;
        }

        /// <summary>
        /// Example: a 1920-pixel working area at scale 1.5 gives 1280-16 = 1264 units. The 80-unit
        /// floor guards very narrow or heavily scaled screens.
        /// </summary>
        private static void SetTooltipMaxWidth(ToolTip tooltip, FrameworkElement targetElement)
        {
            var (screen, _, scaleX, _) = GetTooltipScreenInfo(targetElement);
            tooltip.MaxWidth = Math.Max(80d, screen.WorkingArea.Width / scaleX - 16d);
        }

        /// <summary>
        /// Works like ShowTooltip but takes a prepared TextBlock and uses the formatted style. It
        /// has one fixed pair of placements, 5 units above or 5 below, and does not check the setup
        /// wizard or wait for the target to load.
        /// </summary>
        private void ShowFormattedTooltip(TextBlock message, FrameworkElement targetElement, int interval = 2)
        {
            // Closing first also stops the previous timer, so a new tooltip cannot be closed by an
            // older countdown.
            CloseTooltip(targetElement); // close any existing tooltip first

            if (targetElement == null) return;

            // Clear built-in tooltip to avoid conflicts
            targetElement.ToolTip = null;

            // Create our custom tooltip
            var tooltip = new ToolTip
            {
                Content = message,
                PlacementTarget = targetElement,
                Placement = PlacementMode.Custom,
                Style = (Style)Application.Current.FindResource("MiciconCustomTooltipFormattedStyle"),
                FontFamily = (FontFamily)Application.Current.FindResource("PoppinsRegular"),
                FontWeight = FontWeights.Regular,
                FontSize = 13,
                VerticalOffset = -5,
                StaysOpen = true,
                IsOpen = false
            };

            _currentTooltip = tooltip;
            SetTooltipMaxWidth(tooltip, targetElement);

            // Custom positioning logic
            tooltip.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
            {
                var (screen, targetOrigin, scaleX, scaleY) = GetTooltipScreenInfo(targetElement);

                double offsetX = ClampTooltipXOffset(
                    (targetSize.Width - popupSize.Width) / 2,
                    targetOrigin.X,
                    popupSize.Width,
                    screen,
                    scaleX);

                // Above, the popup overlaps the target by 5 units; below, it leaves a 5-unit gap
                // under the target.
                var primaryPlacement = new CustomPopupPlacement(new Point(offsetX, -popupSize.Height + 5), PopupPrimaryAxis.Horizontal);
                var alternatePlacement = new CustomPopupPlacement(new Point(offsetX, targetSize.Height + 5), PopupPrimaryAxis.Horizontal);

                // Dynamically adjust pointer position to connect to the hovered element
                tooltip.Dispatcher.BeginInvoke(() =>
                {
                    // The pointer fix-up matches ShowTooltip's. See there for the edge thresholds
                    // and the clamping example.
                    try
                    {
                        if (!ReferenceEquals(_currentTooltip, tooltip) || tooltip.Template == null || targetElement == null)
                            return;

                        if (PresentationSource.FromVisual(targetElement) == null || PresentationSource.FromVisual(tooltip) == null)
                            return;

                        var pointer = tooltip.Template.FindName("TooltipPointer", tooltip) as FrameworkElement;
                        if (pointer == null) return;

                        // Get hovered element's center position on screen
                        var hoveredElementCenter = targetElement.PointToScreen(
                            new Point(targetElement.ActualWidth / 2, targetElement.ActualHeight / 2));

                        // Get the tooltip's position and dimensions on screen
                        var tooltipPosition = tooltip.PointToScreen(new Point(0, 0));
                        double tooltipWidth = tooltip.ActualWidth;

                        // Check if tooltip would extend beyond screen edges
                        double screenWidth = GetTooltipScreenInfo(targetElement).Item1.WorkingArea.Width;

                        // Calculate pointer position to point at the hovered element
                        double pointerMargin = hoveredElementCenter.X - tooltipPosition.X;
                        double distanceFromLeft = tooltipPosition.X;
                        double distanceFromRight = screenWidth - (tooltipPosition.X + tooltipWidth);

                        bool isNearLeftEdge = distanceFromLeft < 30;
                        bool isNearRightEdge = distanceFromRight < 30;

                        bool pointerTooCloseToMiddle = Math.Abs(pointerMargin - tooltipWidth / 2) < tooltipWidth * 0.25;

                        if ((!isNearLeftEdge && !isNearRightEdge) || pointerTooCloseToMiddle)
                        {
                            // Center the pointer when the tooltip is away from the edges or naturally centered
                            if (isNearLeftEdge)
                                pointerMargin = (tooltipWidth - 110) / 2;
                            else if (isNearRightEdge)
                                pointerMargin = (tooltipWidth - 10) / 2;
                            else
                                pointerMargin = (tooltipWidth - 10) / 2; // Force center even if naturally close
                        }
                        else
                        {
                            // Allow pointer movement for better alignment
                            pointerMargin = Math.Max(10, Math.Min(pointerMargin - 10, tooltipWidth - 40));
                        }

                        // Apply margin
                        pointer.Margin = new Thickness(pointerMargin, 0, 0, 0);
                    }
                    catch (System.InvalidOperationException) { /* Visual detached from PresentationSource during tooltip teardown */ }
                    catch { /* Ignore any pointer adjustment errors */ }
                }, DispatcherPriority.Normal);

                // Only the chosen placement is returned, so the side is decided by the space check
                // rather than by WPF.
                bool placeAbove = ShouldPlaceTooltipAbove(targetOrigin, targetSize.Height, popupSize.Height, screen, scaleY);
                return new[] { placeAbove ? primaryPlacement : alternatePlacement };
            };

            // Show tooltip with delay to ensure proper rendering initialization
            tooltip.ApplyTemplate();
            // Opening is deferred until after ApplyTemplate and is skipped if a newer tooltip has
            // already replaced this one.
            if (tooltip.Dispatcher != null)
            {
                tooltip.Dispatcher.BeginInvoke(() =>
                {
                    if (ReferenceEquals(_currentTooltip, tooltip))
                    {
                        tooltip.IsOpen = true;
                    }
                }, DispatcherPriority.Normal);
            }

            // Replace shared tooltip timer
            _tooltipTimer?.Stop();
            // Each call gets its own timer, and the tick closes the tooltip only if both the timer
            // and the tooltip are still current.
            var tooltipTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(interval) };
            _tooltipTimer = tooltipTimer;
            tooltipTimer.Tick += (s, e) =>
            {
                tooltipTimer.Stop();
                if (ReferenceEquals(_tooltipTimer, tooltipTimer))
                {
                    _tooltipTimer = null;
                    // Only close if this timer still owns CloseActiveTooltip's subject — a newer
                    // ShowFormattedTooltip has overwritten _currentTooltip and may still be relevant.
                    if (ReferenceEquals(_currentTooltip, tooltip))
                        CloseTooltip(targetElement);
                }
            };
            tooltipTimer.Start();
        }

        /// <summary>
        /// Closes the active custom tooltip and any ToolTip object assigned to the element. It then
        /// turns the element's ToolTipService off and on again so that a built-in tooltip pending
        /// for it is dropped.
        /// </summary>
        private void CloseTooltip(FrameworkElement targetElement)
        {
            // Runs before the null check, so CloseTooltip(null) still closes the active tooltip
            // and stops its timer.
            CloseActiveTooltip();

            // Close existing tooltip if open
            var tooltip = targetElement?.ToolTip as ToolTip;
            if (tooltip != null)
            {
                tooltip.IsOpen = false;
            }

            if (targetElement != null)
            {
                ToolTipService.SetIsEnabled(targetElement, false);
                ToolTipService.SetIsEnabled(targetElement, true);
            }
        }

        /// <summary>Close whatever transient tooltip is currently showing.</summary>
        private void CloseActiveTooltip()
        {
            // The timer is stopped and cleared before the tooltip is closed, so no tick can act on
            // a tooltip that is being removed.
            _tooltipTimer?.Stop();
            _tooltipTimer = null;

            if (_currentTooltip != null)
            {
                _currentTooltip.IsOpen = false;
                _currentTooltip = null;
            }
        }

        /// <summary>
        /// Sends the current recording for transcription and pasting. It is async void, so errors
        /// are handled here: the UI is reset and the error is shown to the user and logged.
        /// </summary>
        private async void btnQuickUpload_Click(object sender, RoutedEventArgs e)
        {
            if (clsHelper.isSetupWizardOpen) return;
            ExceptionLogger.Log("[btnQuickUpload_Click] Invoked", null, MessageDisplayLevel.Info);

            // A click that ends a drag only clears the drag flag and starts no upload.
            if (_isDragging)
            {
                _isDragging = false;
                return; // stop here, don't update the transcription
            }

            // Cancel any running WebSocket streaming before transcribing.
            SignalWebSocketCancel();

            // The UI goes to Processing and the quick flag is set before the await, so other
            // handlers see a quick session in progress while transcription runs.
            UpdateQuickRecordingUI(QuickRecordingState.Processing);
            _IsQuickRecording = true;

            try
            {
                ExceptionLogger.Log("[btnQuickUpload_Click] Starting transcription" + Environment.NewLine, null, MessageDisplayLevel.Info);
                await QuickTranscribeAndPaste();
                ExceptionLogger.Log("[btnQuickUpload_Click] Upload + Transcription Completed", null, MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                // Show user-friendly message
                ResetUIAfterTranscription();
                // The exception message is appended directly after the fixed user-facing sentence
                // and shown for 5 seconds.
                clsHelper.ShowMessage("Failed to process transcription. Please try again." + ex.Message, MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Failed to process transcription. Please try again.", ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(defaultUserId, defaultDeviceType, defaultDeviceModel, "UploadFile", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "Failed to process transcription. Please try again.");
            }
        }

        private void btnQuickCancel_Click(object sender, RoutedEventArgs e)
        {
            if (clsHelper.isSetupWizardOpen) return;
            ExceptionLogger.Log("[btnQuickCancel_Click] Cancel action triggered", null, MessageDisplayLevel.Info);
            // Any cancellation teardown is done in CancelAction; this handler only adds the wizard
            // guard and a log entry.
            CancelAction();
        }
        #endregion

        #region QuickRecord Mic Animation Logic
        /// <summary>
        /// Builds the glow storyboard once and caches it in _micIconStoryboard. Later calls return
        /// immediately.
        /// </summary>
        private void BuildMicIconAnimation()
        {
            if (_micIconStoryboard != null) return;

            _micIconStoryboard = new Storyboard();

            // Total frames is 179
            int totalFrames = 179;
            double fps = 60.0;
            // 179 frames at 60 fps gives a cycle of about 2.98 seconds.
            double durationSeconds = (double)totalFrames / fps;

            // ObjectAnimationUsingKeyFrames allows us to swap the Image.Source 
            // property (which is an ImageSource type) at discrete keyframes.
            var sequence = new ObjectAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(durationSeconds)
            };

            // Frame i shows at i/60 seconds, so the first frame appears at about 0.017 s and the
            // last exactly at the end of the duration. Files are loaded as image_001.png through
            // image_179.png.
            for (int i = 1; i <= totalFrames; i++)
            {
                string path = $"pack://application:,,,/Assets/AnimGlow/image_{i:D3}.png";
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                // OnLoad decodes each file at creation, so the frames are already in memory before
                // the animation plays.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze(); // Optimization: allows cross-thread access and better caching

                var frame = new DiscreteObjectKeyFrame
                {
                    KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromSeconds(i / fps)),
                    Value = bitmap
                };

                sequence.KeyFrames.Add(frame);
            }

            // Target MicIconAnim
            Storyboard.SetTarget(sequence, MicIconAnim);
            Storyboard.SetTargetProperty(sequence, new PropertyPath(Image.SourceProperty));

            _micIconStoryboard.Children.Add(sequence);

            // The cycle repeats indefinitely; HoldEnd keeps the last frame shown if the
            // storyboard's clock ends.
            _micIconStoryboard.RepeatBehavior = RepeatBehavior.Forever;

            _micIconStoryboard.FillBehavior = FillBehavior.HoldEnd;
        }

        /// <summary>
        /// Builds the storyboard if needed and starts it on MicIconAnim.
        /// </summary>
        public void StartMicIconAnimation()
        {
            // Passing true makes the storyboard controllable, so it can later be stopped or paused
            // through the same MicIconAnim element.
            if (_micIconStoryboard == null) BuildMicIconAnimation();

            // The Storyboard will now manage the actual source of the Image control
            _micIconStoryboard.Begin(MicIconAnim, true);
        }
        #endregion
    }
}
