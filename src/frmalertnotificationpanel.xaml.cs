/*
 * Hosts AlertWindow controls in a window anchored to the bottom-right of the work area. The window
 * grows with its visible content and closes itself once nothing visible remains. AddAlert and the
 * Loaded handler both go through UpdateSizeAndPosition, which queues its measuring on the
 * dispatcher. The close button and an empty list both end in the Closed handler, which persists
 * each alert, clears the list and asks the first open frmRecord window to reapply its
 * always-on-top state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Concurrent;
using FendaNo.Control;
using System.Windows.Threading;
using System.IO;
using System.Media;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.Windows.Shapes;
using System.Net.Http.Headers;
using Path = System.IO.Path;


namespace FendaNo
{
    public partial class AlertNotificationPanel : Window
    {
        public AlertNotificationPanel()
        {
            InitializeComponent();
            var workingArea = SystemParameters.WorkArea;
            // Initial placement uses the window's declared size and sits flush in the corner;
            // UpdateSizeAndPosition later resizes it and adds a 10-unit inset.
            this.Left = workingArea.Right - this.Width;
            this.Top = workingArea.Bottom - this.Height;

            // Resize and reposition once the window is fully loaded
            this.Loaded += Window_Loaded;
            this.Closed += AlertNotificationPanel_Closed; // Hook up the Closed event
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateSizeAndPosition();
        }

        private void btnCloseNotifications_Click(object sender, RoutedEventArgs e)
        {
            // This will trigger the 'Closed' event, which will be caught by AlertNotificationPanel_Closed for cleanup.
            this.Close();
            var mainWindow = Application.Current.Windows.OfType<frmRecord>().FirstOrDefault();
            
            if (mainWindow != null)
            {
                // Background priority lets the close finish before the main window reapplies its
                // always-on-top state.
                mainWindow.Dispatcher.BeginInvoke(new Action(() => mainWindow.SetWindowAlwaysOnTop()), DispatcherPriority.Background);
            }
        }

        public void AddAlert(FendaNo.Control.AlertWindow alertControl)
        {
            // Directly add the AlertWindow to the UI panel
            AlertList.Children.Add(alertControl);
            UpdateSizeAndPosition();
        }

        public void UpdateSizeAndPosition()
        {
            // Queued so the measuring runs after pending dispatcher work, such as a child added
            // just before.
            Dispatcher.InvokeAsync(() =>
            {
                double totalContentHeight = 0;
                foreach (var child in AlertList.Children)
                {
                    if (child is FrameworkElement element && element.Visibility == Visibility.Visible)
                    {
                        // Each visible child is measured at the window width with unbounded
                        // height, so DesiredSize gives its full height; hidden or collapsed
                        // children add nothing.
                        element.Measure(new Size(this.Width, double.PositiveInfinity));
                        totalContentHeight += element.DesiredSize.Height + element.Margin.Bottom;
                    }
                }
                // Zero means no visible alerts remain, so the window closes and the Closed handler
                // does the cleanup.
                if (totalContentHeight == 0)
                {
                    this.Close();
                    var mainWindow = Application.Current.Windows.OfType<frmRecord>().FirstOrDefault();
                    if (mainWindow != null)
                    {
                        // Called directly here because this code is already running on the
                        // dispatcher.
                        mainWindow.SetWindowAlwaysOnTop();
                    }
                    return;
                }
                btnCloseNotifications.Measure(new Size(this.Width, double.PositiveInfinity));
                double buttonHeight = btnCloseNotifications.DesiredSize.Height + btnCloseNotifications.Margin.Top + btnCloseNotifications.Margin.Bottom;
                double screenHeight = SystemParameters.WorkArea.Height;
                double screenWidth = SystemParameters.WorkArea.Width;
                double borderPaddingMargins = 45;
                // Content 300, button 40 and the fixed 45 give an ideal height of 385; with a
                // work-area height of 1040 the cap is 1020, so Height is 385 and Top is 1040 - 385
                // - 10 = 645.
                double idealHeight = totalContentHeight + buttonHeight + borderPaddingMargins;
                double maxAllowedHeight = screenHeight - 20;
                double newHeight = Math.Min(idealHeight, maxAllowedHeight);
                this.Height = newHeight;
                this.Left = screenWidth - this.Width - 10;
                this.Top = screenHeight - newHeight - 10;
                if (idealHeight <= maxAllowedHeight)
                {
                    // When everything fits, the scroll viewer's cap is cleared so it takes its
                    // content's height.
                    AlertScrollViewer.ClearValue(ScrollViewer.MaxHeightProperty);
                }
                else
                {
                    // When the content overflows, the scroll viewer is capped to leave room for
                    // the button; ideal 1200 against a cap of 1020 with a 40 button gives 970, and
                    // Math.Max stops the value going negative.
                    double scrollViewerMaxHeight = newHeight - buttonHeight - 10;
                    AlertScrollViewer.MaxHeight = Math.Max(0, scrollViewerMaxHeight);
                }
            });
        }

        private void AlertNotificationPanel_Closed(object sender, EventArgs e)
        {
            // Crucial: Unsubscribe from events to break references and prevent memory leaks
            this.Loaded -= Window_Loaded;
            this.Closed -= AlertNotificationPanel_Closed;

            // Call PersistToHistory for all alerts before clearing the UI
            foreach (var alert in AlertList.Children.OfType<FendaNo.Control.AlertWindow>())
            {
                try
                {
                    // A failure in one alert is swallowed so the other alerts are still persisted
                    // and the close completes.
                    alert.PersistToHistory();
                }
                catch
                {
                    // Ignore failures so they don't prevent closing
                }
            }

            // Cleared only after persisting, because persisting reads from these controls.
            AlertList.Children.Clear();

            var mainWindow = Application.Current.Windows.OfType<frmRecord>().FirstOrDefault();
            if (mainWindow != null)
            {
                mainWindow.Dispatcher.BeginInvoke(new Action(() => mainWindow.SetWindowAlwaysOnTop()), DispatcherPriority.Background);
            }

            // Give the garbage collector a strong hint to clean up, especially after clearing a large collection
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
