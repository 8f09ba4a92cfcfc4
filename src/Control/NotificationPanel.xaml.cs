/*
 * A WPF control that shows one saved group of text results (original transcript plus refined
 * versions), pages through them, and lets the user copy, save, delete or re-run a refinement.
 * resultIdx indexes into objNotificationList and is the shared cursor: every handler reads or
 * writes the item at that position. A refinement runs either from the refine icon or from a prompt
 * chip in the picker. Both go through APIHelper, mostly via TranscribeAndPaste, then parse
 * completionResultText and the timing fields into clsHelper static fields. The result is written
 * into the in-memory item and into the persisted group found by alertGroupId, and a log call is
 * made. Window_Load has to run first because it captures strOrgText, which display and logging
 * both read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using FendaNo.Helper;
using FendaNo.Model;
using Button = System.Windows.Controls.Button;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
namespace FendaNo.Control
{
    public partial class NotificationPanel : UserControl
    {
        /// <summary>
        /// Starts at 1, so with two or more items the first item shown is the second one. With a
        /// single item, DisplayCurrentText clamps it to 0 (Count 1 gives resultIdx 0). Item 0 also
        /// serves as the source text in TranscribeAndPaste and in the one-off refine path.
        /// </summary>
        private int resultIdx = 1;
        /// <summary>
        /// Original text copied from item 0 at load. It is shown for "Transcript Only" items and
        /// copied into clsHelper.rowText before each log call.
        /// </summary>
        private string strOrgText = "";
        private List<AlertWindowResponseModel> responseText;
        /// <summary>
        /// Matched against UniqueGUID in the persisted notification file to find this panel's group
        /// for updates and deletion.
        /// </summary>
        private string alertGroupId;
        /// <summary>
        /// Holds the caller's list reference as passed, so items added or edited here change that
        /// same list.
        /// </summary>
        private List<AlertWindowResponseModel> objNotificationList;
        /// <summary>
        /// Given a fresh source on each TranscribeAndPaste1 call; its token is handed to
        /// OpenAIManager.
        /// </summary>
        private CancellationTokenSource? cts;   //Alert Window cancel tocken
        /// <summary>
        /// Only stores the arguments; the first render is deferred to the Loaded event.
        /// </summary>
        public NotificationPanel(string _alertGroupId, List<AlertWindowResponseModel> _notification)
        {
            this.InitializeComponent();
            this.alertGroupId = _alertGroupId;
            this.objNotificationList = _notification;
            Loaded += Window_Load;
        }

        private void Window_Load(object sender, RoutedEventArgs e)
        {
            // The null-conditional comparison is false for a null list, so strOrgText stays empty
            // and DisplayCurrentText then returns early.
            if (objNotificationList?.Count > 0)
            {
                strOrgText = objNotificationList[0].RefineText;
            }
            // Also clamps resultIdx into range before anything reads it.
            DisplayCurrentText();
        }

        /// <summary>
        /// Re-runs refinement for the item at resultIdx. "One-Off Prompt" items send item 0's text
        /// with the item's own PromptText and -1 as the prompt id. Every other type goes through
        /// TranscribeAndPaste using the item's PromptID. On success it updates the label, the
        /// in-memory item and the saved file, then logs timings.
        /// </summary>
        private async void picRefrainText_Click(object sender, EventArgs e)
        {
            // Guards against an index past the end, e.g. Count 2 with resultIdx 2; the click does
            // nothing.
            if (objNotificationList == null || objNotificationList.Count <= resultIdx)
            {
                return;
            }

            // Transcript items cannot be refined; DisplayCurrentText also disables the icon for
            // them.
            if (objNotificationList[resultIdx].PromptType == "Transcribe Text")
            {
                return;
            }

            // The loader replaces the refine icon while the request runs. The finally block
            // restores both on every exit, including the early return inside the try.
            picRefrain.Visibility = Visibility.Collapsed;
            btnLoader.Visibility = Visibility.Visible;
            ResponseModel refineTextResponse = null;
            AlertWindowResponseModel objRefrainText = objNotificationList[resultIdx];
            try
            {
                if (objRefrainText.PromptType == "One-Off Prompt")
                {
                    refineTextResponse = await APIHelper.AlertWindowRefineText(objNotificationList[0].RefineText, objRefrainText.PromptText, -1, clsHelper.defaultUserToggle, default, true);
                }
                else
                {
                    refineTextResponse = await TranscribeAndPaste(objRefrainText.PromptID);
                }

                // A missing response or missing Data shows a warning, writes a local and a remote
                // log entry, and returns; no fields are changed.
                if (refineTextResponse == null || refineTextResponse.Data == null)
                {
                    clsHelper.ShowMessage(refineTextResponse?.Message ?? "Something went wrong durin refine thetext . Please try again.", clsHelper.MessageDisplayLevel.Warning, 5);
                    ExceptionLogger.Log(refineTextResponse?.Message ?? "picRefrainText :Unexpected Error while refine the text.", null, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "HistoryNotificationCard_picRefrainText_Click", refineTextResponse?.Message ?? "picRefrainText :Unexpected Error while refine the text.", refineTextResponse?.Message ?? "picRefrainText :Unexpected Error while refine the text.");
                    return;
                }

                // Data is re-serialised and parsed as JSON. GetProperty throws if
                // completionResultText is absent, and that exception is handled by the catch
                // below.
                JsonElement apiResponse = JsonDocument.Parse(refineTextResponse.Data?.ToString() ?? "{}").RootElement;

                clsHelper.rowText = strOrgText;
                clsHelper.refineText = apiResponse.GetProperty("completionResultText").GetString() ?? string.Empty;
                // Timing values may arrive as text with a trailing "s". "1.25s" trims to "1.25"
                // and parses with the invariant culture to 1.25. A missing or unparsable value
                // becomes 0. The completion time below follows the same rule.
                clsHelper.whisperAPIProcess = apiResponse.TryGetProperty("whisperTime", out JsonElement whisperProc) &&
                                          double.TryParse(whisperProc.ToString().TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out double whisperVal) ? whisperVal : 0;

                clsHelper.chatComplitionAPIProcess = apiResponse.TryGetProperty("completionTime", out JsonElement chatProc) &&
                                              double.TryParse(chatProc.ToString().TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out double chatVal) ? chatVal : 0;

                // Only the body text changes here; the prompt type label keeps what
                // DisplayCurrentText set.
                lblPromptText.Text = clsHelper.refineText;
                objNotificationList[resultIdx].RefineText = clsHelper.refineText;

                // Persistence reloads the file and edits the saved copy of this group at the same
                // index. This relies on the group existing and having an item at resultIdx;
                // otherwise the exception is handled by the catch.
                List<AlertWindowResponseGroupModel> listAlert = clsHelper.NotificationLoadFromFile();
                if (listAlert != null)
                {
                    if (listAlert.Count > 0)
                    {
                        listAlert.Find(x => x.UniqueGUID == alertGroupId).objAlertList[resultIdx].RefineText = clsHelper.refineText;
                        clsHelper.NotificationSaveInFile(listAlert);
                    }
                }

                // In developer mode the system prompt is prepended with a single space between the
                // two.
                string strPrompt = clsHelper.defaulttglDeveloperMode ? (clsHelper.defaultSystemPrompt + " " + clsHelper.defaultPromptText) : clsHelper.defaultPromptText;
                string strPromptText = "";
                // The raw text is trimmed and all double quotes removed, e.g. ` "Hi" ` becomes
                // `Hi`.
                string strInputText = clsHelper.rowText.Trim().Replace("\"", "");

                // The log shape depends on the global settings, not on this item. With "Transcript
                // Only", no prompt text is sent. With the "User" toggle, everything goes in one
                // combined string. Otherwise the prompt and the input/output text are passed as
                // separate arguments.
                if (clsHelper.defaultPrompt == "Transcript Only")
                {
                    clsHelper.AlertWindowLogSettingsAndApiCall(objNotificationList[resultIdx].PromptType, strPrompt, "", clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "TranscriptOnly");
                }
                else if (clsHelper.defaultUserToggle == "User")
                {
                    strPromptText = strPrompt + "\n\nInput Text:\n" + strInputText + "\n\n" + "Return only the output text, without wrapping it in tags or adding any labels:" + "\n" + clsHelper.refineText;
                    clsHelper.AlertWindowLogSettingsAndApiCall(objNotificationList[resultIdx].PromptType, strPromptText, "", clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "CustomPrompt");
                }
                else
                {
                    strPromptText = "Input Text:\n" + strInputText + "\n\n" + "Return only the output text, without wrapping it in tags or adding any labels:" + "\n" + clsHelper.refineText;
                    clsHelper.AlertWindowLogSettingsAndApiCall(objNotificationList[resultIdx].PromptType, strPrompt, strPromptText, clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "CustomPrompt");
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An error occured during the Refrain the text: " + ex.Message, clsHelper.MessageDisplayLevel.Warning, 5);
                ExceptionLogger.Log("GoogleLoginButton :Unexpected Error while loading the application.", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "HistoryNotificationCard_picRefrainText_Click", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "Exception in  HistoryNotificationCard_picRefrainText_Click");
            }
            finally
            {
                picRefrain.Visibility = Visibility.Visible;
                btnLoader.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs a stored prompt, chosen by id, against the right source text and returns the raw
        /// API response, or null on any failure. Callers only need a null/Data check. When the list
        /// already holds an item for this prompt, the source is item 0's text if item 0 is a
        /// transcript, otherwise the current item's text. Otherwise the source is item 0 of the
        /// persisted group.
        /// </summary>
        private async Task<ResponseModel> TranscribeAndPaste(int promptid)
        {
            try
            {
                string strText = "";
                OpenAIManager objOpenAiManager = new OpenAIManager();

                // The id must exist in the signed-in user's prompt list; an unknown id ends here
                // with null.
                var prompt = clsHelper.objUserPromptList?.FirstOrDefault(x => x.Id == promptid);

                if (prompt == null)
                {
                    clsHelper.ShowMessage("Prompt is not found.", clsHelper.MessageDisplayLevel.Error, 5);
                    ExceptionLogger.Log("Prompt is not found.", null, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "HistoryNotificationCard_TranscribeAndPaste", "Prompt is not found.", "Prompt is not found.");
                    return null;
                }

                var selected = objNotificationList?.FirstOrDefault(x => x.PromptID == promptid);

                if (selected != null && prompt != null)
                {
                    // Example: list [Transcribe Text, Fix Grammar] with resultIdx 1 sends item 0's
                    // transcript, not the earlier refined output.
                    strText = (objNotificationList.Count > 0 && objNotificationList[0].PromptType == "Transcribe Text")
                                    ? objNotificationList[0].RefineText
                                    : objNotificationList[resultIdx].RefineText;

                    ResponseModel refineTextResponse = await APIHelper.AlertWindowRefineText(strText, "", prompt.Id, clsHelper.defaultUserToggle, default, true);
                    if (refineTextResponse == null || refineTextResponse.Data == null)
                    {
                        clsHelper.ShowMessage(refineTextResponse?.Message ?? "No response received from server.", clsHelper.MessageDisplayLevel.Debug, 5);
                        ExceptionLogger.Log(refineTextResponse?.Message ?? "No response received from server.", null, clsHelper.MessageDisplayLevel.Error);
                        ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "HistoryNotificationCard_TranscribeAndPaste", refineTextResponse?.Message ?? "No response received from server.", refineTextResponse?.Message ?? "No response received from server.");
                        return null;
                    }

                    return refineTextResponse;
                }

                // Fallback for prompts not yet present in this panel: reads the original text from
                // the saved copy of this group.
                var alertGroupModel = clsHelper.NotificationLoadFromFile()?.Find(x => x.UniqueGUID == alertGroupId);
                // The saved group must hold more than resultIdx items. With resultIdx 1 and one
                // saved item, strText stays empty and the next check returns null.
                if (alertGroupModel != null && alertGroupModel.objAlertList.Count > resultIdx)
                {
                    strText = alertGroupModel.objAlertList[0].RefineText;
                }

                if (string.IsNullOrWhiteSpace(strText))
                {
                    clsHelper.ShowMessage("No original text found.", clsHelper.MessageDisplayLevel.Info, 5);
                    ExceptionLogger.Log("No original text found.", null, clsHelper.MessageDisplayLevel.Error);
                    return null;
                }

                // Same request as above. The caller, not this method, parses completionResultText
                // from Data.
                ResponseModel apiResponse = await APIHelper.AlertWindowRefineText(strText, "", prompt.Id, clsHelper.defaultUserToggle, default, true);

                if (apiResponse?.Data == null)
                {
                    clsHelper.ShowMessage(apiResponse?.Message ?? "No response received from server.", clsHelper.MessageDisplayLevel.Debug, 5);
                    ExceptionLogger.Log(apiResponse?.Message ?? "No response received from server.", null, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "HistoryNotificationCard_TranscribeAndPaste", apiResponse?.Message ?? "No response received from server.", apiResponse?.Message ?? "No response received from server.");
                    return null;
                }
                return apiResponse;
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage(ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("An Error Occure during Transcribe the text", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "HistoryNotificationCard_TranscribeAndPaste", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An Error Occure during Transcribe the text" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns refined text directly from OpenAIManager instead of a ResponseModel, passing
        /// clsHelper.defaultPromptModel and the prompt's title and text. When both the list item
        /// and the stored prompt exist, it refines strOrgText. Otherwise it refines item 0 of the
        /// saved group. Any exception, including a missing prompt reaching the else branch, shows a
        /// warning and returns an empty string.
        /// </summary>
        private async Task<string> TranscribeAndPaste1(int promptid)
        {
            try
            {
                OpenAIManager objOpenAiManager = new OpenAIManager();
                string pasteData = clsHelper.defaultPromptModel;
                // Each call replaces cts with a new source whose token goes to the request.
                cts = new CancellationTokenSource();
                AlertWindowResponseModel? selectedResponse = objNotificationList.FirstOrDefault(x => x.PromptID == promptid);
                UserPromptViewModel? selectedPrompt = clsHelper.objUserPromptList.FirstOrDefault(x => x.Id == promptid);
                if (selectedResponse != null && selectedPrompt != null)
                {
                    return await objOpenAiManager.AlertWindowRefineText(strOrgText, pasteData, selectedPrompt.PromptTitle, selectedPrompt.PromptText, cts.Token);
                }
                else
                {
                    string strText = "";
                    List<AlertWindowResponseGroupModel> listAlert = clsHelper.NotificationLoadFromFile();

                    if (listAlert != null && listAlert.Count > 0)
                    {
                        AlertWindowResponseGroupModel alertGroupModel = listAlert.Find(x => x.UniqueGUID == alertGroupId);

                        if (alertGroupModel != null && alertGroupModel.objAlertList.Count > resultIdx)
                        {
                            // Same index rule as in TranscribeAndPaste: the group needs more than
                            // resultIdx items, and the text itself comes from item 0.
                            strText = alertGroupModel.objAlertList[0].RefineText;
                        }
                    }
                    return await objOpenAiManager.AlertWindowRefineText(strText, pasteData, selectedPrompt.PromptTitle, selectedPrompt.PromptText, cts.Token);
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage(ex.Message, clsHelper.MessageDisplayLevel.Warning, 5);
                return "";
            }
        }

        /// <summary>
        /// Leaves the prompt picker and restores the main result view and pager; the reverse of
        /// btnPromptOpt_Click.
        /// </summary>
        private void picHideCustomPrompt_Click(object sender, EventArgs e)
        {
            CombinedPrompt.Visibility = Visibility.Visible;
            CustomPrompt.Visibility = Visibility.Collapsed;
            Pagination.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Copies the current item's text. Gives feedback by swapping in a green check icon and
        /// opening a tooltip above the icon. After 800 ms the icon is restored, and after another
        /// 800 ms the tooltip closes, about 1.6 s in total.
        /// </summary>
        private async void picCopyResult_Click(object sender, MouseButtonEventArgs e)
        {
            if (resultIdx < 0 || resultIdx >= objNotificationList.Count) return;

            AlertWindowResponseModel obj = objNotificationList[resultIdx];

            // Kept so the exact original image can be put back after the delay.
            var originalSource = picCopyResult.Source;
            picCopyResult.Source = new BitmapImage(new Uri("/Resources/GreenChecked.png", UriKind.Relative));
            ClipboardHelper.CopyText(obj.RefineText);

            // StaysOpen is true, so the tooltip only closes when IsOpen is set to false below.
            ToolTip copiedTooltip = new ToolTip
            {
                Content = obj.PromptType == "Transcribe Text" ? "Transcribe text copied to the clipboard!" : "Refine text copied to the clipboard!",
                PlacementTarget = picCopyResult,
                Placement = PlacementMode.Custom,
                Style = (Style)Application.Current.FindResource("HistoryPanelCustomTooltipStyle"),
                StaysOpen = true,
                FontFamily = (FontFamily)Application.Current.FindResource("PoppinsRegular"),
                FontSize = 12,
                FontWeight = FontWeights.Medium
            };

            // Centres the popup horizontally and puts it 10 px above the icon. Example: target 24
            // wide, popup 180×30 gives x = (24−180)/2 = −78 and y = −40.
            copiedTooltip.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
            {
                double x = (targetSize.Width - popupSize.Width) / 2;
                double y = -popupSize.Height - 10;
                return new[] { new CustomPopupPlacement(new Point(x, y), PopupPrimaryAxis.Horizontal) };
            };
            copiedTooltip.IsOpen = true;

            await Task.Delay(800);
            picCopyResult.Source = originalSource;

            await Task.Delay(800);
            copiedTooltip.IsOpen = false;
        }

        /// <summary>
        /// Steps back one item; the index stops at 0 and does not wrap.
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
        /// Steps forward one item; the index stops at Count − 1.
        /// </summary>
        private void picRightArrow_Click(object sender, EventArgs e)
        {
            if (resultIdx < objNotificationList.Count - 1)
            {
                resultIdx++;
                DisplayCurrentText();
            }
        }

        /// <summary>
        /// Renders the item at resultIdx. It clamps the index first: resultIdx 5 with 3 items
        /// becomes 2 and the counter reads "3 of 3". It then enables or disables the refine icon
        /// and fills the labels. An empty or null list leaves the view untouched.
        /// </summary>
        private void DisplayCurrentText()
        {
            if (objNotificationList == null || objNotificationList.Count == 0)
            {
                return;
            }

            if (resultIdx < 0) resultIdx = 0;
            if (resultIdx >= objNotificationList.Count) resultIdx = objNotificationList.Count - 1;

            AlertWindowResponseModel currentResponse = objNotificationList[resultIdx];

            // For transcript items the refine icon fades to 0.3 opacity. Hit testing is turned off
            // so clicks do not reach it, and the cursor shows an arrow.
            bool isRefineDisabled = currentResponse.PromptType == "Transcribe Text";
            picRefrain.Opacity = isRefineDisabled ? 0.3 : 1;
            picRefrain.IsHitTestVisible = !isRefineDisabled;

            picRefrain.Cursor = isRefineDisabled ? Cursors.Arrow : Cursors.Hand;

            // Dispatcher.Invoke runs the block synchronously; called from the UI thread, it runs
            // inline.
            Application.Current.Dispatcher.Invoke(() =>
            {
                lblPromptType.Visibility = Visibility.Visible;
                lblPromptText.Visibility = Visibility.Visible;
                lblCount.Visibility = Visibility.Visible;

                lblCount.Text = $"{resultIdx + 1} of {objNotificationList.Count}";

                // Items typed "Transcript Only" show the original text under the label "Transcribe
                // Text", not their own RefineText.
                if (currentResponse.PromptType == "Transcript Only")
                {
                    lblPromptType.Text = "Transcribe Text";
                    lblPromptText.Text = strOrgText;
                }
                else
                {
                    lblPromptType.Text = currentResponse.PromptType.Replace("&", "&&");
                    lblPromptText.Text = currentResponse.RefineText;
                }

                // A missing timestamp shows as blank.
                txtDateTime.Text = currentResponse.CreatedDateTime ?? "";
                lblPromptType.UpdateLayout();
                lblPromptText.UpdateLayout();
            });

        }

        /// <summary>
        /// Removes this panel's group from the saved file, then removes the control from its parent
        /// Panel. A group that is not found leaves the file content unchanged, but it is still
        /// re-saved and the panel is still removed. Any exception only shows a message.
        /// </summary>
        private void picDeleteRecentNotes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<AlertWindowResponseGroupModel> loadedResponses = clsHelper.NotificationLoadFromFile();
                AlertWindowResponseGroupModel objAlert = loadedResponses.Find(x => x.UniqueGUID == alertGroupId);
                if (objAlert != null) { loadedResponses.Remove(objAlert); }
                clsHelper.NotificationSaveInFile(loadedResponses);
                if (this.Parent is Panel parentPanel)
                {
                    parentPanel.Children.Remove(this);
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Sorry try again later!" + ex.Message, clsHelper.MessageDisplayLevel.Warning, 5);
            }
        }

        /// <summary>
        /// Switches to the prompt picker and rebuilds its chips. Clearing first means repeated
        /// opens do not duplicate chips. One chip is built for each active prompt, and every
        /// element in a chip carries the prompt in its Tag.
        /// </summary>
        private void btnPromptOpt_Click(object sender, RoutedEventArgs e)
        {
            CombinedPrompt.Visibility = Visibility.Collapsed;
            CustomPrompt.Visibility = Visibility.Visible;
            Pagination.Visibility = Visibility.Collapsed;
            PromptListPanel.Children.Clear();

            if (clsHelper.objUserPromptList != null && clsHelper.objUserPromptList.Count > 0)
            {
                foreach (UserPromptViewModel? prompt in clsHelper.objUserPromptList)
                {
                    if (prompt.IsActive)
                    {
                        // Mutates the shared prompt object, so the icon and flags stay on the
                        // items in clsHelper.objUserPromptList. It also resets DataContext once
                        // per prompt.
                        SetPromptIconAndFlags(prompt);
                        var imgPrompt = new Image
                        {
                            Width = 20,
                            Height = 20,
                            Margin = new Thickness(5, 0, 5, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            Tag = prompt
                        };

                        if (!string.IsNullOrWhiteSpace(prompt.IconPath))
                        {
                            // The pack URIs set above are absolute; RelativeOrAbsolute also
                            // accepts plain relative paths.
                            imgPrompt.Source = new BitmapImage(new Uri(prompt.IconPath, UriKind.RelativeOrAbsolute));
                        }

                        var lblWord = new TextBlock
                        {
                            Text = string.IsNullOrWhiteSpace(prompt.PromptTitle) ? "Prompt Type" : prompt.PromptTitle.Trim(),
                            Foreground = System.Windows.Media.Brushes.White,
                            FontFamily = Application.Current.TryFindResource("PoppinsRegular") as FontFamily ?? new FontFamily("Segoe UI"),
                            FontWeight = FontWeights.Regular,
                            FontSize = 12,
                            Margin = new Thickness(0, 8, 5, 8),
                            Tag = prompt
                        };

                        var stackPanel = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        stackPanel.Children.Add(imgPrompt);
                        stackPanel.Children.Add(lblWord);

                        var tagBorder = new Border
                        {
                            Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                            BorderBrush = new SolidColorBrush(Color.FromRgb(69, 72, 73)),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(15),
                            Margin = new Thickness(5),
                            Padding = new Thickness(5, 0, 5, 0),
                            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                            Child = stackPanel,
                            Cursor = Cursors.Hand,
                            Tag = prompt
                        };

                        // A click anywhere on the chip forwards the TextBlock as sender, because
                        // the handler only accepts a TextBlock whose Tag is a prompt.
                        tagBorder.MouseLeftButtonDown += (s, e) => LblWord_MouseLeftButtonDown(lblWord, e);

                        // Hovering darkens the chip; leaving restores the same grey it was created
                        // with.
                        tagBorder.MouseEnter += (s, args) =>
                        {
                            tagBorder.Background = new SolidColorBrush(Color.FromRgb(36, 36, 36));
                        };

                        tagBorder.MouseLeave += (s, args) =>
                        {
                            tagBorder.Background = new SolidColorBrush(Color.FromRgb(60, 60, 60));
                        };
                        PromptListPanel.Children.Add(tagBorder);
                    }
                }
            }
        }

        /// <summary>
        /// Assigns each chip an icon by title. IsEditable is true only for user prompts
        /// (SysPromptId 0). For the listed titles other than "Transcript Only", ShowOnlyPreview is
        /// true for system prompts. "Transcript Only" leaves ShowOnlyPreview as it was. The default
        /// case sets ShowOnlyPreview when SysPromptId is 0.
        /// </summary>
        private void SetPromptIconAndFlags(UserPromptViewModel prompt)
        {
            switch (prompt.PromptTitle)
            {
                case "Transcript Only":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_TranscribeOnly.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    break;

                case "Fix Grammar":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_FixGrammar.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId != 0;
                    break;

                case "Format Text":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_FormatText.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId != 0;
                    break;

                case "Ask GPT":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_AskGPT.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId != 0;
                    break;

                case "Professional":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_Professional.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId != 0;
                    break;

                case "Casual":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_Casual.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId != 0;
                    break;

                case "Rephrase":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_Rephrase.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId != 0;
                    break;

                case "Organize Thoughts":
                    prompt.IconPath = "pack://application:,,,/Resources/Circle_OrganizeThoughts.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId != 0;
                    break;

                default:
                    prompt.IconPath = "pack://application:,,,/Resources/CheckSquare.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId == 0;
                    break;
            }

            // Setting null and then this forces every binding to re-read, which assigning the same
            // object again would not do.
            DataContext = null;
            DataContext = this;
        }

        /// <summary>
        /// Handles a chip click: returns to the main view with the loader showing, then refines
        /// with the chosen prompt. The result either updates the first item with that PromptID or
        /// is appended as a new item, and becomes current. It is then logged and saved. A
        /// "Transcript Only" chip with an existing transcript item just jumps to that item.
        /// </summary>
        private async void LblWord_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            picRefrain.Visibility = Visibility.Collapsed;
            btnLoader.Visibility = Visibility.Visible;
            CombinedPrompt.Visibility = Visibility.Visible;
            CustomPrompt.Visibility = Visibility.Collapsed;
            Pagination.Visibility = Visibility.Visible;

            if (sender is TextBlock lblWord && lblWord.Tag is UserPromptViewModel selectedPrompt)
            {
                try
                {
                    int promptid = selectedPrompt.Id;
                    ResponseModel refineTextResponse = await TranscribeAndPaste(promptid);

                    if (refineTextResponse == null || refineTextResponse.Data == null)
                    {
                        clsHelper.ShowMessage(refineTextResponse?.Message ?? "No response received from server.", clsHelper.MessageDisplayLevel.Debug, 5);
                        ExceptionLogger.Log(refineTextResponse?.Message ?? "No response received from server.", null, clsHelper.MessageDisplayLevel.Error);
                        ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "HistoryNotificationCard_LblWord_MouseLeftButtonDown", refineTextResponse?.Message ?? "No response received from server.", refineTextResponse?.Message ?? "No response received from server.");
                        return;
                    }
                    // Parsed the same way as in picRefrainText_Click; a missing
                    // completionResultText throws into the catch.
                    JsonElement apiResponse = JsonDocument.Parse(refineTextResponse.Data?.ToString() ?? "{}").RootElement;

                    clsHelper.rowText = strOrgText;
                    clsHelper.refineText = apiResponse.GetProperty("completionResultText").GetString() ?? string.Empty;
                    clsHelper.whisperAPIProcess = apiResponse.TryGetProperty("whisperTime", out JsonElement whisperProc) &&
                                              double.TryParse(whisperProc.ToString().TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out double whisperVal) ? whisperVal : 0;

                    clsHelper.chatComplitionAPIProcess = apiResponse.TryGetProperty("completionTime", out JsonElement chatProc) &&
                                                  double.TryParse(chatProc.ToString().TrimEnd('s'), NumberStyles.Float, CultureInfo.InvariantCulture, out double chatVal) ? chatVal : 0;

                    // FirstOrDefault means that when several items share a PromptID, the earliest
                    // one is updated.
                    AlertWindowResponseModel? selectedResponse = objNotificationList.FirstOrDefault(x => x.PromptID == selectedPrompt.Id);

                    // The response has already filled the clsHelper fields, but this branch only
                    // navigates: the list, file and log are left untouched.
                    if (selectedPrompt.PromptTitle == "Transcript Only")
                    {
                        var transcribeResponse = objNotificationList.FirstOrDefault(x => x.PromptType == "Transcribe Text");
                        if (transcribeResponse != null)
                        {
                            resultIdx = objNotificationList.IndexOf(transcribeResponse);
                            DisplayCurrentText();
                            return;
                        }
                    }

                    if (selectedResponse == null)
                    {
                        // The in-memory item gets a timestamp in "yyyy-MMM-dd hh:mm tt" form
                        // (12-hour clock with an AM/PM marker) and the prompt's display text.
                        var newResponse = new AlertWindowResponseModel
                        {
                            PromptID = selectedPrompt.Id,
                            PromptType = selectedPrompt.PromptTitle.Replace("&", "&&"),
                            PromptText = selectedPrompt.PromptDispText,
                            RefineText = clsHelper.refineText,
                            CreatedDateTime = DateTime.Now.ToString("yyyy-MMM-dd hh:mm tt"),
                        };
                        objNotificationList.Add(newResponse);
                        lblPromptType.Text = newResponse.PromptType;
                        lblPromptText.Text = clsHelper.refineText;
                        // A new item is always last, so the view moves to the end of the list.
                        resultIdx = objNotificationList.Count - 1;
                    }
                    else
                    {
                        selectedResponse.RefineText = clsHelper.refineText;
                        lblPromptType.Text = selectedResponse.PromptType;
                        lblPromptText.Text = clsHelper.refineText;
                        // An existing version is updated in place, then redrawn, logged and saved
                        // below.
                        resultIdx = objNotificationList.IndexOf(selectedResponse);
                    }

                    // Redraws from the item at resultIdx, replacing the label values set just
                    // above with the same data through the usual clamping and icon rules.
                    DisplayCurrentText();

                    string strPrompt = clsHelper.defaulttglDeveloperMode ? (clsHelper.defaultSystemPrompt + " " + clsHelper.defaultPromptText) : clsHelper.defaultPromptText;
                    string strPromptText = "";
                    string strInputText = clsHelper.rowText.Trim().Replace("\"", "");

                    if (clsHelper.defaultPrompt == "Transcript Only")
                    {
                        clsHelper.AlertWindowLogSettingsAndApiCall(selectedPrompt.PromptTitle, strPrompt, "", clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "TranscriptOnly");
                    }
                    else if (clsHelper.defaultUserToggle == "User")
                    {
                        strPromptText = strPrompt + "\n\nInput Text:\n" + strInputText + "\n\n" + "Return only the output text, without wrapping it in tags or adding any labels:" + "\n" + clsHelper.refineText;
                        clsHelper.AlertWindowLogSettingsAndApiCall(selectedPrompt.PromptTitle, strPromptText, "", clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "CustomPrompt");
                    }
                    else
                    {
                        strPromptText = "Input Text:\n" + strInputText + "\n\n" + "Return only the output text, without wrapping it in tags or adding any labels:" + "\n" + clsHelper.refineText;
                        clsHelper.AlertWindowLogSettingsAndApiCall(selectedPrompt.PromptTitle, strPrompt, strPromptText, clsHelper.mp3AudioProcess, clsHelper.whisperAPIProcess, clsHelper.chatComplitionAPIProcess, "CustomPrompt");
                    }

                    // The saved group is matched to memory by position. If it has an item at
                    // resultIdx, that item is updated; otherwise a new item is appended. Example:
                    // memory holds 3 items, the file holds 2, and the new item is at index 2; 2 >
                    // 2 is false, so it is appended as the third saved item.
                    List<AlertWindowResponseGroupModel> loadedResponses = clsHelper.NotificationLoadFromFile();
                    if (loadedResponses != null && loadedResponses.Count > 0)
                    {
                        AlertWindowResponseGroupModel alertGroup = loadedResponses.Find(x => x.UniqueGUID == alertGroupId);
                        if (alertGroup != null)
                        {
                            if (alertGroup.objAlertList.Count > resultIdx)
                            {
                                alertGroup.objAlertList[resultIdx].RefineText = clsHelper.refineText;
                            }
                            else
                            {
                                // Unlike the in-memory copy, the saved item has no PromptText, and
                                // its timestamp is ToLongTimeString (time only).
                                var newResponse = new AlertWindowResponseModel
                                {
                                    PromptID = selectedPrompt.Id,
                                    PromptType = selectedPrompt.PromptTitle.Replace("&", "&&"),
                                    RefineText = clsHelper.refineText,
                                    CreatedDateTime = DateTime.Now.ToLongTimeString(),
                                };
                                alertGroup.objAlertList.Add(newResponse);
                            }
                            clsHelper.NotificationSaveInFile(loadedResponses);
                        }
                    }
                }
                catch (Exception ex)
                {
                    clsHelper.ShowMessage("An error occured during the Refrain the text: " + ex.Message, clsHelper.MessageDisplayLevel.Warning, 5);
                    ExceptionLogger.Log("LblWord_MouseLeftButtonDown :Unexpected Error while refine the text.", ex, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "HistoryNotificationCard_LblWord_MouseLeftButtonDown", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "Exception in  HistoryNotificationCard_LblWord_MouseLeftButtonDown");
                }
                finally
                {
                    picRefrain.Visibility = Visibility.Visible;
                    btnLoader.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Plain copy of the current item's text with no visual feedback; an out-of-range index
        /// copies nothing.
        /// </summary>
        private void picCopyResultRecentNotes_Click(object sender, RoutedEventArgs e)
        {
            if (resultIdx >= 0 && resultIdx < objNotificationList.Count)
            {
                ClipboardHelper.CopyText(objNotificationList[resultIdx].RefineText);
            }
        }

        /// <summary>
        /// Opens the save-notes dialog with a new model carrying only the type, text and GPT model.
        /// ShowDialog blocks until the dialog closes.
        /// </summary>
        private void picSaveRecentNotes_Click(object sender, RoutedEventArgs e)
        {
            if (resultIdx >= 0 && resultIdx < objNotificationList.Count)
            {
                AlertWindowResponseModel obj = objNotificationList[resultIdx];
                frmSaveNotes frmSaveNotes = new frmSaveNotes(new AlertWindowResponseModel
                {
                    PromptType = obj.PromptType,
                    RefineText = obj.RefineText,
                    GPTModel = obj.GPTModel
                });
                frmSaveNotes.ShowDialog();
            }
        }
        /// <summary>
        /// Builds a tooltip when one is about to open. Known Tag values map to fixed texts; other
        /// tags, or a non-string Tag, leave the element's tooltip unchanged. A new ToolTip is
        /// attached on each opening, with zero show delays.
        /// </summary>
        private void PromptItem_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            if (element == null || element.Tag is not string name)
                return;

            string content = name switch
            {
                "ChangePrompt" => "Change Prompt",
                "RefrainText" => "Refine Text",
                "CopyRefineText" => "Copy Text",
                "Delete" => "Delete Prompt",
                _ => string.Empty
            };

            if (string.IsNullOrWhiteSpace(content))
                return;

            ToolTip tooltip = new ToolTip
            {
                Content = content,
                Style = (Style)Application.Current.FindResource("CustomTooltipStyle"),
                Placement = PlacementMode.Custom,
                FontFamily = (FontFamily)Application.Current.FindResource("PoppinsRegular"),
                FontWeight = FontWeights.Regular,
                FontSize = 12,
            };

            ToolTipService.SetToolTip(element, tooltip);
            ToolTipService.SetInitialShowDelay(element, 0);
            ToolTipService.SetBetweenShowDelay(element, 0);
            ToolTipService.SetHasDropShadow(element, true);

            tooltip.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
            {
                // PointToScreen needs the element to be connected to a presentation source, so an
                // element not yet loaded or connected gets the below-centre placement.
                if (!element.IsLoaded || PresentationSource.FromVisual(element) == null)
                {
                    // Default to bottom placement while loading
                    var defaultPosition = new Point(
                        (targetSize.Width - popupSize.Width) / 2,
                        targetSize.Height + 5);

                    return new CustomPopupPlacement[]
                    {
                        new CustomPopupPlacement(defaultPosition, PopupPrimaryAxis.Horizontal)
                    };
                }

                var screenPoint = element.PointToScreen(new Point(0, 0));

                // Calculate potential positions
                var topPosition = new Point(
                    (targetSize.Width - popupSize.Width) / 2,
                    -popupSize.Height - 5);

                var bottomPosition = new Point(
                    (targetSize.Width - popupSize.Width) / 2,
                    targetSize.Height + 5);

                // Check top space availability
                bool showAbove = (screenPoint.Y - popupSize.Height - 10) > 0;

                // Schedule pointer visibility update after layout
                tooltip.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (tooltip.Template == null)
                        return;

                    var topPointer = tooltip.Template.FindName("TopPointer", tooltip) as Polygon;
                    if (topPointer == null)
                        return;

                    var bottomPointer = tooltip.Template.FindName("BottomPointer", tooltip) as Polygon;
                    if (bottomPointer == null)
                        return;

                    topPointer.Visibility = showAbove ? Visibility.Collapsed : Visibility.Visible;
                    bottomPointer.Visibility = showAbove ? Visibility.Visible : Visibility.Collapsed;
                }), DispatcherPriority.Loaded);

                // Exactly one placement is offered, so WPF uses it as computed.
                return new CustomPopupPlacement[]
                {
                    new CustomPopupPlacement(
                        showAbove ? topPosition : bottomPosition,
                        PopupPrimaryAxis.Horizontal)
                };
            };
        }
    }
}
