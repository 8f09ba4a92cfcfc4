/*
 * Code-behind for the prompt and general-settings tabs of the settings window. The user prompt
 * list can be reordered by dragging, filtered by a search box, and clicked to offer a prompt as
 * the device default. The system prompt can be saved to or restored from the server. The
 * general-settings toggles and steppers write to clsHelper fields, persist through
 * clsHelper.SaveValue and record changes through LogRtSetting. clsHelper.objUserPromptList is the
 * master list; localPromptList and the ListBox ItemsSource are rebuilt from it. Handlers check
 * _isInitializing so that loading values into controls does not save them back.
 */
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using FendaNo.Model;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
// ✅ Alias WPF Point explicitly
using WpfPoint = System.Windows.Point;
using FendaNo.Helper;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for frmSetting.xaml
    /// </summary>
    public partial class frmSetting : Window
    {
        // Drag-to-reorder state of the prompt list.
        private WpfPoint _dragStartPoint;
        /// <summary>
        /// The prompt being dragged. It is set when a drag starts in PromptItem_MouseMove and
        /// cleared after DoDragDrop returns; while it is null, PromptItem_DragOver does nothing.
        /// </summary>
        private UserPromptViewModel _draggedItem;
        /// <summary>
        /// True while DoDragDrop is running, so further MouseMove events cannot start a second
        /// drag.
        /// </summary>
        private bool _isDragging;
        /// <summary>
        /// Index the dragged item was last moved to during DragOver; -1 means no move yet in this
        /// drag. A DragOver that reports this same target index again skips the Move.
        /// </summary>
        private int _currentDropIndex = -1;
        /// <summary>
        /// Adorner layer of the ListBox that holds the ghost, kept so the ghost can be removed from
        /// the same layer when the drag ends.
        /// </summary>
        private AdornerLayer _adornerLayer;
        /// <summary>
        /// Floating copy of the dragged row. DragOver moves it to follow the cursor.
        /// </summary>
        private DragGhostAdorner _ghost;
        // Upper bound (ms) of the speech tail delay, the same bound clsHelper applies on load.
        private const int WS_TAIL_MAX = 1000;

        #region User Prompt Setting

        /// <summary>
        /// Shows every non-default prompt and updates its icon and flags before binding.
        /// </summary>
        private void RefreshPromptListUI()
        {
            // This Where is deferred, not materialised. The foreach below enumerates it once, and
            // the ListBox enumerates it again. Because it is not an ObservableCollection,
            // PromptItem_DragOver finds no collection to reorder while this source is bound.
            var visibleList = clsHelper.objUserPromptList
                .Where(x => !x.IsDefaultPrompt);

            // Set icons
            foreach (var item in visibleList)
                SetPromptIconAndFlags(item);

            // Setting ItemsSource to null first makes the ListBox rebuild its containers even when
            // the new source holds the same items.
            lstUserPrompts.ItemsSource = null;
            lstUserPrompts.ItemsSource = visibleList;
        }

        /// <summary>
        /// Runs repeatedly while a prompt is dragged over the list. It moves the ghost and reorders
        /// the bound collection live, so rows shift under the cursor before the drop.
        /// </summary>
        private void PromptItem_DragOver(object sender, DragEventArgs e)
        {
            // Drags that this window did not start carry no _draggedItem and are ignored.
            if (_draggedItem == null)
                return;

            // 🔹 Update ghost position only
            if (_ghost != null)
            {
                // The cursor position is taken relative to the ListBox, the element that owns the
                // adorner layer.
                WpfPoint currentPosition = e.GetPosition(lstUserPrompts);
                // The 6-pixel offset keeps the ghost slightly below and to the right of the
                // cursor.
                _ghost.UpdatePosition(new WpfPoint(
                    currentPosition.X + 6,
                    currentPosition.Y + 6
                ));
            }

            // 🔹 Find target item under cursor
            DependencyObject targetContainer = e.OriginalSource as DependencyObject;
            // OriginalSource is usually an element inside the row template, so the search walks up
            // to the ListBoxItem container.
            ListBoxItem targetListBoxItem = FindAncestor<ListBoxItem>(targetContainer);

            if (targetListBoxItem == null)
                return;

            // Maps the container back to its prompt. Hovering over the dragged row itself causes
            // no move.
            var targetItem = lstUserPrompts.ItemContainerGenerator.ItemFromContainer(targetListBoxItem) as UserPromptViewModel;
            if (targetItem == null || targetItem == _draggedItem)
                return;

            // ✅ Use the same collection as the view
            var view = CollectionViewSource.GetDefaultView(lstUserPrompts.ItemsSource);
            // Only an ObservableCollection source can be reordered with Move. A List bound by the
            // search handlers gives null here, so no live reordering happens while a search result
            // is shown.
            var collection = view?.SourceCollection as ObservableCollection<UserPromptViewModel>;
            if (collection == null)
                return;

            int oldIndex = collection.IndexOf(_draggedItem);
            int newIndex = collection.IndexOf(targetItem);

            // Example: dragging the item at index 1 over the item at index 3 moves it to index 3
            // and records 3. Later DragOver events that again resolve to index 3 then leave the
            // collection alone.
            if (oldIndex >= 0 && newIndex >= 0 && oldIndex != newIndex && newIndex != _currentDropIndex)
            {
                collection.Move(oldIndex, newIndex);
                _currentDropIndex = newIndex; // store last moved position
            }

            // Marking the event handled stops parent elements from processing the same DragOver.
            e.Handled = true;
        }

        /// <summary>
        /// Records where the press happened. PromptItem_MouseMove compares later positions against
        /// it, in the same window coordinates (GetPosition(null)), to tell a drag from a click.
        /// </summary>
        private void PromptItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
        }

        #region New Prompt drag drop to reset orders

        /// <summary>
        /// Starts a drag once the left button is held and the mouse has moved past the system drag
        /// threshold. It creates the ghost and then blocks in DoDragDrop until the drop or cancel.
        /// </summary>
        private void PromptItem_MouseMove(object sender, MouseEventArgs e)
        {
            // While DoDragDrop runs, mouse moves can still reach this handler; _isDragging keeps
            // them from starting a nested drag.
            if (_isDragging || e.LeftButton != MouseButtonState.Pressed)
                return;

            // Get current mouse position
            WpfPoint mousePos = e.GetPosition(null);
            // The difference is compared per axis below. For example, moving 2 px sideways and 1
            // px down stays under the usual thresholds and is treated as a click.
            Vector diff = _dragStartPoint - mousePos;

            // Ignore tiny movements that are not an intentional drag
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // The handler is attached to the ListBox itself, so sender gives both the container
            // generator and the adorner target.
            ListBox listBox = sender as ListBox;
            ListBoxItem item = FindAncestor<ListBoxItem>((DependencyObject)e.OriginalSource);
            if (item == null)
                return;

            // The dragged item is the bound view model, not the container. It is also the data
            // handed to DoDragDrop, and PromptItem_Drop reads it back by type.
            _draggedItem = listBox.ItemContainerGenerator.ItemFromContainer(item) as UserPromptViewModel;
            if (_draggedItem == null)
                return;

            // Mark dragging as active
            _isDragging = true;

            // The previous drag's move index is cleared, so the first DragOver of this drag can
            // move the item.
            _currentDropIndex = -1;

            // Calculate item's position relative to the ListBox
            WpfPoint itemPos = item.TranslatePoint(new WpfPoint(0, 0), listBox);

            // Get AdornerLayer for the ListBox
            _adornerLayer = AdornerLayer.GetAdornerLayer(listBox);

            // Create ghost adorner but DON'T update position yet
            _ghost = new DragGhostAdorner(listBox, item);
            // The ghost is added before DoDragDrop because DoDragDrop does not return until the
            // drag is over.
            _adornerLayer.Add(_ghost);

            // Update ghost position immediately at item's (0,0) relative to ListBox
            _ghost.UpdatePosition(itemPos);

            // Start drag-and-drop
            try
            {
                // Synchronous: DragOver and Drop are raised while this call is still on the stack.
                DragDrop.DoDragDrop(item, _draggedItem, DragDropEffects.Move);
            }
            finally
            {
                // Cleanup after drag ends
                _adornerLayer.Remove(_ghost);
                // The finally block runs even if the drag throws. It removes the ghost and clears
                // the drag state, so the next MouseMove can start a new drag.
                _ghost = null;
                _draggedItem = null;
                _isDragging = false;
            }
        }

        /// <summary>
        /// Completes a reorder. It finds the row under the drop point, moves the prompt within
        /// localPromptList, copies that order into the global list, renumbers the items, sends the
        /// ordered ids to the server, and rebinds the list.
        /// </summary>
        private async void PromptItem_Drop(object sender, DragEventArgs e)
        {
            // Data that is not a UserPromptViewModel, such as files dragged in from outside, is
            // ignored.
            if (!e.Data.GetDataPresent(typeof(UserPromptViewModel)))
                return;

            var droppedItem = e.Data.GetData(typeof(UserPromptViewModel)) as UserPromptViewModel;
            if (droppedItem == null)
                return;

            ListBox listBox = sender as ListBox;
            WpfPoint dropPos = e.GetPosition(listBox);

            // The target is found by hit-testing the drop point. A drop on empty space below the
            // last row returns null and changes nothing.
            var target = GetItemAtPosition(listBox, dropPos);
            if (target == null || droppedItem == target)
                return;

            // Reorder the same collection as the ListBox uses
            int oldIndex = localPromptList.IndexOf(droppedItem);
            // Indexes come from localPromptList, the collection that RefreshPromptBinding binds. A
            // prompt that is not in it gives -1 and stops the drop.
            int newIndex = localPromptList.IndexOf(target);

            if (oldIndex >= 0 && newIndex >= 0 && oldIndex != newIndex)
            {
                // The move changes the order of the local list. The global list is then cleared
                // and refilled in that same order, so both lists share the same objects in the new
                // sequence.
                localPromptList.Move(oldIndex, newIndex);

                // Sync with global list
                clsHelper.objUserPromptList.Clear();
                foreach (var item in localPromptList)
                    clsHelper.objUserPromptList.Add(item);

                // Update OrdNo & SeqNo
                for (int i = 0; i < localPromptList.Count; i++)
                {
                    // Numbering is 1-based and follows list position. For three prompts, OrdNo and
                    // SeqNo both become 1, 2 and 3.
                    localPromptList[i].OrdNo = i + 1;
                    localPromptList[i].SeqNo = i + 1;
                }

                // Call reset order API
                var response1 = localPromptList.Select(item => item.Id).ToList();

                try
                {
                    // A null result counts as a failed save. Either way, and even after an
                    // exception, the list is rebound after this block.
                    var resetOrderResultData = await APIHelper.UserPromptResetOrder(response1);

                    if (resetOrderResultData != null)
                    {
                        clsHelper.ShowMessage("Prompt ordering saved Successfully!", clsHelper.MessageDisplayLevel.Debug, 5);
                    }
                    else
                    {
                        clsHelper.ShowMessage("Failed to save words. Try again!", clsHelper.MessageDisplayLevel.Debug, 5);
                        Helper.ExceptionLogger.Log("Failed to save words. Try again!", null, clsHelper.MessageDisplayLevel.Error);
                    }
                }
                catch (Exception ex)
                {
                    clsHelper.ShowMessage("An unexpected error while saving the words." + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                    ExceptionLogger.Log("An unexpected error while saving the words.", ex, clsHelper.MessageDisplayLevel.Debug);
                }

                // Refresh UI
                RefreshPromptBinding();
            }
        }

        #endregion

        #region Helper methods

        /// <summary>
        /// Walks up the visual tree from the given element, including the element itself, and
        /// returns the first element of type T. It returns null if it reaches the root without
        /// finding one.
        /// </summary>
        T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T result)
                    return result;

                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>
        /// Hit-tests a point in ListBox coordinates and climbs to the enclosing ListBoxItem. It
        /// returns that row's prompt, or null if the point is not over a row.
        /// </summary>
        UserPromptViewModel GetItemAtPosition(ListBox listBox, WpfPoint point)
        {
            var hitTestResult = listBox.InputHitTest(point) as DependencyObject;

            while (hitTestResult != null)
            {
                if (hitTestResult is ListBoxItem item)
                    return (UserPromptViewModel)listBox.ItemContainerGenerator.ItemFromContainer(item);

                hitTestResult = VisualTreeHelper.GetParent(hitTestResult);
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Handles a click on a prompt row's Border, whose DataContext is the prompt. The checks
        /// run in this order: a pro-locked prompt shows the upgrade popup; an inactive prompt shows
        /// a warning; an existing default prompt does nothing; any other prompt opens the
        /// make-default confirmation overlay.
        /// </summary>
        private async void PromptItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border)
            {
                var clickedItem = border.DataContext as UserPromptViewModel;
                if (clickedItem != null)
                {
                    try
                    {
                        // Pro-locked prompt: show popup and stop.
                        if (clickedItem.IsProLocked)
                        {
                            ShowCustomPromptProPopup();
                            return;
                        }

                        // _selectedPrompt is assigned before the active and default checks, so it
                        // keeps the clicked prompt even when the method returns early.
                        _selectedPrompt = clickedItem;

                        if (!_selectedPrompt.IsActive)
                        {
                            // The default suffix is removed from the title. For the title "Notes
                            // (Default Prompt)", the warning reads "Notes  prompt is not active.".
                            clsHelper.ShowMessage(" " + _selectedPrompt.PromptTitle.Replace(" (Default Prompt)", "").Trim() + "  prompt is not active.", clsHelper.MessageDisplayLevel.Warning, 5);
                            return;
                        }

                        if (_selectedPrompt.IsDefaultPrompt)
                            return;

                        // The overlay is shown and its question text set. The confirmation handler
                        // that acts on _selectedPrompt runs later, when the user answers.
                        PlayShowAnimation(DefaultPromptConfirmationOverlay, DefaultPromptScaleTransform, DefaultPromptTranslateTransform);
                        txtDefaultPromptDelete.Text = $"Do you want to mark \"{_selectedPrompt.PromptTitle}\" as the default prompt for this device?";
                    }
                    catch (Exception ex)
                    {
                        clsHelper.ShowMessage("Error while saving default prompt: " + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                        ExceptionLogger.Log("Exception in PromptItem_MouseUp while saving default prompt.", ex, clsHelper.MessageDisplayLevel.Error);
                        ExceptionLogger.LogData(
                            clsHelper.defaultUserId,
                            clsHelper.defaultDeviceType,
                            clsHelper.defaultDeviceModel,
                            "DefaultPromptSaved",
                            (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                            "Exception in PromptItem_MouseUp while saving default prompt.");
                    }

                }
            }
        }


        /// <summary>
        /// Forces the ListBox to rebind and refresh
        /// </summary>
        private void RefreshPromptBinding()
        {
            // Rebuilds localPromptList from the global list, including default prompts.
            // PromptItem_Drop reorders this collection.
            localPromptList = new ObservableCollection<UserPromptViewModel>(clsHelper.objUserPromptList);
            foreach (var item in clsHelper.objUserPromptList)
            {
                SetPromptIconAndFlags(item);
            }
            // A search, delete or default change assigns lstUserPrompts.ItemsSource directly, which
            // drops its binding; it is bound again so the list shows the refreshed order.
            lstUserPrompts.SetBinding(ItemsControl.ItemsSourceProperty, nameof(UserPrompts));
            // Force DataContext refresh
            DataContext = null;
            // Setting DataContext to null and back to this makes every binding on the window
            // evaluate again, including the rebound ItemsSource.
            DataContext = this;
        }
        /// <summary>
        /// Filters the non-default prompts as the user types. Matching is case-insensitive (both
        /// sides are lowercased) on either title or text, and a null title or text never matches.
        /// An empty search matches every non-default prompt, because Contains("") is true.
        /// </summary>
        private void txtPromptSearchSpecialWord_TextChanged(object sender, TextChangedEventArgs e)
        {
            string searchText = txtSearchPrompt.Text.Trim().ToLower();

            if (string.IsNullOrEmpty(searchText))
            {
                btnClearSearchPrompt.Visibility = Visibility.Collapsed;
            }
            else
            {
                btnClearSearchPrompt.Visibility = Visibility.Visible;
            }
            // ToList materialises the filter, so the ListBox gets a plain List.
            // PromptItem_DragOver cannot reorder this list.
            var filteredPromptList = clsHelper.objUserPromptList.Where(p => !p.IsDefaultPrompt &&
                    ((p.PromptTitle?.ToLower().Contains(searchText) == true) ||
                     (p.PromptText?.ToLower().Contains(searchText) == true))
                ).ToList();

            foreach (var item in filteredPromptList)
            {
                SetPromptIconAndFlags(item);
            }
            lstUserPrompts.ItemsSource = null;
            lstUserPrompts.ItemsSource = filteredPromptList;
        }

        /// <summary>
        /// Clearing the text box also raises TextChanged synchronously, which rebuilds the list
        /// once. This method then binds the full non-default list again and hides the clear button.
        /// </summary>
        private void btnPromptClearSearch_Click(object sender, RoutedEventArgs e)
        {
            txtSearchPrompt.Text = string.Empty;
            var filteredPromptList = clsHelper.objUserPromptList.Where(p => !p.IsDefaultPrompt).ToList();
            foreach (var item in filteredPromptList)
            {
                SetPromptIconAndFlags(item);
            }
            lstUserPrompts.ItemsSource = null;
            lstUserPrompts.ItemsSource = filteredPromptList;
            btnClearSearchPrompt.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Asks the server for the prompt with the login's SysPromptId and puts its text into the
        /// system-prompt box. It then calls the save handler, so the restored text is also saved.
        /// </summary>
        private async void imgRestoreSystemPrompt_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExceptionLogger.Log($"Restore System Prompt initiated.", null, clsHelper.MessageDisplayLevel.Info);
                ResponseModel objResponse = await APIHelper.GetPromptById(clsHelper.objLoginViewModel.SysPromptId);
                if (objResponse.Data != null)
                {
                    // The Data payload is turned back into JSON text with ToString and
                    // deserialized as a prompt.
                    var _objResponse = JsonSerializer.Deserialize<UserPromptViewModel>(objResponse.Data.ToString());
                    if (_objResponse != null)
                    {
                        txtSystemPrompt.Text = _objResponse.PromptText;
                        ExceptionLogger.Log($"System prompt restored from server: {_objResponse.PromptText}", null, clsHelper.MessageDisplayLevel.Info);
                    }
                    // The save runs whenever Data is present, even if deserialization gave null;
                    // in that case it saves whatever text the box already holds.
                    btnSaveSystemPrompt_Click(sender, e);
                }
                else
                {
                    ExceptionLogger.Log("Failed to restore system prompt: No data returned from API.", null, clsHelper.MessageDisplayLevel.Warning);
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Failed to restore system prompt text." + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("Failed to restore system prompt text.", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(
                    clsHelper.defaultUserId,
                    clsHelper.defaultDeviceType,
                    clsHelper.defaultDeviceModel,
                    "RestoreSystemPrompt",
                    (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                    "Failed to restore system prompt text.");
            }
        }

        /// <summary>
        /// Closes this settings window and brings back the record window. An open frmRecord is
        /// reused and set topmost; otherwise a new one is created.
        /// </summary>
        private void btnCancelSystemPrompt_Click(object sender, RoutedEventArgs e)
        {
            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                parentWindow.Close();
            }
            var existingRecordWindow = Application.Current.Windows.OfType<frmRecord>().FirstOrDefault();

            if (existingRecordWindow != null)
            {
                existingRecordWindow.Show();
                existingRecordWindow.Topmost = true;
            }
            else
            {
                var mainWindow = new frmRecord();
                mainWindow.Show();
            }
        }

        /// <summary>
        /// Saves the text box as the user's system prompt. On a non-null response it also updates
        /// the cached clsHelper.defaultSystemPrompt.
        /// </summary>
        private async void btnSaveSystemPrompt_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("\n[SETTINGS-FLOW] ▶ Saving system prompt", null, clsHelper.MessageDisplayLevel.Info);
            // The prompt is saved under the user's own system-prompt id (UserSysPromptId) and
            // linked to the base SysPromptId. It is marked as system generated and not default.
            var objUserPromot = new UserPromptViewModel()
            {
                Id = clsHelper.objLoginViewModel.UserSysPromptId,
                SysPromptId = clsHelper.objLoginViewModel.SysPromptId,
                PromptTitle = "System Prompt",
                PromptText = txtSystemPrompt.Text.Trim(),
                GPTModel = clsHelper.defaultPromptModel,
                DefaultMarkAcrossDevice = false,
                IsDefaultPrompt = false,
                IsSystemGenerated = true,
                LastModifyDate = "",
            };

            try
            {
                ExceptionLogger.Log($"Saving system prompt: {objUserPromot.PromptText}", null, clsHelper.MessageDisplayLevel.Info);
                var objResponse = await APIHelper.SaveUserPrompt(objUserPromot);
                if (objResponse != null)
                {
                    clsHelper.defaultSystemPrompt = txtSystemPrompt.Text.Trim();
                    ExceptionLogger.Log($"System prompt saved successfully: {txtSystemPrompt.Text.Trim()}", null, clsHelper.MessageDisplayLevel.Info);
                    // The server's message is shown only in developer mode; other users see no
                    // confirmation.
                    if (clsHelper.defaulttglDeveloperMode == true)
                    {
                        clsHelper.ShowMessage("System " + objResponse.Message, clsHelper.MessageDisplayLevel.Info, 5);
                    }
                }
                // The settings log is regenerated and recoloured after every save attempt that
                // does not throw, whether or not the response was null.
                clsHelper.CurrentSettingPrmptLog();
                ApplyPromptJsonColoring(clsHelper.logText);
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An Unexpected error occure while saving system prompt." + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("An Unexpected error occure while saving system prompt.", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(
                    clsHelper.defaultUserId,
                    clsHelper.defaultDeviceType,
                    clsHelper.defaultDeviceModel,
                    "btnSaveSystemPrompt_Click",
                    (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                    "An Unexpected error occure while saving system prompt.");
            }
        }

        #endregion

        #region General Setting tabs

        /// <summary>
        /// The button caption holds the current state and flips between two models. Any caption
        /// other than "whisper-1" switches to "whisper-1". The mode name and the model name are
        /// both saved in the SystemPrompt section.
        /// </summary>
        private void APIToggleRole_Click(object sender, RoutedEventArgs e)
        {

            if (btnAPIToggle.Content.ToString() == "whisper-1")
            {
                btnAPIToggle.Content = "gpt-4o-mini-transcribe";
                clsHelper.defaultAPIToggle = "Transcribe";
                clsHelper.defaultwhisperModel = "gpt-4o-mini-transcribe";
                clsHelper.SaveValue("SystemPrompt", "APIToggle", clsHelper.defaultAPIToggle);
                clsHelper.SaveValue("SystemPrompt", "WhisperModel", clsHelper.defaultwhisperModel);
            }
            else
            {
                btnAPIToggle.Content = "whisper-1";
                clsHelper.defaultAPIToggle = "Translate";
                clsHelper.defaultwhisperModel = "whisper-1";
                clsHelper.SaveValue("SystemPrompt", "APIToggle", clsHelper.defaultAPIToggle);
                clsHelper.SaveValue("SystemPrompt", "WhisperModel", clsHelper.defaultwhisperModel);
            }

            clsHelper.CurrentSettingPrmptLog();
            ApplyPromptJsonColoring(clsHelper.logText);
        }

        /// <summary>
        /// A single Checked handler covers both radio buttons. The mode is read from
        /// rbContentSystem, so checking the other button, or a null rbContentSystem, gives "User".
        /// </summary>
        private void ContentHandlingMode_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }
            clsHelper.defaultUserToggle = rbContentSystem?.IsChecked == true ? "System" : "User";
            clsHelper.SaveValue("SystemPrompt", "UserToggle", clsHelper.defaultUserToggle);
            clsHelper.CurrentSettingPrmptLog();
            ApplyPromptJsonColoring(clsHelper.logText);
        }

        /// <summary>
        /// The previous mode is captured first so the Realtime Settings log can show the change
        /// from one value to the other.
        /// </summary>
        private void chkFileBased_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }
            var prev = clsHelper.defaultAudioProcessingMode;
            clsHelper.defaultAudioProcessingMode = "FileBase";
            ApplyProcessingModeVisibility();
            clsHelper.SaveValue("SystemPrompt", "AudioProcessBase", clsHelper.defaultAudioProcessingMode);
            LogRtSetting("Processing mode", prev, clsHelper.defaultAudioProcessingMode);
        }

        private void chkWebSocketBased_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }
            var prev = clsHelper.defaultAudioProcessingMode;
            clsHelper.defaultAudioProcessingMode = "WebSocketBase";
            ApplyProcessingModeVisibility();
            clsHelper.SaveValue("SystemPrompt", "AudioProcessBase", clsHelper.defaultAudioProcessingMode);
            LogRtSetting("Processing mode", prev, clsHelper.defaultAudioProcessingMode);
        }

        /// <summary>
        /// Shows the option card for the active processing mode and hides the other one.
        /// </summary>
        private void ApplyProcessingModeVisibility()
        {
            // If the checkbox is unchecked, null or indeterminate, the result is false, so the
            // WebSocket card is shown. The null checks on the panels allow calls before the named
            // elements exist.
            bool isFile = chkFileBased?.IsChecked == true;
            if (pnlFileBasedOptions != null)
            {
                pnlFileBasedOptions.Visibility = isFile ? Visibility.Visible : Visibility.Collapsed;
            }
            if (pnlWebSocketOptions != null)
            {
                pnlWebSocketOptions.Visibility = isFile ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// IsChecked is nullable; comparing it to true stores an indeterminate state as false.
        /// </summary>
        private void tglUseFormattedTranscript_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }
            bool prev = clsHelper.defaultUseFormattedTranscript;
            clsHelper.defaultUseFormattedTranscript = tglUseFormattedTranscript.IsChecked == true;
            clsHelper.SaveValue("SystemPrompt", "UseFormattedTranscript", clsHelper.defaultUseFormattedTranscript);
            LogRtSetting("Format text (formatted transcript)", prev, clsHelper.defaultUseFormattedTranscript);
        }

        private void tglLocalBlankDetectionFile_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }
            bool prev = clsHelper.defaultLocalBlankDetectionFile;
            clsHelper.defaultLocalBlankDetectionFile = tglLocalBlankDetectionFile.IsChecked == true;
            clsHelper.SaveValue("SystemPrompt", "LocalBlankDetectionFile", clsHelper.defaultLocalBlankDetectionFile);
            LogRtSetting("Local blank detection (file mode)", prev, clsHelper.defaultLocalBlankDetectionFile);
        }

        /// <summary>
        /// Live-dictionary spelling suggestions; applies on the next load.
        /// </summary>
        private void tglShowSpellingSuggestions_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }
            // This setting is saved in the Dictionary section and written to the general log only.
            // It does not go through LogRtSetting, so the Realtime Settings log does not list it.
            clsHelper.defaultShowSpellingSuggestions = tglShowSpellingSuggestions.IsChecked == true;
            clsHelper.SaveValue("Dictionary", "ShowSpellingSuggestions", clsHelper.defaultShowSpellingSuggestions);
            Helper.ExceptionLogger.Log($"[DICT-CARD] Show spelling suggestions = {clsHelper.defaultShowSpellingSuggestions}", null, clsHelper.MessageDisplayLevel.Info);
        }

        private void tglLocalBlankDetectionWs_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }
            bool prev = clsHelper.defaultLocalBlankDetectionWs;
            clsHelper.defaultLocalBlankDetectionWs = tglLocalBlankDetectionWs.IsChecked == true;
            clsHelper.SaveValue("SystemPrompt", "LocalBlankDetectionWs", clsHelper.defaultLocalBlankDetectionWs);
            LogRtSetting("Local blank detection (WebSocket)", prev, clsHelper.defaultLocalBlankDetectionWs);
        }

        private void Decrease_WsTailDelay_Click(object sender, RoutedEventArgs e)
        {
            // Steps are 10 ms. StepWsTailDelay only edits the text box; txtWsTailDelay_TextChanged
            // then validates and saves the value.
            StepWsTailDelay(-10);
        }

        private void Increase_WsTailDelay_Click(object sender, RoutedEventArgs e)
        {
            StepWsTailDelay(+10);
        }

        /// <summary>
        /// Adds delta to the box value and clamps the result to the range 0 to WS_TAIL_MAX. If the
        /// box does not hold a number, it starts from the stored delay instead.
        /// </summary>
        private void StepWsTailDelay(int delta)
        {
            if (_isInitializing)
            {
                return;
            }

            int current;
            if (!int.TryParse(txtWsTailDelay.Text, out current))
            {
                current = clsHelper.defaultWsTailDelayMinMs;
            }

            // Example: 995 + 10 gives 1000, and 5 - 10 gives 0.
            int next = Math.Max(0, Math.Min(WS_TAIL_MAX, current + delta));
            txtWsTailDelay.Text = next.ToString();
        }

        /// <summary>
        /// Saves a valid delay typed or stepped into the box. Text that is not an integer, such as
        /// an empty box while typing, is ignored until it becomes one.
        /// </summary>
        private void txtWsTailDelay_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }

            int parsed;
            if (!int.TryParse(txtWsTailDelay.Text, out parsed))
            {
                return;
            }

            // Example: typing 1500 sets the box to 1000. That assignment raises this handler
            // again, and the second run saves 1000. The return below keeps the first run from
            // saving as well.
            int clamped = Math.Max(0, Math.Min(WS_TAIL_MAX, parsed));
            if (clamped != parsed)
            {
                // Out of range: clamp the box and keep the caret at the end.
                txtWsTailDelay.Text = clamped.ToString();
                txtWsTailDelay.CaretIndex = txtWsTailDelay.Text.Length;
                return;
            }

            int previous = clsHelper.defaultWsTailDelayMinMs;
            // Skips saving and logging when the value equals the stored delay, for example when
            // the box is reset to the current value.
            if (clamped == previous)
            {
                return;
            }

            clsHelper.defaultWsTailDelayMinMs = clamped;
            clsHelper.SaveValue("SystemPrompt", "WsTailDelayMinMs", clamped);
            LogRtSetting("Speech tail delay (ms)", previous, clamped);
        }

        /// <summary>
        /// Opens the manual realtime STT prompt editor as a modal dialog over a blurred window. If
        /// the editor was saved, it stores the new prompt and switches the prompt mode to manual.
        /// </summary>
        private void btnEditRealtimeSttPrompt_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
            {
                return;
            }

            // Blur this window while the prompt editor is open.
            this.Effect = new System.Windows.Media.Effects.BlurEffect { Radius = 8 };

            var popup = new frmRealtimeSttPromptEdit(clsHelper.defaultRealtimeSttSystemPrompt)
            {
                Owner = this
            };
            // The handler is declared null first so the lambda can refer to itself and unsubscribe
            // when the dialog closes.
            EventHandler closedHandler = null;
            closedHandler = (s, args) =>
            {
                popup.Closed -= closedHandler;
                this.Effect = null;

                // The blur is removed even when the dialog is cancelled. Only a saved dialog
                // changes the settings.
                if (popup.WasSaved)
                {
                    var prevManual = clsHelper.defaultRealtimeSttSystemPrompt;
                    var prevMode = clsHelper.defaultRealtimeSttPromptMode;

                    clsHelper.defaultRealtimeSttSystemPrompt = popup.SavedPrompt;
                    // The prompt can span several lines, so it is encoded before being written to
                    // the INI-style store.
                    clsHelper.SaveValue("SystemPrompt", "RealtimeSttSystemPrompt",
                        clsHelper.EncodeMultilineForIni(clsHelper.defaultRealtimeSttSystemPrompt));
                    LogRtSetting("Manual system prompt", PromptPreview(prevManual), PromptPreview(clsHelper.defaultRealtimeSttSystemPrompt));

                    // Editing the manual prompt always switches to the Manual mode.
                    clsHelper.defaultRealtimeSttPromptMode = "manual";
                    // The mode is always saved as manual, but it is logged only if it actually
                    // changed.
                    clsHelper.SaveValue("SystemPrompt", "RealtimeSttPromptMode", clsHelper.defaultRealtimeSttPromptMode);
                    if (prevMode != clsHelper.defaultRealtimeSttPromptMode)
                        LogRtSetting("Prompt mode", prevMode, clsHelper.defaultRealtimeSttPromptMode);

                    // _isInitializing is raised while the radio button is checked in code, so its
                    // Checked handler skips its own save path. The earlier value is restored in
                    // finally.
                    bool prevInit = _isInitializing;
                    _isInitializing = true;
                    try { rbRtPromptManual.IsChecked = true; }
                    finally { _isInitializing = prevInit; }

                    RefreshRealtimePromptUi();
                }
            };
            popup.Closed += closedHandler;
            // ShowDialog blocks until the editor closes; Closed, and so the handler above, runs
            // before it returns.
            popup.ShowDialog();
        }

        /// <summary>
        /// Records a settings change for the Log Viewer; refreshes the viewer if open.
        /// </summary>
        private void LogRtSetting(string name, object oldValue, object newValue)
        {
            // Every change is recorded. The viewer is redrawn only when its selector currently
            // shows the "Realtime Settings" log.
            Helper.RealtimeSettingsLog.RecordChange(name, oldValue, newValue);
            if ((cboLogSelector?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()
                == "Realtime Settings")
            {
                ShowRealtimeSettingsLog();
            }
        }

        private static string PromptPreview(string prompt)
        {
            // Null becomes empty and line breaks become spaces, so the preview fits on one log
            // line.
            var p = (prompt ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Up to 60 characters are quoted in full. Longer text is cut to 60 with an ellipsis
            // and its length, e.g. a 100-character prompt shows the first 60 and "(100 chars)".
            return p.Length <= 60 ? $"\"{p}\"" : $"\"{p.Substring(0, 60)}…\" ({p.Length} chars)";
        }

        #endregion
    }
}
