/*
 * Shows a history window with two tabs: recent notification groups read from a file through
 * clsHelper, and saved notes kept in a shared clsHelper list. On load the window fills the work
 * area's height against its right edge. It reads the notification file on a thread-pool thread,
 * then stores the groups in objNotificationGroup and rebuilds the RecentNotes stack. Search text
 * filters whichever tab is selected, while switching tabs or refreshing reloads the data and shows
 * it unfiltered. Clearing all goes through a blurred confirmation overlay, and the notification
 * file is deleted when its hide animation completes. The frmRecord window is pushed back above
 * this one whenever this window is activated, clicked or closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using FendaNo.Control;
using FendaNo.Helper;
using FendaNo.Model;

namespace FendaNo
{
    public partial class frmHistoryNotificationPanel :Window
    {
        /// <summary>
        /// Alert groups read from the notification file. It is null until loading finishes and
        /// again after close, and BindRecentNotes treats null or empty as nothing to show.
        /// </summary>
        public List<AlertWindowResponseGroupModel> objNotificationGroup;
        public frmHistoryNotificationPanel()
        {
            InitializeComponent();
            Helper.ExceptionLogger.Log("History Norification list Triggers..", null, clsHelper.MessageDisplayLevel.Info);
            // Loaded and Closed are detached again in the Closed handler. The Activated and
            // PreviewMouseDown lambdas stay attached for the window's lifetime.
            this.Loaded += NotificationPanel_Loaded;
            this.Closed += FrmHistoryNotificationPanel_Closed;
            this.Activated += (_, _) => ReassertOverlayTopmost();
            this.PreviewMouseDown += (_, _) => ReassertOverlayTopmost();
        }

        /// <summary>
        /// This panel is itself a topmost overlay, so when the session panel is opened above it
        /// (which re-asserts only the *record* window) this panel would keep sitting behind it.
        /// Any time this panel gets used again (activated, or clicked -- including the one that
        /// brings it to the front in the first place) we push the session panel back above it.
        /// </summary>
        private static void ReassertOverlayTopmost()
        {
            // Only the first frmRecord in the application's window list is re-asserted. With none
            // open, the null-conditional call does nothing.
            frmRecord record = Application.Current.Windows.OfType<frmRecord>().FirstOrDefault();
            record?.ReassertTopmost();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Helper.ExceptionLogger.Log("Set the position of History Norification", null, clsHelper.MessageDisplayLevel.Info);
            
            // WorkArea excludes the taskbar. Height is capped at 1080: a 1040-tall work area gives
            // Height 1040, while a 1400-tall one gives Height 1080 with MaxHeight 1400.
            Rect workingArea = SystemParameters.WorkArea;
            this.MaxHeight = workingArea.Height;
            this.Height = Math.Min(1080, workingArea.Height);
            this.Top = workingArea.Top; 
            clsHelper.AnimatePopup(MainBorder);
        }

        private async void NotificationPanel_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Helper.ExceptionLogger.Log("Loading the Recent notes......", null, clsHelper.MessageDisplayLevel.Info);
                // Pins the window to the top right, full work-area height. For example, Width 400
                // on a 1920-wide work area gives Left 1520.
                this.Top = 0;
                this.Height = SystemParameters.WorkArea.Height;
                this.Left = SystemParameters.WorkArea.Width - this.Width;

                btnLoader.Visibility = Visibility.Visible;

                // InvokeAsync returns a DispatcherOperation wrapping the async lambda's Task. The
                // first await yields that Task and the second waits for the read and the binding,
                // so the loader stays visible until the list is built.
                await await Dispatcher.InvokeAsync(async () =>
                {
                    // The file read runs on the thread pool so the UI thread stays responsive
                    // while it runs.
                    var notifications = await Task.Run(() =>
                       clsHelper.NotificationLoadFromFile()
                    );

                    // The assignment and binding run back on the dispatcher because RecentNotes is
                    // a UI element. Binding with an empty filter shows every group, whatever text
                    // is in the search box.
                    await Dispatcher.BeginInvoke(new Action(() =>
                    {
                        objNotificationGroup = notifications;
                        BindRecentNotes("");
                    }), DispatcherPriority.Normal);

                }, DispatcherPriority.Background);

                btnLoader.Visibility = Visibility.Collapsed;
                Helper.ExceptionLogger.Log("Loaded Recent notes successfully.", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                // Exceptions from the file read or the binding come back through both awaits into
                // this catch. LogData gets the inner exception's text if there is one, otherwise
                // the message, followed by the stack trace.
                Helper.ExceptionLogger.Log("Error during loading recent notes.", ex, clsHelper.MessageDisplayLevel.Error);
                Helper.ExceptionLogger.LogData(clsHelper.defaultUserId, 
                    clsHelper.defaultDeviceType,
                    clsHelper.defaultDeviceModel,
                    "NotificationPanel_Loaded",
                    (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "Error during loading recent notes.");

            }
         }

        private void txtSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            // The literal "Search" doubles as the placeholder. Focus clears the text only when it
            // matches exactly, case-sensitively.
            if (txtSearch.Text == "Search")
            {
                txtSearch.Text = "";
            }
        }

        private void txtSearch_LostFocus(object sender, RoutedEventArgs e)
        {
            // Empty or whitespace-only text is put back to the placeholder, which
            // SearchBox_TextChanged maps to an empty filter.
            if (string.IsNullOrWhiteSpace(txtSearch.Text))
            {
                txtSearch.Text = "Search";
            }
        }

        void LoadRecentNotes()
        {
            // Reads synchronously on the calling thread and replaces the whole list, unlike the
            // Task.Run path used on load.
            objNotificationGroup = clsHelper.NotificationLoadFromFile();
        }

        /// <summary>
        /// Rebuilds RecentNotes from scratch on every call, so earlier panels and separators never
        /// accumulate.
        /// </summary>
        void BindRecentNotes(string searchText)
        {
            // Clear existing notifications
            RecentNotes.Children.Clear();

            if (objNotificationGroup == null || objNotificationGroup.Count == 0)
                return;

            // Blank search text reuses the full list. Otherwise a group is kept if any of its
            // alerts has RefineText containing the text, ignoring case. Searching "meet" keeps a
            // group with an alert "Team Meeting" and drops a group whose alerts all have empty
            // RefineText.
            var filteredNotifications = string.IsNullOrWhiteSpace(searchText)
           ? objNotificationGroup
           : objNotificationGroup.Where(group =>
        group.objAlertList.Any(alert =>
          !string.IsNullOrEmpty(alert.RefineText) &&
          alert.RefineText.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0
       )).ToList();

            // Indexing lets the loop tell the last item apart: three groups produce three panels
            // and two separators, five children in all.
            for (int i = 0; i < filteredNotifications.Count; i++)
            {
                var notificationGroup = filteredNotifications[i];

                // Create and add notification panel control
                var customPanel = new NotificationPanel(notificationGroup.UniqueGUID, notificationGroup.objAlertList)
                {
                    Margin = new Thickness(15)
                };
                RecentNotes.Children.Add(customPanel);

                // Add separator except for the last notification
                if (i < filteredNotifications.Count - 1)
                {
                    Border separator = new Border
                    {
                        Height = 2,
                        Background = Brushes.Gray,
                        Margin = new Thickness(20, 0, 20, 0)
                    };
                    RecentNotes.Children.Add(separator);
                }
            }
        }

        async Task LoadSavedNotes()
        {
            // The result is stored in the shared clsHelper.objSavedNotesModelList, so
            // BindSavedNotes shows whatever was last loaded there.
            clsHelper.objSavedNotesModelList = await clsHelper.LoadSavedNotes();
        }

        void BindSavedNotes(string searchText)
        {
           
            SavedNotes.Children.Clear();

            // Matching lowercases both sides, and a note with null NoteDesc is excluded by the ??
            // false. Unlike recent notes, every note is followed by a separator, the last
            // included, so two notes give four children.
            var filteredNotes = string.IsNullOrWhiteSpace(searchText)
        ? clsHelper.objSavedNotesModelList.ToList()
        : clsHelper.objSavedNotesModelList.Where(note => note.NoteDesc?.ToLower().Contains(searchText.ToLower()) ?? false).ToList();

            foreach (var savedNote in filteredNotes)
            {
                var customPanel = new ucSavedNotes(savedNote);
                SavedNotes.Children.Add(customPanel);
                Border separator = new Border
                {
                    Height = 2,
                    Background = Brushes.Gray,
                    Margin = new Thickness(20, 0, 20, 0)
                };
                SavedNotes.Children.Add(separator);
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The XAML sets the "Search" text, so this fires inside InitializeComponent before
            // tabControl exists; the Loaded handler binds the list itself.
            if (!IsLoaded) return;
            // Mapping the placeholder to an empty filter shows everything. Only the selected tab
            // is rebound, and index 0 is the recent-notes tab.
            string searchText = txtSearch.Text == "Search" ? "" : txtSearch.Text;

            if (tabControl.SelectedIndex == 0)
            {
                BindRecentNotes(searchText);
            }
            else
            {
                BindSavedNotes(searchText);
            }
        }

        private async void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event, so it can bubble up from selectors nested inside
            // the tabs. The cast on e.Source means only changes raised by a TabControl reload
            // anything.
            var tabControl = e.Source as TabControl;
            if (tabControl?.SelectedItem is TabItem selectedTab)
            {
                // Check if the selected tab is the ucRecentNotes
                if (selectedTab.Name == "tabRecentNotes")
                {
                    // Each switch to this tab re-reads the file synchronously and binds
                    // unfiltered, whatever text is in txtSearch.
                    LoadRecentNotes();
                    BindRecentNotes("");
                }

                // Check if the selected tab is the ucSavedNotes
                if (selectedTab.Name == "tabSavedNotes")
                {
                    // Awaited before binding so BindSavedNotes reads the freshly loaded shared
                    // list.
                    await LoadSavedNotes();
                    BindSavedNotes("");
                }
            }
        }

        private void FrmHistoryNotificationPanel_Closed(object sender, EventArgs e)
        {
            this.Loaded -= NotificationPanel_Loaded;
            this.Closed -= FrmHistoryNotificationPanel_Closed;
            // Empties and drops the groups and removes every child control before frmRecord is set
            // back to always-on-top.
            objNotificationGroup?.Clear();
            objNotificationGroup = null;
            RecentNotes.Children.Clear();
            SavedNotes.Children.Clear();
            Application.Current.Windows.OfType<frmRecord>().FirstOrDefault()?.SetWindowAlwaysOnTop();
        }

        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Closing runs the Closed handler, which also calls SetWindowAlwaysOnTop on frmRecord.
            // The call below repeats it once the close has returned.
            this.Close();
            frmRecord rec = Application.Current.Windows.OfType<frmRecord>().FirstOrDefault();
            if (rec != null)
            {
                rec.SetWindowAlwaysOnTop();
            }
            Helper.ExceptionLogger.Log("History notification panel closed successfully.", null, clsHelper.MessageDisplayLevel.Info);
        }

        private void Refresh_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Helper.ExceptionLogger.Log("History notification panel started to refresh the recent notes....", null, clsHelper.MessageDisplayLevel.Info);
            // Refresh always re-reads and binds recent notes unfiltered, whichever tab is selected
            // and whatever the search box holds.
            LoadRecentNotes();
            BindRecentNotes("");
            Helper.ExceptionLogger.Log("History notification panel refresh recent notes successfully.", null, clsHelper.MessageDisplayLevel.Info);

        }

        private void PromptItem_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            // The tooltip is built when it first tries to open, and its text is chosen from the
            // element's Tag. An unknown Tag yields empty text and no tooltip. Each opening
            // replaces the element's tooltip with a new instance.
            if (sender is FrameworkElement element && element.Tag is string toolTipTag)
            {
                string toolTipText = "";
                switch (toolTipTag)
                {
                    case "Refresh":
                        toolTipText = "Refresh Prompt";
                        break;
                    case "Close":
                        toolTipText = "Close";
                        break;
                    case "ClearAll":
                        toolTipText = "ClearAll";
                        break;
                  
                }

                if (!string.IsNullOrEmpty(toolTipText))
                {
                    // Create a new ToolTip
                    var toolTip = new ToolTip
                    {
                        Content = toolTipText,
                        Style = (System.Windows.Style)Application.Current.FindResource("CustomTooltipStyle"),
                        Placement = PlacementMode.Custom,
                        FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("PoppinsRegular"),
                        FontWeight = FontWeights.Regular,
                        FontSize = 12
                    };

                    // Set it as the ToolTip for the element
                    ToolTipService.SetToolTip(element, toolTip);

                    // Enables tooltip on hover
                    ToolTipService.SetInitialShowDelay(element, 0); // Fast tooltip response
                    ToolTipService.SetBetweenShowDelay(element, 0);
                    ToolTipService.SetHasDropShadow(element, true);
                    // Set custom tooltip placement
                    toolTip.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                    {
                        Point elementPosition = element.PointToScreen(new Point(0, 0));
                        // Offsets are relative to the target and centre the popup horizontally. A
                        // 24-wide target with an 80-wide popup gives x = -28. Above uses y =
                        // -popupHeight - 5, and below uses targetHeight + 5.
                        Point topPosition = new Point((targetSize.Width - popupSize.Width) / 2, -popupSize.Height - 5);
                        Point bottomPosition = new Point((targetSize.Width - popupSize.Width) / 2, targetSize.Height + 5);

                        // The tooltip goes above only if that leaves more than 10 units above the
                        // screen top. An element at screen Y 30 with a 40-tall popup gives -20, so
                        // it is shown below.
                        bool isAbove = (elementPosition.Y - popupSize.Height - 10 > 0);
                        // The pointer polygons are looked up in the tooltip's template on a later
                        // dispatcher pass. If either is missing, nothing changes. A tooltip above
                        // shows its bottom pointer, and one below shows its top pointer.
                        toolTip.Dispatcher.BeginInvoke(() => {
                            if (toolTip.Template.FindName("TopPointer", toolTip) is Polygon topPointer &&
                                    toolTip.Template.FindName("BottomPointer", toolTip) is Polygon bottomPointer)
                            {
                                topPointer.Visibility = isAbove ? Visibility.Collapsed : Visibility.Visible;
                                bottomPointer.Visibility = isAbove ? Visibility.Visible : Visibility.Collapsed;
                            }
                        });

                        return new[] { new CustomPopupPlacement(isAbove ? topPosition : bottomPosition, PopupPrimaryAxis.Horizontal) };
                    };
                }
            }
        }

        private void ClearSearch_Click(object sender, MouseButtonEventArgs e)
        {
            Helper.ExceptionLogger.Log("Started to delete all the recent notes.....", null, clsHelper.MessageDisplayLevel.Info);
            // The guard counts the rendered children. If a search has filtered every group out,
            // this reports no notifications even though the file still holds some.
            if (RecentNotes == null || RecentNotes.Children.Count == 0)
            {
                Helper.ExceptionLogger.Log("No notification found.", null, clsHelper.MessageDisplayLevel.Warning);
                clsHelper.ShowMessage("No notification found.", clsHelper.MessageDisplayLevel.Warning, 5);
                return;
            }
            

            // Blurs the panel behind the overlay. The opacity, scale and offset set below are the
            // starting pose, reset before the storyboard begins so every showing starts the same
            // way.
            MainBorder.Effect = new BlurEffect { Radius = 8 };

            // Show confirmation panel with animation
            ConfirmationOverlay.Visibility = Visibility.Visible;
            ConfirmationOverlay.Opacity = 0;
            ScaleTransform.ScaleX = 0.7;
            ScaleTransform.ScaleY = 0.7;
            TranslateTransform.Y = 50;

            ((Storyboard)FindResource("ShowConfirmationStoryboard")).Begin();
        }

        private void ConfirmDelete_Click(object sender, RoutedEventArgs e)
        {
            Storyboard storyboard = (Storyboard)FindResource("HideConfirmationStoryboard");

            // The handler detaches itself because the storyboard is a shared resource. Without
            // this, each confirmation would add another handler, and the deletion would run again
            // on later hides.
            EventHandler onCompleted = null;
            onCompleted = (_, _) =>
            {
                storyboard.Completed -= onCompleted;
                TabItem tabItem = tabControl.SelectedItem as TabItem;
               // Deletion runs only after the hide animation completes, and only when the
               // recent-notes tab is selected.
               if (tabItem != null && tabItem.Name == "tabRecentNotes")
                {
                    if (RecentNotes.Children.Count == 0)
                    {
                        return;
                    }
                    try
                    {
                        RecentNotes.Children.Clear();
                        objNotificationGroup?.Clear();

                        // Deleting the file makes the clearing last: LoadRecentNotes and the
                        // Loaded handler read from this same path.
                        if (File.Exists(clsHelper.filePathNotification))
                        {
                            File.Delete(clsHelper.filePathNotification);

                        }

                        ConfirmationOverlay.Visibility = Visibility.Collapsed;
                        MainBorder.Effect = null;
                        Helper.ExceptionLogger.Log("History notification panel Delete all the recent notes successfully", null, clsHelper.MessageDisplayLevel.Info);

                    }
                    catch (Exception ex)
                    {
                        // The user-facing message appends ex.Message directly after the fixed
                        // text.
                        clsHelper.ShowMessage("Sorry, we could not delete at this time. Try again later!" + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                        Helper.ExceptionLogger.Log("Sorry, we could not delete at this time. Try again later!", ex, clsHelper.MessageDisplayLevel.Error);
                        Helper.ExceptionLogger.LogData(clsHelper.defaultUserId,
                        clsHelper.defaultDeviceType,
                        clsHelper.defaultDeviceModel,
                        "HistoryNotificationPanel_ConfirmDelete_Click",
                                (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An error occurred while delete the notification history");

                    }
                }
            };
            storyboard.Completed += onCompleted;

            storyboard.Begin();
        }

        private void CancelDelete_Click(object sender, RoutedEventArgs e)
        {
            Storyboard storyboard = (Storyboard)FindResource("HideConfirmationStoryboard");

            storyboard.Completed += (_, _) =>
            {
                ConfirmationOverlay.Visibility = Visibility.Collapsed;
                MainBorder.Effect = null;
            };
            storyboard.Begin();
            Helper.ExceptionLogger.Log("History notification panel cancel to delete the recent notes.", null, clsHelper.MessageDisplayLevel.Info);

        }

        private void ConfirmationOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Get the clicked element
            DependencyObject clickedElement = e.OriginalSource as DependencyObject;

            // If the clicked element is NOT inside the confirmation panel, close it
            if (!IsClickInsideConfirmationPanel(clickedElement))
            {
                // A click on the backdrop outside ConfirmationPanel dismisses the overlay with the
                // hide animation. Clicks inside the panel are left to reach its buttons.
                Storyboard storyboard = (Storyboard)FindResource("HideConfirmationStoryboard");

                storyboard.Completed += (_, _) =>
                {
                    ConfirmationOverlay.Visibility = Visibility.Collapsed;
                    MainBorder.Effect = null;
                    Helper.ExceptionLogger.Log("History notification panel close the delete panel", null, clsHelper.MessageDisplayLevel.Info);

                };
                storyboard.Begin();
            }
        }

        private bool IsClickInsideConfirmationPanel(DependencyObject clickedElement)
        {
            // Walks the visual parents from the clicked element up to the root and returns true if
            // ConfirmationPanel is that element or one of its ancestors. A null or
            // non-DependencyObject source gives false.
            while (clickedElement != null)
            {
                if (clickedElement == ConfirmationPanel)
                    return true;

                // Traverse up the visual tree
                clickedElement = VisualTreeHelper.GetParent(clickedElement);
                MainBorder.Effect = null;
            }
            return false;
        }
    }
}
