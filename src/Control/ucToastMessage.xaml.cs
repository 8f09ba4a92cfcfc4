/*
 * Shows toast windows one at a time near the lower-right corner of the work area on the screen
 * under the mouse. ShowToast builds a frozen icon, queues the toast under a lock, and starts
 * DisplayNextToast only when no display loop is running. That loop dequeues each toast, opens a
 * borderless, topmost, non-activating window on the application dispatcher, and waits out the
 * toast's duration before showing the next one. A background task closes each window once its time
 * is up and the mouse is not over it. ScreenDpiHelper converts physical screen pixels into WPF
 * units using the monitor's DPI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using FendaNo.Helper;
using WinForms = System.Windows.Forms;
using Rectangle = System.Drawing.Rectangle;

namespace FendaNo.Control
{
    public partial class ucToastMessage : UserControl
    {
        // Static queue for toasts
        private static readonly Queue<(string message, System.Windows.Media.ImageSource icon, int durationSeconds, clsHelper.MessageDisplayLevel level)> toastQueue
            = new();
        /// <summary>
        /// This flag is only set while queueLock is held. It is true while a DisplayNextToast loop
        /// owns the queue, which stops ShowToast from starting a second loop.
        /// </summary>
        private static bool isDisplaying = false;
        private static readonly object queueLock = new object();
        /// <summary>
        /// Backing store for Message. The default is an empty string rather than null, which
        /// matters for the fallback text in the report handler.
        /// </summary>
        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register(
                nameof(Message),
                typeof(string),
                typeof(ucToastMessage),
                new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(
                nameof(Icon),
                typeof(System.Windows.Media.ImageSource),
                typeof(ucToastMessage),
                new PropertyMetadata(null));

        public string Message
        {
            get => (string)GetValue(MessageProperty);
            set => SetValue(MessageProperty, value);
        }

        public System.Windows.Media.ImageSource Icon
        {
            get => (System.Windows.Media.ImageSource)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public ucToastMessage() => InitializeComponent();

        public static void ShowToast(string message, int durationSeconds = 5, clsHelper.MessageDisplayLevel level = clsHelper.MessageDisplayLevel.Info)
        {
            // The icon is chosen by exact string equality, so only that precise no-audio message
            // gets the alternate image. Any other text, including a reworded version, gets the
            // default image.
            var iconUri = new Uri(message == "No audio detected. Tap to try again" ? "pack://application:,,,/Resources/AudioInfo.png" : "pack://application:,,,/Resources/ToastMic.png", UriKind.RelativeOrAbsolute);
            var iconImage = new BitmapImage();
            iconImage.BeginInit();
            iconImage.UriSource = iconUri;
            iconImage.CacheOption = BitmapCacheOption.OnLoad;
            iconImage.EndInit();
            // Freezing lets the dispatcher thread that later builds the toast use this bitmap,
            // even when ShowToast is called from another thread. OnLoad makes the image load fully
            // during EndInit.
            if (iconImage.CanFreeze) iconImage.Freeze();

            ExceptionLogger.Log($"[MSG-DIAG] ShowToast '{message}' mode={clsHelper.defaultMode} isDisplaying={isDisplaying} queue={toastQueue.Count}", null, clsHelper.MessageDisplayLevel.Info);
            lock (queueLock)
            {
                toastQueue.Enqueue((message, iconImage, durationSeconds, level));
                if (!isDisplaying)
                {
                    isDisplaying = true;
                    // DisplayNextToast runs synchronously up to its first await, so its first
                    // dequeue happens inside this lock. The inner lock does not block because
                    // Monitor locks are reentrant on the same thread.
                    DisplayNextToast();
                }
            }
        }
        private static async void DisplayNextToast()
        {
            while (true)
            {
                (string message, System.Windows.Media.ImageSource icon, int durationSeconds, clsHelper.MessageDisplayLevel level) toast;
                lock (queueLock)
                {
                    // The flag is cleared in the same locked block as the empty check. A ShowToast
                    // that enqueues right afterwards therefore sees the flag as false and starts a
                    // new loop, instead of leaving its toast unshown.
                    if (toastQueue.Count == 0)
                    {
                        isDisplaying = false;
                        break;
                    }
                    toast = toastQueue.Dequeue();
                }

                // The loop awaits only the creation of the window here, then a fixed delay of the
                // duration plus 200 ms, for example 5200 ms for a 5-second toast. It does not wait
                // for a hovered toast to close, so the next toast can appear while that one is
                // still open.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var toastControl = new ucToastMessage
                    {
                        Message = toast.message,
                        Icon = toast.icon
                    };
                    // Only Error-level toasts show the report button.
                    toastControl.btnReportError.Visibility = toast.level == clsHelper.MessageDisplayLevel.Error ? Visibility.Visible : Visibility.Collapsed;


                    // With ShowActivated false, showing the toast does not take focus from the
                    // currently active window. SizeToContent makes ActualWidth and ActualHeight
                    // follow the toast's content.
                    var toastWindow = new Window
                    {
                        WindowStyle = WindowStyle.None,
                        AllowsTransparency = true,
                        Background = System.Windows.Media.Brushes.Transparent,
                        ShowInTaskbar = false,
                        ShowActivated = false,
                        Topmost = true,
                        Content = toastControl,
                        SizeToContent = SizeToContent.WidthAndHeight
                    };
                    toastWindow.Loaded += (s, e) =>
                    {
                        toastWindow.UpdateLayout(); // Waits until the visual size is computed

                        var mousePosition = WinForms.Control.MousePosition;
                        double scale = ScreenDpiHelper.GetScaleFactor(ScreenDpiHelper.MonitorFromPoint(
                            new ScreenDpiHelper.POINT(mousePosition.X, mousePosition.Y),
                            2));
                        Rectangle workingArea = WinForms.Screen.FromPoint(mousePosition).WorkingArea;
                        // Screen reports the working area in physical pixels, so it is divided by
                        // the monitor scale before WPF sizes are subtracted. For example, at 144
                        // DPI the scale is 1.5, a Right of 2880 becomes 1920, and a 300-wide toast
                        // gets Left = 1920 - 300 - 20 = 1600.
                        toastWindow.Left = (workingArea.Right / scale) - toastWindow.ActualWidth - 20;
                        toastWindow.Top = (workingArea.Bottom / scale) - toastWindow.ActualHeight - 20;
                    };
                    toastWindow.SizeChanged += (s, e) =>
                    {
                        // SizeChanged can fire before layout has produced a size. Positioning with
                        // a zero size would ignore the toast's real dimensions, so the handler
                        // waits for a real size.
                        if (toastWindow.ActualWidth <= 0 || toastWindow.ActualHeight <= 0) return; // not rendered yet

                        var mousePosition = WinForms.Control.MousePosition;
                        double scale = ScreenDpiHelper.GetScaleFactor(ScreenDpiHelper.MonitorFromPoint(
                            new ScreenDpiHelper.POINT(mousePosition.X, mousePosition.Y),
                            2));

                        var currentScreen = WinForms.Screen.FromPoint(mousePosition);
                        Rectangle workingArea = currentScreen.WorkingArea;

                        // Repeats the placement done on Loaded, so the toast stays anchored to the
                        // corner whenever its content changes size.
                        toastWindow.Left = (workingArea.Right / scale) - toastWindow.ActualWidth - 20;
                        toastWindow.Top = (workingArea.Bottom / scale) - toastWindow.ActualHeight - 20;
                        ExceptionLogger.Log($"[MSG-DIAG] toast positioned L={toastWindow.Left:F0} T={toastWindow.Top:F0} W={toastWindow.ActualWidth:F0} H={toastWindow.ActualHeight:F0} vis={toastWindow.IsVisible} topmost={toastWindow.Topmost} | screen='{currentScreen.DeviceName}' primary={currentScreen.Primary} bounds={currentScreen.Bounds.Width}x{currentScreen.Bounds.Height}@({currentScreen.Bounds.X},{currentScreen.Bounds.Y}) workArea={workingArea.Width}x{workingArea.Height} scale={scale:F2} mouse=({mousePosition.X},{mousePosition.Y})", null, clsHelper.MessageDisplayLevel.Info);
                    };

                    toastWindow.Show();
                    // Runs right after Show and pulls the window back inside the work area if the
                    // corner placement left any edge outside it.
                    EnsureWindowWithinScreen(toastWindow);

                    // Close after toast.durationSeconds, unless hovered
                    Task.Run(async () =>
                    {
                        // Hover is checked only after the full duration has passed. A zero
                        // duration closes the toast on the first check unless the mouse is already
                        // over it.
                        await Task.Delay(toast.durationSeconds * 1000);

                        while (true)
                        {
                            bool hovered = false;
                            try
                            {
                                // IsMouseOver must be read on the window's dispatcher thread,
                                // hence the synchronous Invoke from this pool thread. The check
                                // repeats every 400 ms for as long as the mouse stays over the
                                // toast.
                                toastWindow.Dispatcher.Invoke(() =>
                                {
                                    hovered = toastControl.IsMouseOver;
                                });
                            }
                            catch
                            {
                                break; // Dispatcher or window is gone
                            }

                            if (!hovered)
                                break;

                            await Task.Delay(400);
                        }

                        toastWindow.Dispatcher.Invoke(() =>
                        {
                            toastWindow.Close();
                            // While the setup wizard flag is set, the toast closes without
                            // bringing any record window forward.
                            if (clsHelper.isSetupWizardOpen)
                                return;

                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                // Only the first open frmRecord window is raised. If none is open,
                                // nothing happens.
                                var recordWin = Application.Current.Windows.OfType<frmRecord>().FirstOrDefault();
                                if (recordWin != null)
                                {
                                    recordWin.Topmost = true; // Force on top
                                    recordWin.Show();
                                }
                            }));
                        });
                    });
                });

                // Wait for toast to complete (duration + small delay)
                await Task.Delay(toast.durationSeconds * 1000 + 200);
            }
        }



        /// <summary>
        /// Clamps the window to the work area in WPF units. The right and bottom checks run before
        /// the left and top ones, so a window larger than the area ends up aligned to its left and
        /// top edges. For example, a 2000-wide window on a 1920-wide area at 0 first gets Left =
        /// -80, then 0.
        /// </summary>
        private static void EnsureWindowWithinScreen(Window window)
        {
            var mousePosition = WinForms.Control.MousePosition;
            double scale = ScreenDpiHelper.GetScaleFactor(ScreenDpiHelper.MonitorFromPoint(
                new ScreenDpiHelper.POINT(mousePosition.X, mousePosition.Y),
                2));

            Rectangle workingArea = WinForms.Screen.FromPoint(mousePosition).WorkingArea;

            // Convert to WPF units
            double screenWidth = workingArea.Width / scale;
            double screenHeight = workingArea.Height / scale;
            double screenLeft = workingArea.Left / scale;
            double screenTop = workingArea.Top / scale;

            double windowWidth = window.ActualWidth;
            double windowHeight = window.ActualHeight;

            double right = window.Left + windowWidth;
            double bottom = window.Top + windowHeight;

            // Adjust if outside bounds
            if (right > screenLeft + screenWidth)
                window.Left = screenLeft + screenWidth - windowWidth;
            if (window.Left < screenLeft)
                window.Left = screenLeft;

            if (bottom > screenTop + screenHeight)
                window.Top = screenTop + screenHeight - windowHeight;
            if (window.Top < screenTop)
                window.Top = screenTop;
        }

        private void btnReportError_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string phoneNumber = "+440000000000";
                // Message defaults to an empty string, so the fallback text is used only when
                // Message has been explicitly set to null.
                string reportMessage = Message ?? "Reporting an error from FendaNo";

                // UseShellExecute passes the chat link to the system's default handler for links.
                // The message is percent-encoded so that spaces and symbols survive in the query
                // string.
                Process.Start(new ProcessStartInfo
                {
                    FileName = $"https://wa.me/{phoneNumber}?text={Uri.EscapeDataString(reportMessage)}",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failure here raises a new Error-level toast, which itself carries the report
                // button.
                ShowToast("Failed to open WhatsApp: " + ex.Message, 5, clsHelper.MessageDisplayLevel.Error);
            }
        }

    }

    // Helper class for GetDpiForMonitor

    public static class ScreenDpiHelper
    {
        /// <summary>
        /// Sequential layout keeps X before Y, the order the native MonitorFromPoint expects when
        /// the point is passed by value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT
        {
            public int X;
            public int Y;

            public POINT(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        [DllImport("User32.dll")]
        public static extern IntPtr MonitorFromPoint([In] POINT pt, [In] uint flags);

        [DllImport("Shcore.dll")]
        static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);

        const int MDT_EFFECTIVE_DPI = 0;
        /// <summary>
        /// Callers above pass the literal 2, which equals this constant, so the nearest monitor is
        /// used when the mouse point lies on no monitor.
        /// </summary>
        public const uint MONITOR_DEFAULTTONEAREST = 2;

        public static double GetScaleFactor(IntPtr monitorHandle)
        {
            GetDpiForMonitor(monitorHandle, MDT_EFFECTIVE_DPI, out uint dpiX, out uint _);
            // Only the horizontal DPI is used. Dividing by 96 gives the scale relative to 100%, so
            // 120 DPI gives 1.25.
            return dpiX / 96.0;  // 96 DPI = 100% scaling
        }
    }
}
