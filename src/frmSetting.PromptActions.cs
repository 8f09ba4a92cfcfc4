/*
 * Handles the prompt section of the settings window, plus helpers for listing speaker devices,
 * showing log files in the log viewer and swapping sidebar icons. Prompt rows raise clicks whose
 * DataContext is a UserPromptViewModel. Preview and edit open modal dialogs over a blurred window.
 * Delete and set-default go through confirmation overlays and keep the target prompt in a field
 * until the confirm or cancel handler runs. Confirm handlers call APIHelper, then update the
 * shared clsHelper prompt list and default-prompt values and rebind lstUserPrompts with the
 * non-default prompts. Adding a prompt depends on clsHelper.DefaultAnalysisCode, and codes
 * starting with "F-" show an upgrade overlay instead.
 */
using NAudio.CoreAudioApi;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System;
using System.IO;
using System.Linq;
using System.Windows.Documents;
using FendaNo.Helper;
using FendaNo.Model;
using System.Windows.Media.Imaging;
using File = System.IO.File;
using Button = System.Windows.Controls.Button;
using ToolTip = System.Windows.Controls.ToolTip;
using Application = System.Windows.Application;
using Point = System.Windows.Point;
using Image = System.Windows.Controls.Image;
using FontFamily = System.Windows.Media.FontFamily;
using ComboBoxItem = FendaNo.Model.ComboBoxItem;
using Task = System.Threading.Tasks.Task;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for frmSetting.xaml
    /// </summary>
    public partial class frmSetting : Window
    {
        // The prompt clicked to become the default, the prompt waiting for delete confirmation,
        // and whether frmPromptEdit opens to add (true) or to edit (false).
        private UserPromptViewModel _selectedPrompt;
        /// <summary>
        /// Set by btnPrmptDelete_Click, read by ConfirmPromptDelete_Click, and cleared by the
        /// cancel handler or after the delete attempt finishes.
        /// </summary>
        private UserPromptViewModel _pendingDeletePrompt;
        /// <summary>
        /// ShowEditPrompt passes this to frmPromptEdit, so each caller sets it just before opening
        /// the dialog.
        /// </summary>
        private bool strPrompt;

        /// <summary>
        /// Builds parallel lists where index i in Devices, DeviceIds, DeviceNames and
        /// DeviceIsActive all describe the same device, and combo item value i points at that
        /// index. A leading combo item with value -1 stands for the system default.
        /// </summary>
        private static SpeakerDeviceSnapshot EnumerateSpeakerDevices()
        {
            using var enumerator = new MMDeviceEnumerator();
            var snapshot = new SpeakerDeviceSnapshot();

            snapshot.ComboItems.Add(new ComboBoxItem(-1, "System Default") { DisplayName = BuildSystemDefaultSpeakerLabel(enumerator) });

            // Only active render (playback) endpoints are listed.
            var allDevices = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
            // Puts first the first active device whose name has neither "Hands-Free" nor "AG
            // Audio", falling back to the default multimedia endpoint. Example: active devices [A
            // Hands-Free, B, C] give Devices [B, A, C] and combo values -1, 0 (B), 1 (A), 2 (C).
            var systemSpeaker = allDevices.FirstOrDefault(device => !device.FriendlyName.Contains("Hands-Free") && !device.FriendlyName.Contains("AG Audio"))
                ?? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

            snapshot.Devices.Add(systemSpeaker);
            // Skips the device already placed first by comparing IDs, so it is not listed twice.
            foreach (var device in allDevices.Where(device => device.ID != systemSpeaker.ID))
            {
                snapshot.Devices.Add(device);
            }

            for (int i = 0; i < snapshot.Devices.Count; i++)
            {
                var device = snapshot.Devices[i];
                snapshot.DeviceIds.Add(device.ID);
                snapshot.DeviceNames.Add(device.FriendlyName);
                snapshot.DeviceIsActive.Add(device.State == DeviceState.Active);
                snapshot.ComboItems.Add(new ComboBoxItem(i, device.FriendlyName));
            }

            return snapshot;
        }

        /// <summary>
        /// "Prompt" and "Alert" read their own log files, and any other value reads the last-log
        /// file. A missing file gives an empty string. A missing prompt log does not fall through
        /// to the last-log file, because the branches form one else-if chain.
        /// </summary>
        public static string RestoreLog(string pType)
        {
            if (pType == "Prompt")
            {
                // Check if log file exits
                if (File.Exists(clsHelper.logfilePath))
                {
                    // Read the file as one continuous string
                    return File.ReadAllText(clsHelper.logfilePath);
                }
            }
            else if (pType == "Alert")
            {
                if (File.Exists(clsHelper.AlertlogfilePath))
                {
                    return File.ReadAllText(clsHelper.AlertlogfilePath);
                }
            }
            else if (File.Exists(clsHelper.LastlogfilePath))
            {
                // Read the file as one continuous string
                return File.ReadAllText(clsHelper.LastlogfilePath);
            }
            return string.Empty;
        }
        /// <summary>
        /// Despite the name, this shows plain text with no coloring. The passed argument is
        /// overwritten with the prompt log file contents, so the file is always what gets shown.
        /// </summary>
        public void ApplyPromptJsonColoring(string plogText)
        {
            plogText = RestoreLog("Prompt");
            if (txtLogViewer != null)
            {
                if (txtLogViewer.Document == null)
                {
                    txtLogViewer.Document = new FlowDocument();
                }
                // Checks whether the viewer already holds visible text. Old blocks are cleared
                // only then, so a whitespace-only document keeps its blocks and the new paragraph
                // is added after them.
                TextRange textRange = new TextRange(txtLogViewer.Document.ContentStart, txtLogViewer.Document.ContentEnd);
                if (!string.IsNullOrWhiteSpace(textRange.Text.Trim()))
                {
                    txtLogViewer.Document.Blocks.Clear();
                }
                // The whole log goes into one left-aligned paragraph, trimmed at both ends.
                // RestoreLog never returns null, so Trim is always called on a string.
                var paragraph = new Paragraph(new Run(plogText.Trim()));
                paragraph.TextAlignment = TextAlignment.Left;
                txtLogViewer.Document.Blocks.Add(paragraph);
            }
        }
        /// <summary>
        /// Unlike the prompt variant, a non-empty argument is shown as given, and the alert log
        /// file is read only when the argument is null or empty.
        /// </summary>
        public void ApplyAlertJsonColoring(string plogText)
        {
            if (string.IsNullOrEmpty(plogText))
            {
                plogText = RestoreLog("Alert");
            }
            if (txtLogViewer != null)
            {
                if (txtLogViewer.Document == null)
                {
                    txtLogViewer.Document = new FlowDocument();
                }
                TextRange textRange = new TextRange(txtLogViewer.Document.ContentStart, txtLogViewer.Document.ContentEnd);
                if (!string.IsNullOrWhiteSpace(textRange.Text.Trim()))
                {
                    txtLogViewer.Document.Blocks.Clear();
                }
                var paragraph = new Paragraph(new Run(plogText.Trim()));
                paragraph.TextAlignment = TextAlignment.Left;
                txtLogViewer.Document.Blocks.Add(paragraph);
            }
        }
        /// <summary>
        /// Same flow as the alert variant, falling back to the last-log file when the argument is
        /// null or empty.
        /// </summary>
        public void ApplyLastLogJsonColoring(string plogText)
        {
            if (string.IsNullOrEmpty(plogText))
            {
                plogText = RestoreLog("LastLog");
            }
            if (txtLogViewer != null)
            {
                if (txtLogViewer.Document == null)
                {
                    txtLogViewer.Document = new FlowDocument();
                }
                TextRange textRange = new TextRange(txtLogViewer.Document.ContentStart, txtLogViewer.Document.ContentEnd);
                if (!string.IsNullOrWhiteSpace(textRange.Text.Trim()))
                {
                    txtLogViewer.Document.Blocks.Clear();
                }
                var paragraph = new Paragraph(new Run(plogText.Trim()));
                paragraph.TextAlignment = TextAlignment.Left;
                txtLogViewer.Document.Blocks.Add(paragraph);
            }
        }

        /// <summary>
        /// Finds the position that lies a given number of text characters after start, counting
        /// only characters inside runs and skipping element tags. Example: runs "Hello" and "World"
        /// with offset 7 give 5 &lt; 7 on the first run, then 5 + 5 &gt;= 7 on the second, so the
        /// position is 2 characters into "World". An offset past the end of the text returns null.
        /// </summary>
        private TextPointer GetTextPointerAtOffset(TextPointer start, int offset)
        {
            int currentOffset = 0;
            TextPointer current = start;
            while (current != null)
            {
                if (current.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    string runText = current.GetTextInRun(LogicalDirection.Forward);
                    // Uses >= so an offset that lands exactly at the end of a run gives the end of
                    // that run, not the start of the next.
                    if (currentOffset + runText.Length >= offset)
                    {
                        return current.GetPositionAtOffset(offset - currentOffset, LogicalDirection.Forward);
                    }
                    currentOffset += runText.Length;
                }

                current = current.GetNextContextPosition(LogicalDirection.Forward);
            }
            return null;
        }

        /// <summary>
        /// Changes only the first Image found directly inside a StackPanel used as the button
        /// content. Buttons with any other content are left as they are.
        /// </summary>
        private void SetSidebarIcon(ToggleButton toggleButton, string imagePath)
        {
            if (toggleButton.Content is StackPanel sp)
            {
                foreach (var child in sp.Children)
                {
                    if (child is Image img)
                    {
                        img.Source = new BitmapImage(new Uri(imagePath, UriKind.RelativeOrAbsolute));
                        break;
                    }
                }
            }
        }

        #region MianTabs
        #region Prompt
        /// <summary>
        /// Builds the tooltip each time it is about to open and attaches it with ToolTipService,
        /// choosing the text from the element type and its Tag. When no text matches, nothing is
        /// attached and any earlier tooltip stays.
        /// </summary>
        private void PromptItem_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (sender is not FrameworkElement element)
                return;

            string toolTipText = "";
            if (element.DataContext is UserPromptViewModel promptVM)
            {
                // Icons on a prompt row are told apart by their Tag string, and an unknown tag
                // leaves the text empty.
                if (element is Image img)
                {
                    switch (img.Tag as string)
                    {
                        case "Preview":
                            toolTipText = "Preview prompt";
                            break;
                        case "Edit":
                            toolTipText = "Edit prompt";
                            break;
                        case "Delete":
                            toolTipText = "Delete prompt";
                            break;
                        case "DeleteWord":
                            toolTipText = "Delete All Special Words";
                            break;
                    }
                }
                else if (element is ToggleButton toggle)
                {
                    // The text follows the current checked state, so it changes each time the
                    // toggle flips.
                    if (toggle.Tag?.ToString() == "Active")
                    {
                        toolTipText = toggle.IsChecked == true ? "Active Prompt" : "Not Active Prompt";
                    }
                }
            }
            else
            {
                // For non-prompt elements, read the tooltip text from the Tag.
                if (element.Tag is string tagVal)
                {
                    // Non-prompt elements map only these two tags, and any other tag gives no
                    // tooltip.
                    toolTipText = tagVal switch
                    {
                        "DeleteWord" => "Delete all special words",
                        "ClearSearch" => "Clear search text",
                        _ => string.Empty
                    };
                }
            }

            if (!string.IsNullOrEmpty(toolTipText))
            {
                var tooltip = new ToolTip
                {
                    Content = toolTipText,
                    Style = (Style)Application.Current.FindResource("CustomTooltipStyle"),
                    Placement = PlacementMode.Custom,
                    FontFamily = (FontFamily)Application.Current.FindResource("PoppinsRegular"),
                    FontWeight = FontWeights.Regular,
                    FontSize = 12
                };

                ToolTipService.SetToolTip(element, tooltip);
                // Zero delays make the tooltip appear at once, both the first time and when moving
                // between elements.
                ToolTipService.SetInitialShowDelay(element, 0);
                ToolTipService.SetBetweenShowDelay(element, 0);
                ToolTipService.SetHasDropShadow(element, true);

                // Centres the popup horizontally. Example: a 100-wide target with a 60-wide popup
                // gives an x of 20. The popup sits 5 units above or below the element.
                tooltip.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
                {
                    // An element not yet loaded or not attached to a visual source cannot give a
                    // screen position, so the popup defaults to below.
                    if (!element.IsLoaded || PresentationSource.FromVisual(element) == null)
                        return new[] { new CustomPopupPlacement(new Point((targetSize.Width - popupSize.Width) / 2, targetSize.Height + 5), PopupPrimaryAxis.Horizontal) };

                    var elementPosition = element.PointToScreen(new Point(0, 0));
                    var abovePosition = new Point((targetSize.Width - popupSize.Width) / 2, -popupSize.Height - 5);
                    var belowPosition = new Point((targetSize.Width - popupSize.Width) / 2, targetSize.Height + 5);

                    // Goes above only when there is screen space. Example: an element at screen Y
                    // 50 with a 30-high popup gives 50 - 30 - 10 = 10 > 0, so above; at Y 40 the
                    // result is 0, so below.
                    bool isAbove = (elementPosition.Y - popupSize.Height - 10 > 0);

                    // The pointer shapes are looked up by name in the tooltip template through the
                    // dispatcher, after placement is computed. The bottom pointer shows when the
                    // popup is above, and the top pointer when it is below.
                    tooltip.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Both named polygons must exist in the template. Otherwise the pointers
                        // are left unchanged.
                        if (tooltip.Template.FindName("TopPointer", tooltip) is System.Windows.Shapes.Polygon topPointer &&
                            tooltip.Template.FindName("BottomPointer", tooltip) is System.Windows.Shapes.Polygon bottomPointer)
                        {
                            topPointer.Visibility = isAbove ? Visibility.Collapsed : Visibility.Visible;
                            bottomPointer.Visibility = isAbove ? Visibility.Visible : Visibility.Collapsed;
                        }
                    }));

                    return new[] { new CustomPopupPlacement(isAbove ? abovePosition : belowPosition, PopupPrimaryAxis.Horizontal) };
                };
            }
        }

        #region Prompt
        /// <summary>
        /// Opens the same preview as btnPrmptPreview_Click. It does nothing when the sender is not
        /// a button bound to a prompt.
        /// </summary>
        private void btnDefaultPrmptPreview_Click(object sender, RoutedEventArgs e)
        {
           
            ExceptionLogger.Log("btnDefaultPrmptPreview_Click triggered", null, clsHelper.MessageDisplayLevel.Info);
            if (sender is Button btn && btn.DataContext is UserPromptViewModel prompt)
            {
                ShowPreviewPrompt(prompt);
                ExceptionLogger.Log($"Preview opened for prompt: {prompt.PromptTitle} (ID: {prompt.Id})", null, clsHelper.MessageDisplayLevel.Info);
            }
        }
        private void btnPrmptEdit_Click(object sender, RoutedEventArgs e)
        {
          
            ExceptionLogger.Log("btnPrmptEdit_Click triggered", null, clsHelper.MessageDisplayLevel.Info);
            // Reset before the type check so the dialog opens in edit mode, not in the add mode
            // btnAddPromptFromSearch_Click leaves behind.
            strPrompt = false;
            if (sender is Button btn && btn.DataContext is UserPromptViewModel prompt)
            {
                ShowEditPrompt(prompt);
                ExceptionLogger.Log($"Edit opened for prompt: {prompt.PromptTitle} (ID: {prompt.Id})", null, clsHelper.MessageDisplayLevel.Info);
            }
        }
        private void btnPrmptDelete_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("btnPrmptDelete_Click triggered", null, clsHelper.MessageDisplayLevel.Info);
            if (sender is Button btn && btn.DataContext is UserPromptViewModel prompt)
            {
                // A non-zero SysPromptId marks a system prompt, which is refused with a message
                // before any confirmation shows.
                if (prompt.SysPromptId != 0)
                {
                    clsHelper.ShowMessage("System prompt cannot be deleted.", clsHelper.MessageDisplayLevel.Info, 5);
                    ExceptionLogger.Log($"Attempted to delete system prompt: {prompt.PromptTitle} (ID: {prompt.Id})", null, clsHelper.MessageDisplayLevel.Warning);
                    return;
                }
                // Only records the prompt and shows the overlay. The actual delete waits for
                // ConfirmPromptDelete_Click.
                _pendingDeletePrompt = prompt;
                PlayShowAnimation(PromptConfirmationOverlay, PromptScaleTransform, PromptTranslateTransform);
                ExceptionLogger.Log($"Pending delete prompt set: {prompt.PromptTitle} (ID: {prompt.Id})", null, clsHelper.MessageDisplayLevel.Info);
            }
        }
        /// <summary>
        /// Despite its name, this confirms making _selectedPrompt the default prompt through the
        /// mark-as-default API. _selectedPrompt is set elsewhere before the overlay shows.
        /// </summary>
        private async void ConfirmDefaultPromptDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var response = await APIHelper.UserPromptMarkAsDefault(_selectedPrompt.Id);
                if (response != null)
                {
                    foreach (var prompt in clsHelper.objUserPromptList)
                        prompt.IsDefaultPrompt = false;

                    // Leaves exactly the prompts whose Id matches the selected one flagged as
                    // default in the shared list.
                    foreach (var prompt in clsHelper.objUserPromptList)
                        prompt.IsDefaultPrompt = prompt.Id == _selectedPrompt.Id;

                    clsHelper.defaultPromptText = _selectedPrompt.PromptText;
                    clsHelper.defaultPromptId = _selectedPrompt.Id;
                    // Removes the " (Default Prompt)" suffix from the title. Example: "Summary
                    // (Default Prompt)" becomes "Summary".
                    clsHelper.defaultPrompt = _selectedPrompt.PromptTitle.Replace(" (Default Prompt)", "").Trim();

                    // The list shows only non-default prompts. Setting ItemsSource to null first
                    // forces the ListBox to rebind even when handed similar contents.
                    var sorted = clsHelper.objUserPromptList.Where(x => !x.IsDefaultPrompt).ToList();

                    lstUserPrompts.ItemsSource = null;
                    lstUserPrompts.ItemsSource = sorted;

                    clsHelper.ShowMessage("\"" + clsHelper.defaultPrompt + "\" " + response.Message, clsHelper.MessageDisplayLevel.Info, 5);
                    ExceptionLogger.Log($"Default prompt set: {clsHelper.defaultPrompt} (ID: {_selectedPrompt.Id}) successfully.", null, clsHelper.MessageDisplayLevel.Info);
                }
                else
                {
                    clsHelper.ShowMessage("No response received from server while setting default prompt.", clsHelper.MessageDisplayLevel.Debug, 5);
                    ExceptionLogger.Log("UserPromptMarkAsDefault returned null.", null, clsHelper.MessageDisplayLevel.Error);
                }
                // Runs after both a successful and a null response, so the binding refreshes, the
                // settings log is written and the overlay closes either way. After an exception
                // the overlay stays open.
                RefreshPromptBinding();
                clsHelper.CurrentSettingPrmptLog();
                DefaultPromptConfirmationOverlay.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An error occurred while setting the default prompt. Please try again." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Exception while setting default prompt.", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }
        /// <summary>
        /// Clearing _selectedPrompt forgets the pending choice, so the next confirmation needs a
        /// fresh selection.
        /// </summary>
        private void CancelDefaultPrompt_Click(object sender, RoutedEventArgs e)
        {
            DefaultPromptConfirmationOverlay.Visibility = Visibility.Collapsed;
            _selectedPrompt = null;
            ExceptionLogger.Log("Default prompt selection cancelled by user.", null, clsHelper.MessageDisplayLevel.Info);
        }
        private void btnPrmptPreview_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("btnPrmptPreview_Click triggered", null, clsHelper.MessageDisplayLevel.Info);
            if (sender is Button btn && btn.DataContext is UserPromptViewModel prompt)
            {
                ShowPreviewPrompt(prompt);
                ExceptionLogger.Log($"Preview opened for prompt: {prompt.PromptTitle} (ID: {prompt.Id})", null, clsHelper.MessageDisplayLevel.Info);
            }
        }
        /// <summary>
        /// Reads the new state from IsChecked, which has already flipped when Click fires. It
        /// writes that state into the matching prompt in the shared list before calling the API.
        /// </summary>
        private async void tglPrmptEnable_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("tglPrmptEnable_Click triggered", null, clsHelper.MessageDisplayLevel.Info);
            if (sender is not ToggleButton btn || btn.DataContext is not UserPromptViewModel prompt)
                return;

            var isActive = btn.IsChecked == true;

            // Without a loaded prompt list there is nothing to update, so the click is ignored.
            if (clsHelper.objUserPromptList == null)
                return;

            var selectedPrompt = clsHelper.objUserPromptList.FirstOrDefault(x => x.Id == prompt.Id);
            if (selectedPrompt == null)
            {
                ExceptionLogger.Log("Prompt not found while toggling enable.", null, clsHelper.MessageDisplayLevel.Warning);
                return;
            }

            try
            {
                selectedPrompt.IsActive = isActive;
                ExceptionLogger.Log($"Toggling prompt {(isActive ? "enabled" : "disabled")}: {prompt.PromptTitle} (ID: {prompt.Id})", null, clsHelper.MessageDisplayLevel.Info);
                // Only the prompt Id is sent. On success the whole prompt list is reloaded from
                // clsHelper and rebound, so the UI shows the reloaded data.
                var response = await APIHelper.UpdateUserPrompt(prompt.Id);
                if (response != null)
                {
                    await clsHelper.LoadUserPrompts();
                    RefreshPromptBinding();
                    ExceptionLogger.Log($"Prompt updated successfully via API: {prompt.PromptTitle} (ID: {prompt.Id})", null, clsHelper.MessageDisplayLevel.Info);
                }
                else
                {
                    clsHelper.ShowMessage("Error occurred while enabling or disabling the prompt.", clsHelper.MessageDisplayLevel.Debug, 5);
                    ExceptionLogger.Log("Error occurred while enabling or disabling the prompt.", null, clsHelper.MessageDisplayLevel.Warning);
                    // Besides the local log, the null-response case is also recorded through
                    // LogData with user and device details.
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "PromptActive/Inactive", "Response data is null while enable/desable the prompt.", "Error occurred while enabling or disabling the prompt.");
                }

            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error occurred while enabling or disabling the prompt: " + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("Error occurred while enabling or disabling the prompt", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "PromptActive/Inactive", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "Error occurred while enabling or disabling the prompt.");
            }
        }
        private void CancelPromptDelete_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("CancelPromptDelete_Click triggered", null, clsHelper.MessageDisplayLevel.Info);
            // Starts the hide animation and clears the pending prompt, so a later confirm does
            // nothing.
            PlayHideAnimation(PromptConfirmationOverlay, PromptScaleTransform, PromptTranslateTransform);
            _pendingDeletePrompt = null;
        }
        private async void ConfirmPromptDelete_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a confirm with no pending prompt, such as after a cancel.
            if (_pendingDeletePrompt == null) return;
            ExceptionLogger.Log($"ConfirmPromptDelete_Click triggered for prompt: {_pendingDeletePrompt.PromptTitle} (ID: {_pendingDeletePrompt.Id})", null, clsHelper.MessageDisplayLevel.Info);
            PlayHideAnimation(PromptConfirmationOverlay, PromptScaleTransform, PromptTranslateTransform);
            // Waits 150 ms after starting the hide animation before the awaited API call begins.
            await Task.Delay(150);
            try
            {
                var response = await APIHelper.UserPromptDeleteByID(_pendingDeletePrompt.Id);
                // The prompt is removed from the shared list only for status 200. Other status
                // codes and null responses change nothing and show no message.
                if (response?.StatusCode == 200)
                {
                    // Removes every entry with that Id, then rebinds the list to the remaining
                    // non-default prompts.
                    clsHelper.objUserPromptList.RemoveAll(x => x.Id == _pendingDeletePrompt.Id);

                    // Rebind sorted list
                    var sorted = clsHelper.objUserPromptList.Where(x => !x.IsDefaultPrompt).ToList();
                    lstUserPrompts.ItemsSource = null;
                    lstUserPrompts.ItemsSource = sorted;
                    RefreshPromptBinding();
                    ExceptionLogger.Log($"Prompt deleted successfully via ConfirmDelete: {_pendingDeletePrompt.PromptTitle} (ID: {_pendingDeletePrompt.Id})", null, clsHelper.MessageDisplayLevel.Info);
                }
            }
            catch (Exception ex)
            {

                ExceptionLogger.Log($"Delete Prompt Error", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "PromptActive/Inactive", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "Delete Prompt Error");
            }
            finally
            {
                // Runs after success, failure or an exception, so each confirmation handles the
                // pending prompt only once.
                _pendingDeletePrompt = null;
            }
        }
        /// <summary>
        /// Blurs this window with radius 8 while the modal preview is open. ShowDialog blocks until
        /// the preview closes, and the Closed handler removes the blur.
        /// </summary>
        private void ShowPreviewPrompt(UserPromptViewModel prompt)
        {
            this.Effect = new BlurEffect { Radius = 8 };

            var previewWin = new frmPromptPreview(prompt.PromptTitle, prompt.PromptText, prompt.Id)
            {
                Owner = this
            };
            previewWin.Closed += (s3, e3) =>
            {
                this.Effect = null;
            };
            previewWin.ShowDialog();
        }
        private void ShowEditPrompt(UserPromptViewModel prompt)
        {
            this.Effect = new BlurEffect { Radius = 8 };

            // strPrompt decides whether the dialog opens to add or to edit, so it must be set
            // before this call.
            var editWin = new frmPromptEdit(strPrompt, prompt.PromptTitle, prompt.PromptText, prompt.Id)
            {
                Owner = this
            };

            // ✅ Listen for close signal from editWin
            editWin.CloseRequested += async () =>
            {
                // On a close request, the blur is cleared, the prompts are reloaded from
                // clsHelper, and both the list UI and the bindings are refreshed.
                this.Effect = null;

                await clsHelper.LoadUserPrompts();
                RefreshPromptListUI();

                RefreshPromptBinding();
            };

            // Clears the blur again on Closed, which covers closing the dialog without a close
            // request.
            editWin.Closed += (s3, e3) =>
            {
                this.Effect = null;
            };
            editWin.ShowDialog();
        }
        private void btnAddPromptFromSearch_Click(object sender, RoutedEventArgs e)
        {
            // Analysis codes starting with "F-" get the custom-prompt upgrade overlay instead of
            // the editor.
            if (clsHelper.DefaultAnalysisCode.StartsWith("F-"))
            {
                ShowCustomPromptProPopup();
                return;
            }

            strPrompt = true;
            this.Effect = new BlurEffect { Radius = 8 };

            // Add mode uses an empty title, empty text and Id 0.
            var editWin = new frmPromptEdit(strPrompt, "", "", 0)
            {
                Owner = this
            };
            // ✅ Listen for close signal from editWin
            editWin.CloseRequested += async () =>
            {
                this.Effect = null;

                await clsHelper.LoadUserPrompts();
                RefreshPromptListUI();

                RefreshPromptBinding();
            };
            // Removes the blur however the dialog is closed.
            editWin.Closed += (s3, e3) => { this.Effect = null; };
            editWin.ShowDialog();
        }

        private void ShowCustomPromptProPopup()
        {
            PlayShowAnimation(
                CustomPromptProOverlay,
                CustomPromptProScaleTransform,
                CustomPromptProTranslateTransform);
            // Tracks the paywall view only when frmRecord.Mixpanel is set. The null-conditional
            // call skips it otherwise.
            frmRecord.Mixpanel?.TrackPaywallViewedAsync("custom_prompts");
        }

        private void btnCustomPromptProNotNow_Click(object sender, RoutedEventArgs e)
        {
            PlayHideAnimation(
                CustomPromptProOverlay,
                CustomPromptProScaleTransform,
                CustomPromptProTranslateTransform);
        }

        private void btnCustomPromptProSeePlans_Click(object sender, RoutedEventArgs e)
        {
            PlayHideAnimation(
                CustomPromptProOverlay,
                CustomPromptProScaleTransform,
                CustomPromptProTranslateTransform);
            // After hiding the overlay, it records an upgrade click with "free" and moves both the
            // prompt area and the selection state to the Subscription section.
            frmRecord.Mixpanel?.TrackUpgradeClickedAsync("free");
            UpdatePromptUI("Subscription");
            UpdateSelectionUI("Subscription");
        }

        private void CustomPromptProOverlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a click on the overlay backdrop itself, not on controls inside it, acts like
            // "Not now".
            if (e.OriginalSource == CustomPromptProOverlay)
                btnCustomPromptProNotNow_Click(sender, e);
        }
        #endregion
        #endregion

        #endregion
    }
}
