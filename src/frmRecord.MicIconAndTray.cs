/*
 * Manages the floating mic icon and the system tray icon. Clicking the mic either starts a normal
 * recording or, if the icon was moved, saves the new window position. Starting a recording resets
 * hotkey state, grows the overlay with a scale animation and then calls StartMic_Click. The
 * animated icon cancels a quick recording or processing run, and a generation-guarded watchdog
 * forces the overlay back to idle if processing runs too long. Hover handlers cross-fade two
 * icons, with a shared token that drops stale fade completions. The tray icon carries a context
 * menu whose items open settings tabs, the history window, a position dialog, an issue report or
 * shutdown.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using FendaNo.Helper;
using Application = System.Windows.Application;
using Mouse = System.Windows.Input.Mouse;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Button = System.Windows.Controls.Button;
using Panel = System.Windows.Controls.Panel;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using TextBox = System.Windows.Controls.TextBox;
using FontFamily = System.Windows.Media.FontFamily;
using Window = System.Windows.Window;
using Screen = System.Windows.Forms.Screen;

namespace FendaNo;

public partial class frmRecord : Window
{
    /// <summary>
    /// Swaps the quick mic grid for the expanded tray, then picks the side the overlay grows from
    /// so it expands into free screen space.
    /// </summary>
    private void ExpandToOverlay()
    {
        GridQuickRecMic.Visibility = Visibility.Collapsed;
        GridNormalRecExpandedTray.Visibility = Visibility.Visible;

        // Left/Top/ActualWidth are device-independent units while Screen.WorkingArea is in
        // physical pixels, so both are scaled first; at 150% DPI, Left 100 becomes 150 px.
        DpiScale dpiSetting = VisualTreeHelper.GetDpi(this);
        System.Drawing.Rectangle windowRect = new System.Drawing.Rectangle(
            (int)(Left * dpiSetting.DpiScaleX),
            (int)(Top * dpiSetting.DpiScaleY),
            (int)(ActualWidth * dpiSetting.DpiScaleX),
            (int)(ActualHeight * dpiSetting.DpiScaleY));

        // Inside the snap zone the panel grows from its center; elsewhere it grows from the left
        // or right edge depending on position.
        if (!_isInSnapZone)
        {
            Screen currentScreen = GetBestScreenForWindow(windowRect);
            System.Drawing.Rectangle workArea = currentScreen.WorkingArea;
            int screenWidth = workArea.Width;
            const int columnRatio = 40;
            const int columnDivisor = 100;
            // With a 1920 px wide work area, columnWidth is 768 and nearRightColumnStartX is 1152,
            // so only windows starting past 1152 px count as sitting in the right-hand 40%.
            int columnWidth = screenWidth * columnRatio / columnDivisor;
            int nearRightColumnStartX = screenWidth - columnWidth;

            // Subtracting workArea.X makes the comparison relative to the window's own monitor, so
            // the test also holds on a screen that does not start at x = 0.
            if (windowRect.X - workArea.X > nearRightColumnStartX)
            {
                MainPanel.RenderTransformOrigin = new Point(1, 0.5); // Expand from right
            }
            else
            {
                MainPanel.RenderTransformOrigin = new Point(0, 0.5); // Expand from left
            }
        }
        else
        {
            MainPanel.RenderTransformOrigin = new Point(0.5, 0.5); // Center horizontally
        }

        // The scale always restarts at 0, even if the panel is already shown, and eases out over
        // 250 ms.
        DoubleAnimation anim = new DoubleAnimation()
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(250),
            EasingFunction = new QuarticEase { EasingMode = EasingMode.EaseOut }
        };

        // Both axes share the same animation object, so width and height grow in lockstep around
        // the origin chosen above.
        ExpandScale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        ExpandScale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }

    /// <summary>
    /// Diagnostic preview handler that logs the click target and related state; it never sets
    /// e.Handled, so the click continues normally.
    /// </summary>
    private void QuickFailTray_PreviewMouseDiag(object sender, MouseButtonEventArgs e)
    {
        DependencyObject? source = e.OriginalSource as DependencyObject;
        string path = "";
        int depth = 0;
        // Walks at most six ancestors from the element actually hit, building a readable path such
        // as "btnQuickMic > Grid > GridQuick".
        while (source != null && depth < 6)
        {
            // Uses the element's Name when it is non-empty, otherwise the runtime type name, so
            // unnamed template parts still show up.
            path += (depth > 0 ? " > " : "") + ((source as FrameworkElement)?.Name is { Length: > 0 } n ? n : source.GetType().Name);
            depth++;
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements such
            // as text content are walked through the logical tree instead.
            source = source is Visual || source is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }
        // The captured element is reported by name, then by type, and "none" when nothing holds
        // mouse capture.
        ExceptionLogger.Log($"[CLICK-DIAG] {(sender as FrameworkElement)?.Name} {e.RoutedEvent.Name} | path={path} | handled={e.Handled} captured={(Mouse.Captured as FrameworkElement)?.Name ?? Mouse.Captured?.GetType().Name ?? "none"} btnQuickMic.enabled={btnQuickMic.IsEnabled} hit={btnQuickMic.IsHitTestVisible} vis={btnQuickMic.IsVisible} isDragging={_isDragging} micMoved={_micMoved} wizard={clsHelper.isSetupWizardOpen} quickState={quickRecordingState}");
    }

    /// <summary>
    /// Same decision path as MicIcon_MouseLeftButtonUp, except that the wizard check runs before
    /// the log line here.
    /// </summary>
    private void btnQuickMic_Click(object sender, RoutedEventArgs e)
    {
        // 셋업 마법사가 열려 있으면 새 녹음 시작 거부 — MicIcon 클릭 핸들러와 짝
        if (clsHelper.isSetupWizardOpen)
        {
            return;
        }

        ExceptionLogger.Log("Normal Recording is Triggered_QuickMic");

        // A release that ends a drag only clears the flag and returns, so the following click can
        // start recording.
        if (_isDragging)
        {
            _isDragging = false;
            return;
        }

        // Order matters: the overlay is expanded and normal-mode flags are set before
        // StartMic_Click, so that method sees a normal recording with quick recording off and
        // idle.
        if (!_micMoved)
        {
            _micMoved = false;
            ResetHotkeyState();
            ExpandToOverlay();
            _isNormalRecording = true;
            clsHelper._IsQuickRecording = false;
            quickRecordingState = clsHelper.QuickRecordingState.Idle;
            TrackDictationStartMetrics("mic_button");
            StartMic_Click(sender, new RoutedEventArgs());
        }
        else
        {
            // A moved icon means the release finished a reposition, so the new Left/Top are
            // remembered and persisted instead of starting a recording.
            lastWindowPosition = new Point(Left, Top);
            SaveFormPosition();
        }
    }

    /// <summary>
    /// Left-button release on the mic icon; unlike btnQuickMic_Click, it logs the trigger even when
    /// the wizard blocks the action.
    /// </summary>
    private void MicIcon_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ExceptionLogger.Log("Normal Recording is Triggered_Micicon");

        // 셋업 마법사가 열려 있으면 새 녹음 시작 거부
        if (clsHelper.isSetupWizardOpen)
        {
            return;
        }

        if (_isDragging)
        {
            _isDragging = false;
            return;
        }

        if (!_micMoved)
        {
            _micMoved = false;
            ResetHotkeyState();
            ExpandToOverlay();
            _isNormalRecording = true;
            clsHelper._IsQuickRecording = false;
            quickRecordingState = clsHelper.QuickRecordingState.Idle;
            TrackDictationStartMetrics("mic_button");
            StartMic_Click(sender, new RoutedEventArgs());
        }
        else
        {
            lastWindowPosition = new Point(Left, Top);
            SaveFormPosition();
        }
    }

    /// <summary>
    /// Right-click opens the mic popup and then calls EnsureWindowWithinScreen; it is ignored while
    /// the setup wizard is open.
    /// </summary>
    private void MicIcon_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (clsHelper.isSetupWizardOpen)
        {
            return;
        }

        ExceptionLogger.Log("[MicIcon_MouseRightButtonUp] Popup opened");
        MicIconPopup.IsOpen = true;
        EnsureWindowWithinScreen();
    }

    /// <summary>
    /// Does nothing unless processing is under way; otherwise it sets the flag that makes a late
    /// transcription result be discarded instead of pasted.
    /// </summary>
    private void MarkProcessingCancelled(string source)
    {
        if (!IsProcessing) return;
        _processingCancelled = true;
        ExceptionLogger.Log($"[CANCEL] {source} during Processing → re-upload state; any result that arrives is discarded, not pasted");
    }

    /// <summary>
    /// Each call bumps the generation counter, so any earlier watchdog task sees a different value
    /// when it wakes and exits without acting.
    /// </summary>
    private void ArmProcessingWatchdog()
    {
        int gen = Interlocked.Increment(ref _processingWatchdogGen);
        // Limit = max(base, STT wait seconds + 120) plus the clip length capped at 3600 s; with a
        // 30000 ms wait and a 42.7 s clip that is 150 + 42 = 192 s if the base is lower, since the
        // cast truncates.
        int limitSec = Math.Max(PROCESSING_WATCHDOG_BASE_SEC, _wsFinalWaitTimeoutMs / 1000 + 120);
        limitSec += (int)Math.Min(3600, clsHelper.LastClipSeconds);
        // Runs as a fire-and-forget thread-pool task, which is why the UI update below goes
        // through Dispatcher.Invoke.
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(limitSec));
            // Stops if the watchdog was re-armed or processing already ended, so only the most
            // recent still-processing run is forced to idle.
            if (gen != _processingWatchdogGen || recordingState != clsHelper.RecordingState.Processing) return;

            ExceptionLogger.Log($"[ProcessingWatchdog] Processing exceeded {limitSec}s (STT wait + 120s margin) — forcing ready state (clip {clsHelper.LastClipSeconds:F1}s; if a Speechmatics/OpenAI server response is still pending the result may arrive later; Speechmatics usage with a null ReportingId at that point suggests the connection died abruptly)", null, clsHelper.MessageDisplayLevel.Warning);
            // The cancelled flag is set before cancelling the socket and token, so any result
            // racing in after this point is discarded.
            _processingCancelled = true;
            SignalWebSocketCancel();
            cts?.Cancel();
            Dispatcher.Invoke(() =>
            {
                // For a normal recording, the idle overlay is first told to collapse back to the
                // bare mic before switching to Idle.
                if (_isNormalRecording) _overlayIdleDestination = OverlayIdleDest.MicOnly;
                UpdateOverlayUI(clsHelper.RecordingState.Idle);
            });
        });
    }

    /// <summary>
    /// Clicking the animated icon aborts the current run; drag releases and an open setup wizard
    /// leave the run untouched.
    /// </summary>
    private void MicIconAnim_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ExceptionLogger.Log($"[CLICK-DIAG] MicIconAnim click | src={(sender as FrameworkElement)?.Name} wizard={clsHelper.isSetupWizardOpen} isDragging={_isDragging} quickState={quickRecordingState} recState={recordingState}");

        // 셋업 마법사가 열려 있으면 새 녹음 시작 거부
        if (clsHelper.isSetupWizardOpen)
        {
            return;
        }

        if (_isDragging)
        {
            _isDragging = false;    // 드래그했던 것 해제.
            return;
        }

        // Cancellation is signalled (flag, token, socket) before the UI changes, so callbacks that
        // run during the UI switch already see the cancel.
        MarkProcessingCancelled("MicIconAnim");
        cts?.Cancel();
        SignalWebSocketCancel();
        CloseTooltip(GridQuickMicAnimation);
        // During processing the overlay shows Fail; in any other state it is treated as a quick
        // recording and the quick-recording UI shows Fail.
        if (recordingState == clsHelper.RecordingState.Processing)
        {
            ExceptionLogger.Log("[MicIconAnim_MouseLeftButtonUp] Fail (processing → cancel)", null, clsHelper.MessageDisplayLevel.Warning);
            UpdateOverlayUI(clsHelper.RecordingState.Fail);
        }
        else
        {
            ExceptionLogger.Log("[MicIconAnim_MouseLeftButtonUp] Quick Rec Fail", null, clsHelper.MessageDisplayLevel.Warning);
            UpdateQuickRecordingUI(clsHelper.QuickRecordingState.Fail);
        }
    }
        
    /// <summary>
    /// Cross-fades from the hover icon to MicIcon over 200 ms, scaling 0.8 to 1 for the icon coming
    /// in and 1 to 0.8 for the one going out.
    /// </summary>
    private void MicHoverIcon_MouseEnter(object sender, MouseEventArgs e)
    {
        // quick icon 클릭 시 드래그 전환 방지
        if (_isDragging)
        {
            _isDragging = false;
            return;
        }

        // MicIcon이 이미 보이고 있으면 Enter→Leave 왕복 방지
        if (MicIcon.Visibility == Visibility.Visible && MicIcon.IsHitTestVisible && !MicHoverIcon.IsHitTestVisible)
        {
            return;
        }

        // Shared with MicHoverIcon_MouseLeave; the newest transition owns the token, and older
        // fade completions see a mismatch and skip collapsing.
        int myToken = ++_micHoverAnimToken;
        // Removing before adding keeps exactly one subscription however often this runs, because
        // removing a handler that is not attached does nothing.
        MicIcon.MouseEnter -= MicIcon_MouseEnter;
        MicIcon.MouseLeave -= MicIcon_MouseLeave;
        MicIcon.MouseEnter += MicIcon_MouseEnter;
        MicIcon.MouseLeave += MicIcon_MouseLeave;
        // The hit-test flip moves mouse input to the icon now on top, so the fading icon cannot
        // raise Enter or Leave again.
        MicHoverIcon.IsHitTestVisible = false;
        MicIcon.IsHitTestVisible = true;

        MicIcon.RenderTransformOrigin = new Point(0.5, 0.5);
        MicHoverIcon.RenderTransformOrigin = new Point(0.5, 0.5);

        // Reuses the existing ScaleTransform or installs one at its starting scale; the assignment
        // expression returns the new transform, and a transform of any other type is replaced.
        ScaleTransform micScale = MicIcon.RenderTransform as ScaleTransform ?? (ScaleTransform)(MicIcon.RenderTransform = new ScaleTransform(0.8, 0.8));
        ScaleTransform hoverScale = MicHoverIcon.RenderTransform as ScaleTransform ?? (ScaleTransform)(MicHoverIcon.RenderTransform = new ScaleTransform(1, 1));

        DoubleAnimation showAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        DoubleAnimation showScaleAnimation = new DoubleAnimation(0.8, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };

        DoubleAnimation hideAnimation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
        DoubleAnimation hideScaleAnimation = new DoubleAnimation(1, 0.8, TimeSpan.FromMilliseconds(200)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };

        // 메인 아이콘 업데이트
        MicHoverIcon.BeginAnimation(OpacityProperty, hideAnimation);
        hoverScale.BeginAnimation(ScaleTransform.ScaleXProperty, hideScaleAnimation);
        hoverScale.BeginAnimation(ScaleTransform.ScaleYProperty, hideScaleAnimation);

        // 잠시 살아날 아이콘
        MicIcon.Visibility = System.Windows.Visibility.Visible;
        MicIcon.BeginAnimation(OpacityProperty, showAnimation);
        micScale.BeginAnimation(ScaleTransform.ScaleXProperty, showScaleAnimation);
        micScale.BeginAnimation(ScaleTransform.ScaleYProperty, showScaleAnimation);

        // Z-Index 조정 (보여지는 건 위로 올림)
        Panel.SetZIndex(MicIcon, 1); // 이게 올라오고
        Panel.SetZIndex(MicHoverIcon, 0); // 이건 내려감

        // Collapses the hover icon only after its fade finishes, and only if no later Enter/Leave
        // has taken over the token.
        hideAnimation.Completed += (s, _) =>
        {
            if (myToken != _micHoverAnimToken) return;
            MicHoverIcon.Visibility = System.Windows.Visibility.Collapsed;
        };
    }

    /// <summary>
    /// Reverse of MicHoverIcon_MouseEnter: MicIcon fades out and the hover icon fades back in.
    /// </summary>
    private void MicHoverIcon_MouseLeave(object sender, MouseEventArgs e)
    {
        // Quick icon 클릭 시 mouse leave가 발생해도 normal 전환 방지
        if (GridQuick.IsMouseOver)
        {
            return;
        }

        int myToken = ++_micHoverAnimToken;
        MicIcon.IsHitTestVisible = false;
        MicHoverIcon.IsHitTestVisible = true;

        MicIcon.RenderTransformOrigin = new Point(0.5, 0.5);
        MicHoverIcon.RenderTransformOrigin = new Point(0.5, 0.5);

        ScaleTransform micScale = MicIcon.RenderTransform as ScaleTransform ?? (ScaleTransform)(MicIcon.RenderTransform = new ScaleTransform(1, 1));
        ScaleTransform hoverScale = MicHoverIcon.RenderTransform as ScaleTransform ?? (ScaleTransform)(MicHoverIcon.RenderTransform = new ScaleTransform(0.8, 0.8));

        DoubleAnimation hideAnimation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
        DoubleAnimation hideScaleAnimation = new DoubleAnimation(1, 0.8, TimeSpan.FromMilliseconds(200)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };

        DoubleAnimation showAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        DoubleAnimation showScaleAnimation = new DoubleAnimation(0.8, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };

        // 메인 아이콘 업데이트
        MicIcon.BeginAnimation(OpacityProperty, hideAnimation);
        micScale.BeginAnimation(ScaleTransform.ScaleXProperty, hideScaleAnimation);
        micScale.BeginAnimation(ScaleTransform.ScaleYProperty, hideScaleAnimation);

        // 잠시 살아날 아이콘
        MicHoverIcon.Visibility = System.Windows.Visibility.Visible;
        MicHoverIcon.BeginAnimation(OpacityProperty, showAnimation);
        hoverScale.BeginAnimation(ScaleTransform.ScaleXProperty, showScaleAnimation);
        hoverScale.BeginAnimation(ScaleTransform.ScaleYProperty, showScaleAnimation);

        // Z-Index 조정 (보여지는 건 위로 올림)
        Panel.SetZIndex(MicIcon, 0);
        Panel.SetZIndex(MicHoverIcon, 1);

        hideAnimation.Completed += (s, _) =>
        {
            if (myToken != _micHoverAnimToken) return;
            MicIcon.Visibility = System.Windows.Visibility.Collapsed;
        };
    }

    /// <summary>
    /// Writes Left/Top to the FormSetting section as text and mirrors them, truncated to int, into
    /// clsHelper's in-memory position.
    /// </summary>
    private void SaveFormPosition()
    {
        clsHelper.SaveValue("FormSetting", "LastFormX", Left.ToString());
        clsHelper.SaveValue("FormSetting", "LastFormY", Top.ToString());
        clsHelper.LastFormX = (int)Left;
        clsHelper.LastFormY = (int)Top;
    }

    /// <summary>
    /// Builds the tray icon from the embedded app icon with a version tooltip and the context menu;
    /// any failure is logged and swallowed.
    /// </summary>
    private void InitializeNotifyIcon()
    {
        ExceptionLogger.Log("[NotifyIcon] Initializing...");
        try
        {
            // The using block disposes the resource stream at its end, while the Icon created from
            // it is kept in _trayIcon.
            using (Stream iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"))!.Stream)
            {
                _trayIcon = new System.Drawing.Icon(iconStream);

                notifyIcon = new System.Windows.Forms.NotifyIcon
                {
                    Icon = _trayIcon,
                    Visible = true,
                    Text = "FendaNo - Ver. " + clsHelper.defaultAppVersion,
                    ContextMenuStrip = BuildContextMenu()
                };

                notifyIcon.DoubleClick += NotifyIcon_DoubleClick;
                // Unsubscribing first keeps a single handler on this static event when the icon is
                // rebuilt by ReloadNotifyIcon.
                Microsoft.Win32.SystemEvents.SessionSwitch -= NotifyIcon_SessionSwitch;
                Microsoft.Win32.SystemEvents.SessionSwitch += NotifyIcon_SessionSwitch;

            }
        }
        catch (Exception ex)
        {
            ExceptionLogger.Log("[NotifyIcon] Initialization FAILED", ex, clsHelper.MessageDisplayLevel.Error);
        }
    }
    /// <summary>
    /// After any session switch, such as lock or unlock, the tray icon is made visible again if it
    /// was hidden.
    /// </summary>
    private void NotifyIcon_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        if (notifyIcon != null && !notifyIcon.Visible)
        {
            notifyIcon.Visible = true;
        }
    }
    /// <summary>
    /// Marshals to the application dispatcher before showing the main window, because tray events
    /// are raised outside WPF input handling.
    /// </summary>
    private void NotifyIcon_DoubleClick(object sender, EventArgs e)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            ShowMainWindow(false);
        });
    }

    /// <summary>
    /// Builds the dark rounded tray menu; items appear in the order of the CreateMenuItem calls.
    /// </summary>
    private ContextMenuStrip BuildContextMenu()
    {
        RoundedDarkContextMenu contextMenuStrip = new RoundedDarkContextMenu
        {
            CornerRadius = 20,
            DropShadowEnabled = false,
            ShowImageMargin = false,
            Renderer = new RoundedDarkContextMenu.LeftPaddedRenderer()
        };

        // Each opening restarts the fade from fully transparent.
        contextMenuStrip.Opening += (s, e) => ApplyFadeInEffect(contextMenuStrip);

        // Local helper that appends an item, plus a separator after it when asked; the hover
        // handlers switch the background between gray 30 and gray 50.
        ToolStripMenuItem CreateMenuItem(string text, EventHandler handler, bool hasSeparator = false)
        {
            ToolStripMenuItem item = new ToolStripMenuItem
            {
                Text = text,
                Font = clsHelper.FontLoader.Poppins10,
                Padding = new System.Windows.Forms.Padding(0, 5, 0, 5),
                BackColor = System.Drawing.Color.FromArgb(30, 30, 30),
                Size = new System.Drawing.Size(160, 32)
            };

            item.MouseEnter += (s, e) =>
            {
                item.BackColor = System.Drawing.Color.FromArgb(50, 50, 50);
            };
            item.MouseLeave += (s, e) =>
            {
                item.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            };

            item.Click += handler;
            contextMenuStrip.Items.Add(item);

            if (hasSeparator)
                contextMenuStrip.Items.Add(new System.Windows.Forms.ToolStripSeparator());

            return item;
        }

        CreateMenuItem("Settings", Open_Click, hasSeparator: true);
        CreateMenuItem("Manage Prompt", SettingCustomPrompt_Click);
        // The Developer Mode item exists only when the developer flag is set at build time;
        // toggling the flag later needs a ReloadNotifyIcon.
        if (clsHelper.defaulttglDeveloperMode) // Developer 지정 시.
            CreateMenuItem("Developer Mode", SettingSystemPrompt_Click);
        CreateMenuItem("Personal Dictionary", SettingSpecialWord_Click, hasSeparator: true);
        CreateMenuItem("Manage Hot Keys", SettingHotKey_Click);
        CreateMenuItem("Other Settings", OtherSetting_Click, hasSeparator: true);
        CreateMenuItem("View Transcribe History", RecentAlert_Click, hasSeparator: true);
        // Opens a small modal dialog owned by this window where the user types X and Y coordinates
        // for the window.
        CreateMenuItem("Open form in center", (s, e) =>
        {
            BottomPanelHide();

            Window popup = new Window
            {
                Title = "FendaNo - Specify Location",
                Width = 400,
                Height = 110,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                Owner = this,
                Background = new SolidColorBrush(Color.FromArgb(255, 30, 30, 30))
            };

            StackPanel stack = new StackPanel
            {
                Margin = new Thickness(20),
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            TextBox xBox = new TextBox
            {
                Text = "X",
                Foreground = System.Windows.Media.Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(255, 50, 50, 50)),
                BorderBrush = System.Windows.Media.Brushes.Gray,
                Width = 60,
                Margin = new Thickness(5),
                FontSize = 13,
                FontFamily = new FontFamily("Poppins"),
                TextAlignment = System.Windows.TextAlignment.Center,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new Thickness(0, 6, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // The boxes start with the letters X and Y; selecting all on focus lets typing replace
            // them at once.
            xBox.GotFocus += (_, _) => xBox.SelectAll();

            TextBox yBox = new TextBox
            {
                Text = "Y",
                Foreground = System.Windows.Media.Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(255, 50, 50, 50)),
                BorderBrush = System.Windows.Media.Brushes.Gray,
                Width = 60,
                Margin = new Thickness(5),
                FontSize = 13,
                FontFamily = new FontFamily("Poppins"),
                TextAlignment = System.Windows.TextAlignment.Center,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new Thickness(0, 6, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            yBox.GotFocus += (_, _) => yBox.SelectAll();

            Button okButton = new Button
            {
                Content = "Apply",
                Width = 70,
                Height = 30,
                Margin = new Thickness(5),
                Background = new SolidColorBrush(Color.FromArgb(255, 108, 100, 255)),
                Foreground = System.Windows.Media.Brushes.White
            };

            okButton.Click += (_, _) =>
            {
                // Both fields must parse as integers; otherwise a warning appears and the dialog
                // stays open for another try.
                if (int.TryParse(xBox.Text, out int posX) && int.TryParse(yBox.Text, out int posY))
                {
                    Left = posX;
                    Top = posY;
                    popup.Close();
                    // The typed values are applied, then EnsureWindowWithinScreen may move the
                    // window; the values saved afterwards are the typed numbers.
                    EnsureWindowWithinScreen(); // Adjust position if necessary
                    clsHelper.SaveValue("FormSetting", "LastFormX", posX.ToString());
                    clsHelper.SaveValue("FormSetting", "LastFormY", posY.ToString());
                }
                else
                {
                    System.Windows.MessageBox.Show("Please enter valid integers.", "Invalid Input", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            };

            okButton.MouseEnter += (_, _) =>
            {
                okButton.Cursor = System.Windows.Input.Cursors.Hand;
            };

            okButton.MouseLeave += (_, _) =>
            {
                okButton.Cursor = System.Windows.Input.Cursors.Arrow;
            };

            stack.Children.Add(new System.Windows.Controls.Label { Content = "X:", Foreground = System.Windows.Media.Brushes.White, FontFamily = new FontFamily("Poppins"), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            stack.Children.Add(xBox);
            stack.Children.Add(new System.Windows.Controls.Label { Content = "Y:", Foreground = System.Windows.Media.Brushes.White, FontFamily = new FontFamily("Poppins"), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            stack.Children.Add(yBox);
            stack.Children.Add(okButton);

            popup.Content = stack;
            // ShowDialog blocks this menu handler until the dialog closes.
            popup.ShowDialog();

        }, hasSeparator: true);
        // Each click creates and shows a new issue-report window.
        CreateMenuItem("Report an Issue", (_, _) => new frmReportAnIssue().Show());
        CreateMenuItem("Close", (_, _) => System.Windows.Application.Current.Shutdown());

        return contextMenuStrip;
    }
    /// <summary>
    /// Hides and disposes the old tray icon before creating a new one, so two icons never stay in
    /// the tray.
    /// </summary>
    private void ReloadNotifyIcon()
    {
        try
        {
            ExceptionLogger.Log("[NotifyIcon] Reload requested");
            if (notifyIcon != null)
            {
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
                notifyIcon = null;
            }
            InitializeNotifyIcon();
            ExceptionLogger.Log("[NotifyIcon] Reload completed successfully");
        }
        catch (Exception ex)
        {
            ExceptionLogger.Log("[NotifyIcon] Initialization FAILED", ex, clsHelper.MessageDisplayLevel.Error);
            // Prefers the full inner exception text when there is one, falls back to the message,
            // and appends the outer stack trace before sending it through LogData.
            string err1 = ex.InnerException?.ToString() ?? ex.Message;
            string err2 = $"{err1}\nStackTrace:\n{ex.StackTrace}";
            ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "ReloadNotifyIcon", err2, "[NotifyIcon] Initialization FAILED.");
        }
    }

    /// <summary>
    /// Applies the dark menu style to one item, falling back to Segoe UI 10 when the Poppins font
    /// is not loaded; each call adds another pair of hover handlers.
    /// </summary>
    private void ToolStripItemStyle(System.Windows.Forms.ToolStripItem item)
    {
        item.Font = clsHelper.FontLoader.Poppins10 ?? new System.Drawing.Font("Segoe UI", 10);
        item.ForeColor = System.Drawing.Color.White;
        item.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
        item.Padding = new System.Windows.Forms.Padding(0, 8, 0, 5);

        item.MouseEnter += (s, e) => item.BackColor = System.Drawing.Color.FromArgb(50, 50, 50);
        item.MouseLeave += (s, e) => item.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
    }

    /// <summary>
    /// Fades the menu in by raising opacity 0.08 per timer tick, so it reaches 1.04 after 13 ticks
    /// and is clamped to 1.
    /// </summary>
    private void ApplyFadeInEffect(ContextMenuStrip menu)
    {
        ExceptionLogger.Log("[NotifyIcon] Starting fade animation for context menu");
        // ContextMenuStrip derives from ToolStripDropDown, so this returns early only when menu is
        // null.
        var containerForm = menu as System.Windows.Forms.ToolStripDropDown;
        if (containerForm == null) return;

        containerForm.Opacity = 0;

        // A WinForms timer ticks on the UI thread, so opacity can change without marshalling; the
        // real tick rate is limited by the system timer resolution, so the fade lasts longer than
        // 13 × 6 ms.
        var fadeTimer = new System.Windows.Forms.Timer { Interval = 6 };
        fadeTimer.Tick += (s, e) =>
        {
            containerForm.Opacity += 0.08;
            if (containerForm.Opacity >= 1)
            {
                ExceptionLogger.Log("[NotifyIcon] Fade animation completed");
                containerForm.Opacity = 1;
                // The timer stops and is disposed at full opacity, and each menu opening creates
                // its own timer.
                fadeTimer.Stop();
                fadeTimer.Dispose();
            }
        };
        fadeTimer.Start();
    }
    
    private void Open_Click(object sender, EventArgs e)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            ShowMainWindow(false);
        });
    }
    /// <summary>
    /// Reuses an open history window (restoring it if minimized) instead of opening a second one,
    /// then raises this window's topmost state.
    /// </summary>
    private void RecentAlert_Click(object sender, EventArgs e)
    {
        ExceptionLogger.Log("[NotifyIcon] View Transcribe History clicked");
        BottomPanelHide();
        
        // Check if window is already open
        frmHistoryNotificationPanel? recentWindow = Application.Current.Windows
            .OfType<frmHistoryNotificationPanel>()
            .FirstOrDefault();
        
        if (recentWindow == null)
        {
            recentWindow = new frmHistoryNotificationPanel();
            recentWindow.Show();
        }
        else
        {
            if (recentWindow.WindowState == WindowState.Minimized)
            {
                recentWindow.WindowState = WindowState.Normal;
            }
            recentWindow.Show();
        }
        EnsureAlwaysOnTop();
        // Topmost is applied right away and again at Input priority, so it is re-applied after the
        // pending work from showing the history window.
        base.Dispatcher.BeginInvoke(new Action(SetWindowAlwaysOnTop), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Each settings menu item opens the settings window on a fixed tab index, 0 to 4 in menu
    /// order.
    /// </summary>
    private void SettingCustomPrompt_Click(object sender, EventArgs e) => OpenSettingWindow(0);
    private void SettingSystemPrompt_Click(object sender, EventArgs e) => OpenSettingWindow(1);
    private void SettingSpecialWord_Click(object sender, EventArgs e) => OpenSettingWindow(2);
    private void SettingHotKey_Click(object sender, EventArgs e) => OpenSettingWindow(3);
    private void OtherSetting_Click(object sender, EventArgs e) => OpenSettingWindow(4);
}
