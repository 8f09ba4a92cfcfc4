/*
 * Shows one transcription result as a paged popup card that holds the raw transcript plus each
 * refined version, and lets the user re-run saved prompts or a typed one-off prompt through a
 * server API. ShowAlert seeds the entry list, adds the card to a shared AlertNotificationPanel
 * window and then reasserts the z-order of that panel and the recorder window. Two timers fade the
 * card in, count down and close it, and they pause while the cursor is over it. responseText and
 * resultIdx are the shared state that DisplayCurrentText renders. SaveNotificationToJson writes
 * that list into a history file under AlertGUID when the card is shown and when it is closed.
 */
using System.Windows.Threading;
using FendaNo.Helper;
using FendaNo.Model;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Text.Json;
using static FendaNo.clsHelper;

namespace FendaNo.Control
{
    /// <summary>
    /// Interaction logic for AlertWindow.xaml
    /// </summary>
    public partial class AlertWindow : UserControl
    {
        /// <summary>
        /// Entries paged through by the arrows. Each ShowAlert branch that adds entries puts the
        /// raw transcript first, typed "Transcribe Text", and refinements follow.
        /// SaveNotificationToJson assigns this same list object to the history group.
        /// </summary>
        private List<AlertWindowResponseModel> responseText;
        /// <summary>
        /// Index of the entry on screen. DisplayCurrentText ignores values outside 0..Count-1, and
        /// the arrow handlers keep the index inside that range.
        /// </summary>
        private int resultIdx;
        /// <summary>
        /// Only TranscribeAndPasteOneOff1 assigns this field, and its token is passed to that
        /// request.
        /// </summary>
        CancellationTokenSource? cts;    

        /// <summary>
        /// Set once per instance in the constructor. SaveNotificationToJson and TranscribeAndPaste
        /// find this card's history group by this value, so repeated saves update one group instead
        /// of adding new ones.
        /// </summary>
        public string AlertGUID { get; private set; }
        /// <summary>
        /// Raw transcript passed to ShowAlert. It is shown for transcript entries, copied by the
        /// copy-original button, and used as the default input text for refinements.
        /// </summary>
        private string strOrgText = "";

        /// <summary>
        /// mouseCheckTimer polls the cursor position and timer1 drives the fade, countdown and
        /// close phases. Both stay null when auto-close is not enabled.
        /// </summary>
        DispatcherTimer? mouseCheckTimer, timer1;

        public AlertWindow()
        {
            InitializeComponent();
          

            AlertGUID = Guid.NewGuid().ToString(); // use when display widow from history.
            responseText = new List<AlertWindowResponseModel>();
            // Timers are created only for a positive auto-close setting. With 0 or less the card
            // gets no fade-in and never closes itself, and the hover check never runs, so only the
            // close button or other code removes it.
            if (defaultAutoCloseAlertWindow > 0)
            {
                mouseCheckTimer = new DispatcherTimer();
                mouseCheckTimer.Interval = TimeSpan.FromMilliseconds(500);
                mouseCheckTimer.Tick += MouseCheckTimer_Tick;
                mouseCheckTimer.Start();

                timer1 = new DispatcherTimer();
                timer1.Interval = TimeSpan.FromMilliseconds(100);
                timer1.Tick += timer1_Tick;
                timer1.Start();

                // Stops and detaches both timers when the card leaves the visual tree, so their
                // ticks no longer run against a removed control.
                this.Unloaded += (s, e) =>
                {
                    if (mouseCheckTimer is not null)
                    {
                        mouseCheckTimer.Stop();
                        mouseCheckTimer.Tick -= MouseCheckTimer_Tick;
                    }
                    if (timer1 is not null)
                    {
                        timer1.Stop();
                        timer1.Tick -= timer1_Tick;
                    }
                };
            }
        }

        /// <summary>
        /// Current phase of the timer1 state machine: start fades the card in, wait counts down
        /// whole seconds, and close removes the card.
        /// </summary>
        private AlertAction action;
        /// <summary>
        /// Seconds left in the wait phase. It is reloaded from the auto-close setting each time the
        /// fade-in finishes.
        /// </summary>
        private int waitCounter;
        /// <summary>
        /// Example with the setting at 5: once Opacity reaches 1, ticks come every second and count
        /// 5 down to 0 over five ticks. The sixth tick switches to close with a 5 s interval, so
        /// CloseAlert runs about 11 s after the fade ends, unless hovering pauses the timer.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {

            switch (action)
            {
                case AlertAction.start:
                    // During the fade, ticks run every 10 ms and each one raises Opacity by 0.1
                    // until it reaches 1. The phase then switches to wait with one-second ticks.
                    timer1.Interval = TimeSpan.FromMilliseconds(10);
                    if (Opacity < 1)
                    {
                        Opacity += 0.1;
                    }
                    else
                    {
                        action = AlertAction.wait;
                        waitCounter = defaultAutoCloseAlertWindow;
                        timer1.Interval = TimeSpan.FromSeconds(1);
                    }
                    break;
                case AlertAction.wait:

                    if (waitCounter > 0)
                    {
                        waitCounter--;
                    }
                    else
                    {
                        // The setting is read again here. If it has changed to 0, the phase stays
                        // wait with the counter at 0, so every later tick does nothing and the
                        // card stays open.
                        if (defaultAutoCloseAlertWindow != 0) // if 0 then Alert will be persistent.
                        {
                            action = AlertAction.close;
                            // The close-phase interval equals the setting in seconds, so the next
                            // tick, and with it CloseAlert, comes after that extra delay.
                            timer1.Interval = TimeSpan.FromSeconds(defaultAutoCloseAlertWindow);
                        }
                    }
                    break;
                case AlertAction.close:
                    CloseAlert();
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Pauses timer1 while the cursor is over the card and resumes it when the cursor leaves.
        /// This tick runs every 500 ms.
        /// </summary>
        private void MouseCheckTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // PointToScreen needs the control to be attached to a presentation source, so
                // polling stops once the card is unloaded, hidden or detached. Only the
                // constructor calls Start, so nothing in this class restarts the polling
                // afterwards.
                if (!this.IsLoaded || !this.IsVisible || PresentationSource.FromVisual(this) == null)
                {
                    mouseCheckTimer.Stop();
                    return;
                }
                // The cursor position comes from WinForms in screen pixels. It is compared with
                // the card's corners, which PointToScreen also converts to screen device
                // coordinates.
                System.Drawing.Point mousePositionInScreen = System.Windows.Forms.Control.MousePosition;
                Point mousePositionInControl = new Point(mousePositionInScreen.X, mousePositionInScreen.Y);
                Point controlTopLeft = this.PointToScreen(new Point(0, 0));
                Point controlBottomRight = this.PointToScreen(new Point(this.ActualWidth, this.ActualHeight));
                Rect controlBounds = new Rect(controlTopLeft, controlBottomRight);
                // Hovering stops timer1 entirely. When the cursor leaves, Start begins a fresh
                // interval, so a card in the close phase waits its full close delay again.
                if (controlBounds.Contains(mousePositionInControl))
                {
                    timer1.Stop(); // Control animation
                    return;
                }
                else
                {
                    if (!timer1.IsEnabled)
                    {
                        timer1.Start();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds the entries for one recording result, selects the newest one and shows the card. A
        /// promptid already present only reselects that entry and skips all of the work below.
        /// </summary>
        public void ShowAlert(int promptid, string prompttype, string prompttext, string result, string orgtext, bool pasted = false)
        {
            // The stored transcript is replaced even when the prompt is already listed, so
            // transcript entries then show the new text.
            strOrgText = orgtext;

            // A duplicate promptid returns before the history save, the clipboard notice, panel
            // placement and the z-order pass.
            var existingEntry = responseText.FirstOrDefault(x => x.PromptID == promptid);
            if (existingEntry == null)
            {
                // A "Transcript Only" result produces a single entry typed "Transcribe Text" whose
                // RefineText is the transcript. DisplayCurrentText then greys out its refine icon.
                if (prompttype == "Transcript Only")
                {
                    responseText.Add(new AlertWindowResponseModel
                    {
                        PromptID = promptid,
                        PromptType = "Transcribe Text",
                        PromptText = prompttext.Replace("&", "&&"),
                        RefineText = orgtext,
                        GPTModel = defaultPromptModel,
                        CreatedDateTime = DateTime.Now.ToString("yyyy-MMM-dd hh:mm tt")
                    });
                }
                else
                {
                    // Otherwise two entries are added: the transcript with PromptID 0, then the
                    // result. Example: promptid 7 of type "Fix Grammar" on a new card gives [0
                    // Transcribe Text, 7 Fix Grammar].
                    responseText.Add(new AlertWindowResponseModel
                    {
                        PromptID = 0,
                        PromptType = "Transcribe Text",
                        PromptText = prompttext.Replace("&", "&&"),
                        RefineText = orgtext,
                        GPTModel = defaultPromptModel,
                        CreatedDateTime = DateTime.Now.ToString("yyyy-MMM-dd hh:mm tt")
                    });
                    responseText.Add(new AlertWindowResponseModel
                    {
                        PromptID = promptid,
                        PromptType = prompttype.Replace("&", "&&"),
                        PromptText = prompttext,
                        RefineText = result,
                        GPTModel = defaultPromptModel,
                        CreatedDateTime = DateTime.Now.ToString("yyyy-MMM-dd hh:mm tt")
                    });
                }
            }
            else
            {
                resultIdx = responseText.IndexOf(existingEntry);
                DisplayCurrentText();
                return;
            }
            // Selects the last entry added. In the two-entry case resultIdx becomes 1 and the
            // count label reads "2 of 2".
            resultIdx = responseText.Count - 1;

            DisplayCurrentText();

            // Shown only when the text was not pasted and defaultMode is not "Off". This method
            // copies nothing itself; the message reports a copy done by the caller.
            if (!pasted && defaultMode != "Off")
                ShowMessage("Result copied to the clipboard!", MessageDisplayLevel.Warning, 5);

            // The card is placed on screen only when alerts are enabled and this result did not
            // come from a quick recording. Both paths save to history first.
            if (defaultShowAlertWindow && !clsHelper._IsQuickRecording)
            {
                SaveNotificationToJson();

                // All cards share one AlertNotificationPanel window. The first existing one is
                // reused, and a new one is created only when none is open.
                var existingAlertNotificationPanel = Application.Current.Windows
                    .OfType<AlertNotificationPanel>()
                    .FirstOrDefault();

                if (existingAlertNotificationPanel == null)
                {
                    // The new panel has no border, stays topmost, and is shown without being
                    // activated, so the window the user is working in is not activated by it.
                    AlertNotificationPanel AlertPanel = new AlertNotificationPanel
                    {
                        WindowStartupLocation = WindowStartupLocation.Manual,
                        Topmost = true,
                        WindowStyle = WindowStyle.None,
                        ShowActivated = false,
                        Focusable = false
                    };
                    // Places the panel at the bottom-right of the primary screen with a 5-unit
                    // margin. Example: a 1920×1080 screen and a 400×300 panel give Left 1515 and
                    // Top 775.
                    var mainScreenWidth = SystemParameters.PrimaryScreenWidth;
                    var mainScreenHeight = SystemParameters.PrimaryScreenHeight;
                    AlertPanel.Left = mainScreenWidth - AlertPanel.Width - 5;
                    AlertPanel.Top = mainScreenHeight - AlertPanel.Height - 5;
                    AlertPanel.Show();
                    AlertPanel.AddAlert(this);
                }
                else
                {
                    existingAlertNotificationPanel.AddAlert(this);
                }

                // Queued at Background priority so the recorder window reasserts always-on-top
                // after the panel has appeared.
                var existingfrmRecord = Application.Current.Windows
                               .OfType<frmRecord>()
                               .FirstOrDefault();
                if (existingfrmRecord != null)
                {
                    var frmRecord = existingfrmRecord;
                    frmRecord.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        frmRecord.SetWindowAlwaysOnTop();
                    }), DispatcherPriority.Background);
                }
            }
            else
            {
                // The result is still written to history when no card is shown.
                SaveNotificationToJson();

                // The quick-recording flag is cleared after being used once. The early return also
                // skips EnforceWindowZOrder, because no panel was shown for this result.
                if (clsHelper._IsQuickRecording)
                {
                    clsHelper._IsQuickRecording = false;
                    return;
                }
            }

            EnforceWindowZOrder();
        }

        /// <summary>
        /// Re-raises the visible notification panel and the visible recorder window, restoring
        /// either one if it is minimized. It does nothing when there is no Application.
        /// </summary>
        public static void EnforceWindowZOrder()
        {
            if (Application.Current == null)
                return;

            // Queued at Background priority, so it runs after pending higher-priority dispatcher
            // work such as layout and rendering of windows just shown.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // Enforce Z-order between AlertNotificationPanel and frmRecord
                var notificationPanel = Application.Current.Windows
                    .OfType<AlertNotificationPanel>()
                    .FirstOrDefault(w => w.IsVisible);

                var frmRecordWindow = Application.Current.Windows
                    .OfType<frmRecord>()
                    .FirstOrDefault(w => w.IsVisible);

                // Setting Topmost to false and then back to true moves the panel to the top of the
                // topmost windows; assigning true when it is already true would change nothing.
                if (notificationPanel != null)
                {
                    if (notificationPanel.WindowState == WindowState.Minimized)
                        notificationPanel.WindowState = WindowState.Normal;

                    notificationPanel.Topmost = false;
                    notificationPanel.Topmost = true;
                }

                // The recorder is handled after the panel, so its SetWindowAlwaysOnTop call is the
                // last one made.
                if (frmRecordWindow != null)
                {
                    if (frmRecordWindow.WindowState == WindowState.Minimized)
                        frmRecordWindow.WindowState = WindowState.Normal;
                    frmRecordWindow.SetWindowAlwaysOnTop();
                }
            }));
        }


        /// <summary>
        /// Renders the entry at resultIdx into the labels and refine icon. It does nothing when the
        /// list is empty or the index is out of range.
        /// </summary>
        private void DisplayCurrentText()
        {
            if (resultIdx >= 0 && resultIdx < responseText.Count)
            {
                int safeResultIdx = (resultIdx >= 0 && resultIdx < responseText.Count) ? resultIdx : 0;
                AlertWindowResponseModel currentResponse = responseText[safeResultIdx];
                // Transcript entries cannot be refined, so the icon is dimmed to 0.3 opacity,
                // ignores clicks and shows the arrow cursor.
                bool isTranscribeText = (currentResponse.PromptType == "Transcribe Text");
                picRefrain.Opacity = isTranscribeText ? 0.3 : 1.0;
                picRefrain.IsHitTestVisible = !isTranscribeText;
                picRefrain.Cursor = isTranscribeText ? Cursors.Arrow : Cursors.Hand;
                lblPromptType.Visibility = Visibility.Visible;
                lblCount.Visibility = Visibility.Visible;
                // One-based position label; for example, index 0 of 3 entries reads "1 of 3".
                lblCount.Text = $"{safeResultIdx + 1} of {responseText.Count}";
                // Transcript entries show strOrgText instead of their stored RefineText, so the
                // label always follows the latest ShowAlert call.
                if (currentResponse.PromptType == "Transcript Only" || currentResponse.PromptType == "Transcribe Text")
                {
                    lblPromptType.Text = "Transcribe Text";
                    lblPromptText.Text = strOrgText;
                }
                else if (currentResponse.PromptType == "Spelling & Grammar")
                {
                    lblPromptType.Text = "Spelling & Grammar Prompt";
                    lblPromptText.Text = currentResponse.RefineText;
                    // Also copies the displayed result into refineText, which is also assigned in
                    // the prompt branch below.
                    refineText = currentResponse.RefineText;
                }
                else
                {
                    lblPromptType.Text = currentResponse.PromptType.Replace("&", "&&");
                    lblPromptText.Text = currentResponse.RefineText;
                    refineText = currentResponse.RefineText;
                }
            }
        }


        /// <summary>
        /// Pages back without wrapping; on the first entry the click does nothing.
        /// </summary>
        private void picLeftArrow_Click(object sender, EventArgs e)
        {
            if (resultIdx > 0)
            {
                resultIdx--;
                DisplayCurrentText();
            }
        }

        /// <summary>
        /// Pages forward without wrapping. For example, with 3 entries at index 2, the click is
        /// ignored.
        /// </summary>
        private void picRightArrow_Click(object sender, EventArgs e)
        {
            if (resultIdx < responseText.Count - 1)
            {
                resultIdx++;
                DisplayCurrentText();
            }
        }

        /// <summary>
        /// Opens the settings window, reusing one that is already open.
        /// </summary>
        private void picSetting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var existingSetting = Application.Current.Windows
                      .OfType<frmSetting>()
                      .FirstOrDefault();
                if (existingSetting != null)
                {
                    // Only a newly created settings window gets the Closed handler that reasserts
                    // window order.
                    existingSetting.Show();
                }
                else
                {
                    // The settings window is created with this card's host window as the owner
                    // argument.
                    var settingPage = frmSetting.GetInstance(Window.GetWindow(this), 0);
                    settingPage.Closed += (s, args) =>
                    {
                        EnforceWindowZOrder();
                    };
                    settingPage.Show();
                }
            }
            catch (Exception ex)
            {
                ShowMessage("Open Setting page error: " + ex.Message, MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("An unexpected error occure while opening the setting page.", ex, MessageDisplayLevel.Error);
            }
        }

        private void btnClose_Click(object sender, MouseButtonEventArgs e)
        {
            CloseAlert();
            var existingfrmRecord = Application.Current.Windows
                               .OfType<frmRecord>()
                               .FirstOrDefault();
            if (existingfrmRecord != null)
            {
                var frmRecord = existingfrmRecord;
                frmRecord.Dispatcher.BeginInvoke(new Action(() =>
                {
                    frmRecord.SetWindowAlwaysOnTop();
                }), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Stops both timers first so no further tick can call CloseAlert again, then saves to
        /// history while the full entry list is still current, then removes the card.
        /// </summary>
        private void CloseAlert()
        {
            timer1?.Stop();
            mouseCheckTimer?.Stop();
            SaveNotificationToJson();
            // Removing the last card closes the shared panel. Otherwise the panel recomputes its
            // size and position for the cards that remain.
            if (this.Parent is Panel parentPanel)
            {
                parentPanel.Children.Remove(this);
                if (parentPanel.Children.Count == 0)
                {
                    var AlertPanel = Application.Current.Windows
                                       .OfType<AlertNotificationPanel>()
                                       .FirstOrDefault();
                    AlertPanel?.Close();
                }
                else
                {
                    var AlertPanel = Application.Current.Windows
                                       .OfType<AlertNotificationPanel>()
                                       .FirstOrDefault();
                    AlertPanel?.UpdateSizeAndPosition();
                }
            }
            else if (this.Parent is FrameworkElement parentElement)
            {
                if (parentElement is Panel parent)
                {
                    parent.Children.Remove(this);
                }
            }


            // Queued at Background priority so the recorder reasserts always-on-top after the
            // panel has closed or resized.
            var existingfrmRecord = Application.Current.Windows
                                .OfType<frmRecord>()
                                .FirstOrDefault();
            if (existingfrmRecord != null)
            {
                var frmRecord = existingfrmRecord;
                frmRecord.Dispatcher.BeginInvoke(new Action(() =>
                {
                    frmRecord.SetWindowAlwaysOnTop();
                }), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Public route to the same history save that show and close use.
        /// </summary>
        public void PersistToHistory()
        {
            SaveNotificationToJson();
        }

        /// <summary>
        /// Loads the history, updates or inserts this card's group, and writes the whole list back.
        /// Example: a file holding [A, B] and a new card C becomes [C, A, B]; a later save for C
        /// replaces C's entry list in place.
        /// </summary>
        private void SaveNotificationToJson()
        {
            try
            {
                // A null result from the loader is treated as an empty history.
                var currentResponses = clsHelper.NotificationLoadFromFile() ?? new List<AlertWindowResponseGroupModel>();
                var newGroup = new AlertWindowResponseGroupModel
                {
                    UniqueGUID = AlertGUID,
                    objAlertList = responseText
                };
                // Groups are matched only by AlertGUID, so each card owns exactly one group.
                var existingGroup = currentResponses.FirstOrDefault(x => x.UniqueGUID == newGroup.UniqueGUID);
                if (existingGroup != null)
                {
                    // Update the existing group's alert list
                    existingGroup.objAlertList = responseText;
                }
                else
                {
                    // New groups are inserted at index 0, which keeps the newest card first.
                    currentResponses.Insert(0, newGroup);
                }
                clsHelper.NotificationSaveInFile(currentResponses);
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error saving notifications: " + ex.Message, MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("Error saving notifications", ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "AlertWindow_SaveNotificationToJson",
                              (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                              "Error saving notifications.");
            }
        }

        /// <summary>
        /// Switches to the prompt-picker view and rebuilds one clickable chip for each active user
        /// prompt.
        /// </summary>
        private void btnPromptOpt_Click(object sender, RoutedEventArgs e)
        {
            brdrHeader.Visibility = Visibility.Collapsed;
            CombinedPrompt.Visibility = Visibility.Collapsed;
            CustomPrompt.Visibility = Visibility.Visible;
            Pagination.Visibility = Visibility.Collapsed;
            // The chip list is cleared and rebuilt on every open, so prompts activated or
            // deactivated in the meantime are reflected.
            PromptListPanel.Children.Clear();
            if (clsHelper.objUserPromptList != null && clsHelper.objUserPromptList.Count > 0)
            {
                foreach (var p in clsHelper.objUserPromptList)
                {
                    if (p.IsActive)
                    {
                        // Must run before the Image is built, because it fills p.IconPath, which
                        // the image source reads.
                        SetPromptIconAndFlags(p);
                        var promptIcon = new System.Windows.Controls.Image
                        {
                            Source = new BitmapImage(new Uri(p.IconPath, UriKind.RelativeOrAbsolute)),
                            Width = 20,
                            Height = 20,
                            Margin = new Thickness(5, 0, 5, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            Tag = p
                        };

                        System.Windows.Controls.TextBlock lblWord = new System.Windows.Controls.TextBlock()
                        {
                            Text = p.PromptTitle.Trim() ?? "Prompt Type",
                            Foreground = System.Windows.Media.Brushes.White,
                            FontFamily = (FontFamily)Application.Current.FindResource("PoppinsRegular"),
                            FontWeight = FontWeights.Regular,
                            FontSize = 12,
                            Margin = new Thickness(0, 8, 5, 8),
                            Tag = p
                        };

                        var stackPanel = new System.Windows.Controls.StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        stackPanel.Children.Add(promptIcon);  
                        stackPanel.Children.Add(lblWord);      

                        var tagBorder = new System.Windows.Controls.Border
                        {
                            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(60, 60, 60)),
                            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(69, 72, 73)),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(15),
                            Margin = new Thickness(5),
                            Padding = new Thickness(5, 0, 5, 0),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Child = stackPanel,
                            Cursor = System.Windows.Input.Cursors.Hand,
                            Tag = p
                        };
                        // Whatever part of the chip is clicked, the text block is passed as
                        // sender, because the click handler reads the prompt from that block's
                        // Tag.
                        tagBorder.MouseLeftButtonDown += (s, e2) => LblWord_MouseLeftButtonDown(lblWord, e2);
                        // Darkens the chip while hovered and restores the base color on leave.
                        tagBorder.MouseEnter += (s, args) =>{
                            tagBorder.Background = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(36, 36, 36));
                        };

                        tagBorder.MouseLeave += (s, args) =>
                        {
                            tagBorder.Background = new System.Windows.Media.SolidColorBrush(
                                System.Windows.Media.Color.FromRgb(60, 60, 60));
                        };
                        PromptListPanel.Children.Add(tagBorder);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the prompt stored on the clicked chip. The main view and the loader are shown
        /// before the await, and the refine icon returns in finally.
        /// </summary>
        private async void LblWord_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            picRefrain.Visibility = Visibility.Collapsed;
            btnLoader.Visibility = Visibility.Visible;
            brdrHeader.Visibility = Visibility.Visible;
            CombinedPrompt.Visibility = Visibility.Visible;
            CustomPrompt.Visibility = Visibility.Collapsed;
            Pagination.Visibility = Visibility.Visible;
            if (sender is System.Windows.Controls.TextBlock selectedTag)
            {
                if (selectedTag.Tag is UserPromptViewModel prompt)
                {
                    try
                    {
                        int promptid = prompt.Id;
                        await TranscribeAndPaste(promptid);
                    }
                    finally
                    {
                        picRefrain.Visibility = Visibility.Visible;
                        btnLoader.Visibility = Visibility.Collapsed;
                    }

                }
            }
        }

        /// <summary>
        /// Sets each prompt's icon and flags from its title; SysPromptId 0 makes it editable.
        /// Example: "Casual" with SysPromptId 3 gets IsEditable false and ShowOnlyPreview true; an
        /// unknown title with SysPromptId 0 gets the check icon, IsEditable true and
        /// ShowOnlyPreview true.
        /// </summary>
        private void SetPromptIconAndFlags(UserPromptViewModel prompt)
        {
            switch (prompt.PromptTitle)
            {
                // Only this case leaves ShowOnlyPreview unchanged.
                case "Transcript Only":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_TranscribeOnly.png";
                    prompt.IsEditable = (prompt.SysPromptId == 0);
                    break;
                case "Fix Grammar":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_FixGrammar.png";
                    prompt.IsEditable = (prompt.SysPromptId == 0);
                    prompt.ShowOnlyPreview = !(prompt.SysPromptId == 0);
                    break;
                case "Format Text":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_FormatText.png";
                    prompt.IsEditable = (prompt.SysPromptId == 0);
                    prompt.ShowOnlyPreview = !(prompt.SysPromptId == 0);
                    break;
                case "Ask GPT":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_AskGPT.png";
                    prompt.IsEditable = (prompt.SysPromptId == 0);
                    prompt.ShowOnlyPreview = !(prompt.SysPromptId == 0);
                    break;
                case "Professional":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_Professional.png";
                    prompt.IsEditable = (prompt.SysPromptId == 0);
                    prompt.ShowOnlyPreview = !(prompt.SysPromptId == 0);
                    break;
                case "Casual":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_Casual.png";
                    prompt.IsEditable = (prompt.SysPromptId == 0);
                    prompt.ShowOnlyPreview = !(prompt.SysPromptId == 0);
                    break;
                case "Rephrase":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_Rephrase.png";
                    prompt.IsEditable = (prompt.SysPromptId == 0);
                    prompt.ShowOnlyPreview = !(prompt.SysPromptId == 0);
                    break;
                case "Organize Thoughts":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_OrganizeThoughts.png";
                    prompt.IsEditable = (prompt.SysPromptId == 0);
                    prompt.ShowOnlyPreview = !(prompt.SysPromptId == 0);
                    break;
                // Unlisted titles get ShowOnlyPreview equal to SysPromptId == 0, the reverse of
                // the named system prompts.
                default:
                    prompt.IconPath = "pack://application:,,,/Resources/CheckSquare.png";
                    prompt.IsEditable = (prompt.SysPromptId == 0);
                    prompt.ShowOnlyPreview = (prompt.SysPromptId == 0);
                    break;
            }

            // Setting DataContext to null and back to this makes every binding re-evaluate. It
            // happens once per active prompt while the chips are being built.
            DataContext = null;
            DataContext = this;
        }

        /// <summary>
        /// Re-runs the prompt of the displayed entry and shows the loader while the request runs.
        /// </summary>
        private async void picRefrainText_Click(object sender, MouseButtonEventArgs e)
        {
            // Transcript entries have nothing to re-run, so the click is ignored.
            if (responseText[resultIdx].PromptType == "Transcribe Text")
            {
                return;
            }

            picRefrain.Visibility = Visibility.Collapsed;
            btnLoader.Visibility = Visibility.Visible;

            var response = responseText[resultIdx];
            // One-off entries are re-run with their stored prompt text and id.
            if (response.PromptType == "One-Off Prompt")
            {
                try
                {
                    await TranscribeAndPasteOneOff(response.PromptID, response.PromptText);
                }
                finally
                {
                    picRefrain.Visibility = Visibility.Visible;
                    btnLoader.Visibility = Visibility.Collapsed;
                }
            }
            else
            {

                try
                {
                    // Other entries are re-run using the first entry's RefineText as input; both
                    // ShowAlert branches fill that entry with the original transcript.
                    await TranscribeAndPaste(responseText[resultIdx].PromptID, responseText[0].RefineText);
                }
                finally
                {
                    picRefrain.Visibility = Visibility.Visible;
                    btnLoader.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Copies the displayed result. The check-mark feedback is shown even when the index is out
        /// of range and nothing was copied.
        /// </summary>
        private async void picCopyResult_Click(object sender, RoutedEventArgs e)
        {
            if (resultIdx >= 0 && resultIdx < responseText.Count)
            {
                System.Windows.Clipboard.SetText(responseText[resultIdx].RefineText);
            }
            await ShowCopyFeedbackAsync(
                picCopyResult,
                "Refine text copied to the clipboard!",
                "/Resources/GreenChecked.png",
                "HistoryPanelCustomTooltipStyle"
            );
        }

        /// <summary>
        /// Copies the raw transcript passed to the last ShowAlert call.
        /// </summary>
        private async void picCopyOriginalText_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Clipboard.SetText(strOrgText);
            await ShowCopyFeedbackAsync(
                      picCopyOriginal,
                    "Transcribe text copied to the clipboard!",
                    "/Resources/GreenChecked.png",
                    "HistoryPanelCustomTooltipStyle"
                );
        }

        /// <summary>
        /// Swaps the image to a check icon and opens a tooltip above it. With the defaults, the
        /// icon returns after 800 ms and the tooltip closes at 1600 ms.
        /// </summary>
        public static async Task ShowCopyFeedbackAsync(Image imageControl, string message, string checkedIconPath, string tooltipStyleResourceKey, int iconDuration = 800, int tooltipDuration = 800)
        {
            if (imageControl == null) return;

            var originalSource = imageControl.Source;
            // The icon path is treated as a relative URI.
            imageControl.Source = new BitmapImage(new Uri(checkedIconPath, UriKind.Relative));

            ToolTip tooltip = new ToolTip
            {
                Content = message,
                PlacementTarget = imageControl,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Custom,
                Style = (Style)Application.Current.FindResource(tooltipStyleResourceKey),
                StaysOpen = true,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                {
                    // Centers the popup horizontally over the target and places it 10 units above.
                    // Example: a 120-wide popup over a 20-wide icon gets x = (20 − 120) / 2 = −50.
                    var placement = new System.Windows.Controls.Primitives.CustomPopupPlacement(
                        new Point((targetSize.Width - popupSize.Width) / 2, -popupSize.Height - 10),
                        System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal
                    );
                    return new[] { placement };
                },
                IsOpen = true
            };

            // The two delays run one after the other, so the tooltip stays open for
            // tooltipDuration after the icon is restored.
            await Task.Delay(iconDuration);
            imageControl.Source = originalSource;
            await Task.Delay(tooltipDuration);
            tooltip.IsOpen = false;
        }



        /// <summary>
        /// Applies a saved user prompt to the text, adds or updates its entry, copies the result,
        /// logs the call and updates the history group. A promptId of -1 that matches no saved
        /// prompt runs the typed one-off prompt instead.
        /// </summary>
        public async Task TranscribeAndPaste(int promptId, string? pRefineText=null)
        {
            ResponseModel? result = null;
            try
            {
                // When nothing matches and promptId is not -1, the method does nothing.
                var objUserPrompt = clsHelper.objUserPromptList.FirstOrDefault(x => x.Id == promptId);
                if (objUserPrompt != null)
                {
                    // "Transcript Only" makes no API call; it only reselects the transcript entry,
                    // then still runs the logging and history update below.
                    if (objUserPrompt.PromptTitle == "Transcript Only")
                    {
                        var existing = responseText.FirstOrDefault(x => x.PromptType == "Transcribe Text");
                        if (existing != null)
                        {
                            resultIdx = responseText.IndexOf(existing);
                            DisplayCurrentText();
                        }
                    }
                    else
                    {
                        // With no input text given, the original transcript is refined.
                        if (string.IsNullOrEmpty(pRefineText)) { pRefineText = strOrgText; }

                       // The one-off text is empty here, so the server works from the prompt id
                       // and the user toggle.
                       result = await FendaNo.Helper.APIHelper.AlertWindowRefineText(pRefineText,
                             "", objUserPrompt.Id, clsHelper.defaultUserToggle, CancellationToken.None);

                        // A null response or null Data returns early, before the clipboard, the
                        // entry list and the history are touched.
                        if (result == null || result.Data == null)
                        {
                            clsHelper.ShowMessage(result?.Message ?? "No response received from server.", MessageDisplayLevel.Debug, 5);

                            ExceptionLogger.Log(
                                result?.Message ?? "No response received from server.",
                                null,
                                MessageDisplayLevel.Error
                            );
                            return;
                        }


                        // completionResultText is required: GetProperty throws
                        // KeyNotFoundException when it is missing, and the catch below handles
                        // that.
                        JsonElement data = JsonDocument.Parse(result.Data?.ToString() ?? "{}").RootElement;
                        clsHelper.rowText = pRefineText;
                        JsonElement completionResultText = data.GetProperty("completionResultText");
                        clsHelper.refineText = completionResultText.GetString() ?? string.Empty;

                        JsonElement whisperTimeElement;
                        // Timings are optional. A trailing "s" is removed and the rest is parsed
                        // with the invariant culture, so "1.25s" gives 1.25 whatever the locale,
                        // while a missing or unparsable value gives 0.
                        clsHelper.whisperAPIProcess = data.TryGetProperty("whisperTime", out whisperTimeElement) && double.TryParse(whisperTimeElement.ToString().TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out double whisperTimeVal)
                            ? whisperTimeVal
                            : 0;
                        JsonElement completionTimeElement;
                        clsHelper.chatComplitionAPIProcess = data.TryGetProperty("completionTime", out completionTimeElement) && double.TryParse(completionTimeElement.ToString().TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out double completionTimeVal)
                            ? completionTimeVal
                            : 0;

                        System.Windows.Clipboard.SetText(clsHelper.refineText);

                        // Re-running a prompt that is already listed replaces that entry's text in
                        // place and shows it, then logs and saves it below.
                        var existingResult = responseText.FirstOrDefault(x => x.PromptID == promptId);
                        if (existingResult != null)
                        {
                            existingResult.RefineText = clsHelper.refineText;
                            resultIdx = responseText.IndexOf(existingResult);
                            DisplayCurrentText();
                        }
                        else
                        {
                            // A prompt not yet listed is appended and selected. Note that this
                            // entry has no GPTModel.
                            responseText.Add(new AlertWindowResponseModel
                            {
                                PromptID = promptId,
                                PromptType = objUserPrompt.PromptTitle.Replace("&", "&&"),
                                PromptText = objUserPrompt.PromptText,
                                RefineText = clsHelper.refineText,
                                CreatedDateTime = DateTime.Now.ToString("yyyy-MMM-dd hh:mm tt")
                            });
                            resultIdx = responseText.Count - 1;
                            DisplayCurrentText();
                        }
                    }

                    //Log Settings
                    var sysPrompt = clsHelper.defaulttglDeveloperMode
                     ? clsHelper.defaultSystemPrompt + " " + clsHelper.defaultPromptText
                     : clsHelper.defaultPromptText;
                    // sysPrompt prefixes the system prompt only in developer mode. Which fields
                    // receive sysPrompt and the built userPrompt depends on the default prompt and
                    // the user toggle.
                    var userPrompt = string.Empty;
                    // Double quotes are removed from the raw text before it is embedded in the
                    // logged prompt.
                    string cleanRowText = clsHelper.rowText.Trim().Replace("\"", "");
                    // With "Transcript Only" as the default prompt, only sysPrompt is logged,
                    // under the "TranscriptOnly" type.
                    if (clsHelper.defaultPrompt == "Transcript Only")
                    {
                        clsHelper.AlertWindowLogSettingsAndApiCall(
                            objUserPrompt.PromptTitle, sysPrompt, "", clsHelper.mp3AudioProcess,
                            clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "TranscriptOnly"
                        );

                    }
                    else if (clsHelper.defaultUserToggle == "User")
                    {
                        // With the "User" toggle, the prompt, input and output are joined into one
                        // string passed as the second argument.
                        userPrompt = sysPrompt
                                   + "\n\nInput Text:\n" + cleanRowText
                                   + "\n\nReturn only the output text, without wrapping it in tags or adding any labels:\n" + clsHelper.refineText;
                        clsHelper.AlertWindowLogSettingsAndApiCall(
                            objUserPrompt.PromptTitle, userPrompt, "", clsHelper.mp3AudioProcess,
                            clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "CustomPrompt"
                        );
                    }
                    else
                    {
                        // Otherwise the system prompt and the input/output text are logged as
                        // separate arguments.
                        userPrompt = "Input Text:\n" + cleanRowText
                                   + "\n\nReturn only the output text, without wrapping it in tags or adding any labels:\n" + clsHelper.refineText;
                        clsHelper.AlertWindowLogSettingsAndApiCall(
                            objUserPrompt.PromptTitle, sysPrompt, userPrompt, clsHelper.mp3AudioProcess,
                            clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "CustomPrompt"
                        );
                    }
                    //Notifications

                    var alertresponseText = clsHelper.NotificationLoadFromFile();
                    // History entries are matched by position: the entry at resultIdx gets the new
                    // text, or a new entry is appended when the group's list is shorter. Example:
                    // a group of 2 with resultIdx 2 gets a third entry.
                    if (alertresponseText != null && alertresponseText.Count > 0)
                    {
                        var existingGroup = alertresponseText.Find(x => x.UniqueGUID == AlertGUID);
                        if (existingGroup != null)
                        {
                            // Check if an item already exists at resultIdx.
                            if (existingGroup.objAlertList.Count > resultIdx)
                            {
                                existingGroup.objAlertList[resultIdx].RefineText = clsHelper.refineText;
                            }
                            else
                            {
                                // This entry records only the time of day, through
                                // ToLongTimeString, unlike the date format used elsewhere.
                                existingGroup.objAlertList.Add(new AlertWindowResponseModel
                                {
                                    PromptID = objUserPrompt.Id,
                                    PromptType = objUserPrompt.PromptTitle.Replace("&", "&&"),
                                    RefineText = clsHelper.refineText,
                                    CreatedDateTime = DateTime.Now.ToLongTimeString()
                                });
                            }
                            clsHelper.NotificationSaveInFile(alertresponseText);
                        }
                    }
                }
                else if (promptId == -1)
                {
                    await TranscribeAndPasteOneOff(-1, lblOneOffPromptText.Text);
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including a missing result field, are shown and logged but not
                // rethrown, so awaiting callers continue normally.
                clsHelper.ShowMessage("Something went wrong while refining the text." + ex.Message, MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Exception in TranscribeAndPaste(promptId).", ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "AlertWindow_TranscribeAndPaste",
                            (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                            "Exception in TranscribeAndPaste(promptId)");
            }
        }

        /// <summary>
        /// Runs a saved prompt through OpenAIManager directly, using the prompt's own model, title
        /// and text, and adds or updates its entry.
        /// </summary>
        public async Task TranscribeAndPaste1(int promptId, string? pRefineText = null)
        {
            string result = "";
            try
            {
                OpenAIManager openAIManager = new OpenAIManager();
                var objUserPrompt = clsHelper.objUserPromptList.FirstOrDefault(x => x.Id == promptId);
                if (objUserPrompt != null)
                {
                    if (objUserPrompt.PromptTitle == "Transcript Only")
                    {
                        var existing = responseText.FirstOrDefault(x => x.PromptType == "Transcribe Text");
                        if (existing != null)
                        {
                            resultIdx = responseText.IndexOf(existing);
                            DisplayCurrentText();
                            // Unlike TranscribeAndPaste, this returns as soon as the transcript
                            // entry is reselected.
                            return;
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(pRefineText)) { pRefineText = strOrgText; }

                        result = await openAIManager.AlertWindowRefineText(pRefineText, objUserPrompt.GPTModel, objUserPrompt.PromptTitle, objUserPrompt.PromptText, CancellationToken.None)!;
                        // A result containing this marker is an error text; it is shown and logged
                        // with the marker removed, and nothing is copied or stored.
                        if (result.Contains("φφφ"))
                        {
                            clsHelper.ShowMessage(result.Replace("φφφ", ""), MessageDisplayLevel.Debug, 5);
                            ExceptionLogger.Log(
                                "Chat completion returned an error response:" + result.Replace("φφφ", ""),
                                null,
                                MessageDisplayLevel.Error
                            );

                            return;
                        }
                        System.Windows.Clipboard.SetText(result);
                        var existingResult = responseText.FirstOrDefault(x => x.PromptID == promptId);
                        // An existing entry is updated and the labels are set directly; resultIdx
                        // and the count label stay as they were.
                        if (existingResult != null)
                        {
                            existingResult.RefineText = result;
                            lblPromptType.Text = objUserPrompt.PromptTitle;
                            lblPromptText.Text = result;
                        }
                        else
                        {
                            responseText.Add(new AlertWindowResponseModel
                            {
                                PromptID = promptId,
                                PromptType = objUserPrompt.PromptTitle.Replace("&", "&&"),
                                PromptText = objUserPrompt.PromptDispText,
                                RefineText = result,
                                CreatedDateTime = DateTime.Now.ToString("yyyy-MMM-dd hh:mm tt")
                            });
                            resultIdx = responseText.Count - 1;
                            DisplayCurrentText();
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // The log message includes any result received before the exception, with the
                // marker removed.
                string cleanedResult = result?.Replace("φφφ", "") ?? string.Empty;
                clsHelper.ShowMessage("An unexpected error occurred: " + ex.Message, MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log(
                    "Exception in TranscribeAndPaste. Processed result (if any): " + cleanedResult,
                    ex,
                    MessageDisplayLevel.Error
                );
            }
        }

        /// <summary>
        /// Leaves the prompt picker and restores the header, result view and pagination.
        /// </summary>
        private void picHideCustomPrompt_Click(object sender, EventArgs e)
        {
            brdrHeader.Visibility = Visibility.Visible;
            CombinedPrompt.Visibility = Visibility.Visible;
            CustomPrompt.Visibility = Visibility.Collapsed;
            Pagination.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows only the one-off prompt editor, hiding the header, pagination and both other
        /// views.
        /// </summary>
        private void picOneOffPrompt_Click(object sender, EventArgs e)
        {
            brdrHeader.Visibility = Visibility.Collapsed;
            CombinedPrompt.Visibility = Visibility.Collapsed;
            CustomPrompt.Visibility = Visibility.Collapsed;
            OneOffPrompt.Visibility = Visibility.Visible;
            Pagination.Visibility = Visibility.Collapsed;
        }

        private void txtOneOffPrompt_GotFocus(object sender, RoutedEventArgs e)
        {
            // The placeholder lives in the Text itself, so it is cleared on focus. An unchanged
            // placeholder is treated as empty text when OK is pressed.
            if (lblOneOffPromptText.Text == "Enter One-off Prompt text")
            {
                lblOneOffPromptText.Text = "";
            }
        }

        /// <summary>
        /// A blank or whitespace-only box gets the placeholder back, which the OK handler treats as
        /// empty.
        /// </summary>
        private void txtOneOffPrompt_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(lblOneOffPromptText.Text))
            {
                lblOneOffPromptText.Text = "Enter One-off Prompt text";
            }
        }

        /// <summary>
        /// Returns to the result view at once, shows the loader, and runs the typed prompt when one
        /// was entered.
        /// </summary>
        private async void btnOneOffOK_Click(object sender, EventArgs e)
        {
            picRefrain.Visibility = Visibility.Collapsed;
            btnLoader.Visibility = Visibility.Visible;

            brdrHeader.Visibility = Visibility.Visible;
            CombinedPrompt.Visibility = Visibility.Visible;
            OneOffPrompt.Visibility = Visibility.Collapsed;
            Pagination.Visibility = Visibility.Visible;

            // Both a blank box and an untouched placeholder count as no prompt.
            if (!string.IsNullOrEmpty(lblOneOffPromptText.Text.Trim()) && lblOneOffPromptText.Text != "Enter One-off Prompt text")
            {
                try
                {
                    await ExecuteOneOffPrompt();
                    // The box is cleared only after the prompt completes without throwing.
                    lblOneOffPromptText.Text = string.Empty;
                }
                catch (Exception)
                {
                    // The finally block still restores the icon and loader on this early return.
                    return;
                }
                finally
                {
                    picRefrain.Visibility = Visibility.Visible;
                    btnLoader.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Nothing is sent, so the loader is reset here and the user is asked for text.
                picRefrain.Visibility = Visibility.Visible;
                btnLoader.Visibility = Visibility.Collapsed;
                ShowMessage("Please enter a One-Off prompt!", MessageDisplayLevel.Info, 5);
                return;
            }
        }

        private async Task ExecuteOneOffPrompt()
        {
            await TranscribeAndPasteOneOff(-1, lblOneOffPromptText.Text);
        }

        /// <summary>
        /// Sends the original transcript with a free-form prompt text, then adds or updates the
        /// entry with id promptid, copies the result and logs the call.
        /// </summary>
        public async Task TranscribeAndPasteOneOff(int promptid, string prompttext)
        {
            ResponseModel? result = null;
            try
            {

                // The input is always strOrgText, not the entry on display, and it is sent
                // together with the typed prompt text and the user toggle.
                result = await FendaNo.Helper.APIHelper.AlertWindowRefineText(strOrgText, prompttext, promptid, defaultUserToggle, CancellationToken.None);

                if (result == null || result.Data == null)
                {
                    clsHelper.ShowMessage(result?.Message ?? "No response received from server.", MessageDisplayLevel.Debug, 5);

                    ExceptionLogger.Log(result?.Message ?? "No response received from server.", null, MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "AlertWindow_ExecuteOneOffPrompt",
                                               result?.Message ?? "No response received from server.",
                                               result?.Message ?? "No response received from server."
                                               );
                    return;
                }

                JsonElement data = JsonDocument.Parse(result.Data?.ToString() ?? "{}").RootElement;
                // whisperRawText is required here, and it becomes the raw text used in the log.
                clsHelper.rowText = data.GetProperty("whisperRawText").GetString() ?? "";               
                JsonElement completionResultText = data.GetProperty("completionResultText");
                clsHelper.refineText = completionResultText.GetString() ?? string.Empty;
                JsonElement whisperTimeElement;
                clsHelper.whisperAPIProcess = data.TryGetProperty("whisperTime", out whisperTimeElement) && double.TryParse(whisperTimeElement.ToString().TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out double whisperTimeVal)
                    ? whisperTimeVal
                    : 0;
                JsonElement completionTimeElement;
                clsHelper.chatComplitionAPIProcess = data.TryGetProperty("completionTime", out completionTimeElement) && double.TryParse(completionTimeElement.ToString().TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out double completionTimeVal)
                    ? completionTimeVal
                    : 0;
                ClipboardHelper.CopyText(clsHelper.refineText);

                // Prompts from the OK button all use id -1, so a second one-off prompt overwrites
                // the result of the first one-off entry.
                var existingResult = responseText.FirstOrDefault(x => x.PromptID == promptid);
                if (existingResult == null)
                {
                    responseText.Add(new AlertWindowResponseModel
                    {
                        PromptID = promptid,
                        PromptType = "One-Off Prompt",
                        PromptText = prompttext,
                        RefineText = clsHelper.refineText,
                        CreatedDateTime = DateTime.Now.ToString("yyyy-MMM-dd hh:mm tt")
                    });
                }
                else
                {
                    // On the update path, the labels are set directly and the method returns
                    // early, skipping reselection, arrow visibility and logging.
                    existingResult.RefineText = clsHelper.refineText;
                    lblPromptType.Text = "One-Off Prompt";
                    lblPromptText.Text = clsHelper.refineText;
                    return;
                }
                // Example: 2 entries plus a new one-off give 3 entries, resultIdx 2, and the label
                // "3 of 3".
                resultIdx = responseText.Count - 1;
                DisplayCurrentText();
                // The arrows are shown only when there is more than one entry to page through.
                picLeftArrow.Visibility = responseText.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                picRightArrow.Visibility = responseText.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

                //Log Settings
                var sysPrompt = clsHelper.defaulttglDeveloperMode ? clsHelper.defaultSystemPrompt + " " + clsHelper.defaultPromptText : clsHelper.defaultPromptText;
                var userPrompt = string.Empty;
                string cleanRowText = clsHelper.rowText.Trim().Replace("\"", "");
                // Same logging split as TranscribeAndPaste, except that there is no "Transcript
                // Only" branch; the type is always "One-Off Prompt".
                if (clsHelper.defaultUserToggle == "User")
                {
                    userPrompt = sysPrompt + "\n\nInput Text:\n" + cleanRowText + "\n\nReturn only the output text, without wrapping it in tags or adding any labels:\n" + clsHelper.refineText;
                    clsHelper.AlertWindowLogSettingsAndApiCall("One-Off Prompt", userPrompt, "",
                        clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "CustomPrompt");
                }
                else
                {
                    userPrompt = "Input Text:\n" + cleanRowText + "\n\nReturn only the output text, without wrapping it in tags or adding any labels:\n" + clsHelper.refineText;
                    clsHelper.AlertWindowLogSettingsAndApiCall("One-Off Prompt", sysPrompt, userPrompt,
                        clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "CustomPrompt");
                }

            }
            catch (Exception ex)
            {
                // Failures are shown and logged and not rethrown, so btnOneOffOK_Click's catch
                // sees nothing from this path.
                clsHelper.ShowMessage("Exception in One-OffTranscribeAndPaste: " + ex.Message, MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("Exception in One-OffTranscribeAndPaste.", ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "AlertWindow_ExecuteOneOffPrompt",
                            (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                            "Exception in One - OffTranscribeAndPaste");
            }
        }

        /// <summary>
        /// Runs a one-off prompt through OpenAIManager with the default prompt model, and adds or
        /// updates its entry in the same way as TranscribeAndPasteOneOff.
        /// </summary>
        public async Task TranscribeAndPasteOneOff1(int promptid, string prompttext)
        {
            string result = "";
            try
            {
                OpenAIManager openAI = new OpenAIManager();
                string defaultModel = clsHelper.defaultPromptModel;
                // A new CancellationTokenSource replaces the field on each call, and its token is
                // passed to the request.
                cts = new CancellationTokenSource();
                // The input is clsHelper.rowText rather than strOrgText, and the title argument is
                // empty.
                result = (await openAI.AlertWindowRefineText(clsHelper.rowText, defaultModel, "", prompttext, cts.Token));
                if (result.Contains("φφφ"))
                {
                    clsHelper.ShowMessage(result.Replace("φφφ", ""), MessageDisplayLevel.Debug,5);
                    ExceptionLogger.Log(
                            "Chat completion returned an error response:" + result.Replace("φφφ", ""),
                               null,
                              MessageDisplayLevel.Error
                         );
                    return;
                }
                ClipboardHelper.CopyText(result);

                var existingResult = responseText.FirstOrDefault(x => x.PromptID == promptid);
                if (existingResult == null)
                {
                    responseText.Add(new AlertWindowResponseModel
                    {
                        PromptID = promptid,
                        PromptType = "One-Off Prompt",
                        PromptText = prompttext,
                        RefineText = result,
                        CreatedDateTime = DateTime.Now.ToString("yyyy-MMM-dd hh:mm tt")
                    });
                }
                else
                {
                    existingResult.RefineText = result;
                    lblPromptType.Text = "One-Off Prompt";
                    lblPromptText.Text = result;
                    return;
                }
                resultIdx = responseText.Count - 1;
                DisplayCurrentText();


                picLeftArrow.Visibility = responseText.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                picRightArrow.Visibility = responseText.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                string cleanedResult = result?.Replace("φφφ", "") ?? string.Empty;
                clsHelper.ShowMessage("An unexpected error occurred: " + ex.Message, MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log(
                    "Exception in One-OffTranscribeAndPaste. Processed result (if any): " + cleanedResult,
                    ex,
                    MessageDisplayLevel.Error
                );
            }
        }


        /// <summary>
        /// Closes the one-off editor without sending and restores the result view.
        /// </summary>
        private void btnCancelOneOff_Click(object sender, EventArgs e)
        {
            brdrHeader.Visibility = Visibility.Visible;
            CombinedPrompt.Visibility = Visibility.Visible;
            OneOffPrompt.Visibility = Visibility.Collapsed;
            Pagination.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds a custom tooltip each time one opens, choosing its text from the element's string
        /// Tag. Tags not listed leave the text empty, and no tooltip is set.
        /// </summary>
        private void PromptItem_ToolTipOpening(object? sender, ToolTipEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is string tag)
            {
                string? tooltipText = "";
                switch (tag)
                {
                    case "RefrainText":
                        tooltipText = "Refine Text";
                        break;
                    case "CopyRefineText":
                        tooltipText = "Copy Refine Text";
                        break;
                    case "CopyTranscribedText":
                        tooltipText = "Copy Transcribe Text";
                        break;
                    case "Close":
                        tooltipText = "Close";
                        break;
                    case "Settings":
                        tooltipText = "Settings";
                        break;
                    case "Back":
                        tooltipText = "Back";
                        break;
                    case "OneOffPrompt":
                        tooltipText = "One Off Prompt";
                        break;
                }

                if (!string.IsNullOrEmpty(tooltipText))
                {
                    var tooltip = new System.Windows.Controls.ToolTip
                    {
                        Content = tooltipText,
                        Style = (Style)Application.Current.FindResource("CustomTooltipStyle"),
                        Placement = System.Windows.Controls.Primitives.PlacementMode.Custom,
                        FontFamily = (FontFamily)Application.Current.FindResource("PoppinsRegular"),
                        FontWeight = FontWeights.Regular,
                        FontSize = 12
                    };
                    // Both show delays are zero, so tooltips appear immediately and switch between
                    // elements without waiting.
                    System.Windows.Controls.ToolTipService.SetToolTip(element, tooltip);
                    System.Windows.Controls.ToolTipService.SetInitialShowDelay(element, 0);
                    System.Windows.Controls.ToolTipService.SetBetweenShowDelay(element, 0);
                    System.Windows.Controls.ToolTipService.SetHasDropShadow(element, true);
                    tooltip.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                    {
                        Point targetTopLeft = element.PointToScreen(new Point(0, 0));
                        Point topPoint = new Point((targetSize.Width - popupSize.Width) / 2, -popupSize.Height - 5);
                        Point bottomPoint = new Point((targetSize.Width - popupSize.Width) / 2, targetSize.Height + 5);
                        // The tooltip goes above when there is room on screen. Example: an element
                        // at screen y 30 with a 40-high popup gives 30 − 40 − 10 = −20, so it is
                        // placed below at target height + 5.
                        var isAbove = targetTopLeft.Y - popupSize.Height - 10 > 0;
                        // The pointer polygons live in the tooltip template, which may not be
                        // applied yet during placement, so the pointer switch is queued on the
                        // dispatcher.
                        tooltip.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (tooltip.Template.FindName("TopPointer", tooltip) is System.Windows.Shapes.Polygon topPointer &&
                                tooltip.Template.FindName("BottomPointer", tooltip) is System.Windows.Shapes.Polygon bottomPointer)
                            {
                                topPointer.Visibility = isAbove ? Visibility.Collapsed : Visibility.Visible;
                                bottomPointer.Visibility = isAbove ? Visibility.Visible : Visibility.Collapsed;
                            }
                        }));

                        return new[]
                        {
                            new System.Windows.Controls.Primitives.CustomPopupPlacement(
                                isAbove ? topPoint : bottomPoint,
                                System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal
                            )
                        };
                    };
                }

            }
        }
    }
}
