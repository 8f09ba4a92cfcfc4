/*
 * Runs the floating recorder's prompt flow: pausing capture to show a list of active prompts,
 * resuming capture once one is picked, letting a long press mark a prompt as the default, and
 * handling the resume, upload and cancel buttons. btnPrompt_Click stops the timer, stopwatch and
 * capture, then builds radio buttons whose Tag carries each prompt. A press on a button starts a
 * 600 ms timer: if it fires, the set-default confirmation appears; if the button is released
 * first, the timer is dropped and a selection resumes recording. The handlers share the pause
 * flags (_wsPaused, isPausing), currentPanel, the long-press fields and _selectedPromptId, which
 * UploadFile_Click reads later.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Media;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FendaNo.Helper;
using FendaNo.Model;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Screen = System.Windows.Forms.Screen;
using ToolTip = System.Windows.Controls.ToolTip;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for frmRecord.xaml
    /// </summary>
    public partial class frmRecord : Window
    {
        /// <summary>
        /// Resumes a paused recording. A click that ends a drag is ignored, the quota check can
        /// stop the resume before anything restarts, and the capture path is picked from the same
        /// two settings that btnPrompt_Click uses to pause.
        /// </summary>
        private async void Resume_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("[Resume_Click] Resume button clicked.", null, clsHelper.MessageDisplayLevel.Info);
            this.BottomPanelHide();

            // A drag that ends over the button still raises Click, so the flag is consumed here:
            // this click is ignored and the next real click goes through.
            if (_isDragging)
            {
                _isDragging = false;
                return;
            }

            if (RefuseResumeIfQuotaExhausted(nameof(Resume_Click))) return;

            // Stopwatch.Start continues from the elapsed time already stored, so a paused
            // recording keeps its running total instead of starting again at zero.
            stopwatch.Start();
            timer.Start();

            // Both pause flags are cleared whichever path runs below, so neither capture path is
            // left marked as paused.
            isPausing = false;
            _wsPaused = false;

            // The WebSocket path is taken only when both settings match these exact strings; any
            // other combination, including WebSocketBase with a different toggle, resumes through
            // StartWaveInRecording.
            if (clsHelper.defaultAudioProcessingMode == "WebSocketBase"
                && clsHelper.defaultAPIToggle == "Transcribe")
            {
                StartWebSocketMicResume();
            }
            else
            {
                await StartWaveInRecording(true);
            }

            UpdateOverlayUI(clsHelper.RecordingState.Recording);
            ExceptionLogger.Log("[Resume_Click] Recording state set to Recording.", null, clsHelper.MessageDisplayLevel.Info);
        }

        /// <summary>
        /// Toggles the prompt list. Opening it pauses the timer and capture, sets the button states
        /// for the current recording state and builds one radio button per active prompt. Closing
        /// it only hides the panel and restores the window position, so recording stays paused
        /// until Resume or a prompt choice.
        /// </summary>
        private void btnPrompt_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("[btnPrompt_Click] Triggered", null, clsHelper.MessageDisplayLevel.Info);
            if (_isDragging)
            {
                _isDragging = false;
                return;
            }

            // Capture position ONLY if not already captured AND we are in Idle mode
            if (currentPanel == clsHelper.PanelType.None && !_isRestorePositionCaptured)
            {
                // The position is taken once per opening, so closing the panel can put the window
                // back even after EnsureWindowWithinScreen has moved it to fit the taller panel.
                _panelRestorePosition = new Point(Left, Top);
                _isRestorePositionCaptured = true;
            }

            CollapsePopupAndResetQuickSettings();

            // ⭐ If Options is open or no panel is open, reset the bottom panels
            if (currentPanel == clsHelper.PanelType.Options || currentPanel == clsHelper.PanelType.None)
            {
                // Resetting currentPanel to None here makes show true below, so clicking Prompt
                // while Options is open switches to the prompt list instead of closing anything.
                BottomPanelPrompts.Children.Clear();
                BottomPanelOptions.Visibility = Visibility.Collapsed;
                ConfirmationPanel.Visibility = Visibility.Collapsed;
                SetDefaultPromptPanel.Visibility = Visibility.Collapsed;
                currentPanel = clsHelper.PanelType.None;
            }

            // show is false only when the prompt panel is already current, so a second click takes
            // the hide branch.
            bool show = currentPanel != clsHelper.PanelType.Prompt;
            ExceptionLogger.Log($"[btnPrompt_Click] Show prompt panel = {show}", null, clsHelper.MessageDisplayLevel.Info);

            if (show)
            {
                // The pause mirrors the resume paths: the WebSocket mode sets _wsPaused and stops
                // _webSocketWaveIn, and every other mode sets isPausing and stops waveIn. The
                // null-conditional calls allow the recorder objects to be absent.
                timer.Stop();
                stopwatch.Stop();

                if (clsHelper.defaultAudioProcessingMode == "WebSocketBase"
                    && clsHelper.defaultAPIToggle == "Transcribe")
                {
                    _wsPaused = true;
                    _webSocketWaveIn?.StopRecording();
                }
                else
                {
                    isPausing = true;
                    waveIn?.StopRecording();
                }

                ExceptionLogger.Log("[btnPrompt_Click] Timer & stopwatch stopped", null, clsHelper.MessageDisplayLevel.Info);

                // Recording first moves the overlay to Pause, then gets the same button set as an
                // existing Pause. Any other state, such as Idle, leaves Stop, Pause, Resume and
                // Restart disabled, and Upload is disabled in all three branches.
                if (recordingState == clsHelper.RecordingState.Recording)
                {
                    UpdateOverlayUI(clsHelper.RecordingState.Pause);

                    btnStop.IsEnabled = true;
                    btnPrompt.IsEnabled = true;
                    btnPause.IsEnabled = true;
                    btnResume.IsEnabled = true;
                    btnRestart.IsEnabled = true;
                    btnUploadFile.IsEnabled = false;
                    btnCancel.IsEnabled = true;
                    btnOptions.IsEnabled = true;

                    ExceptionLogger.Log("[btnPrompt_Click] Buttons updated for recording/pause state", null, clsHelper.MessageDisplayLevel.Info);
                }
                else if (recordingState == clsHelper.RecordingState.Pause)
                {
                    btnStop.IsEnabled = true;
                    btnPrompt.IsEnabled = true;
                    btnPause.IsEnabled = true;
                    btnResume.IsEnabled = true;
                    btnRestart.IsEnabled = true;
                    btnUploadFile.IsEnabled = false;
                    btnCancel.IsEnabled = true;
                    btnOptions.IsEnabled = true;
                }
                else
                {
                    btnStop.IsEnabled = false;
                    btnPrompt.IsEnabled = true;
                    btnPause.IsEnabled = false;
                    btnResume.IsEnabled = false;
                    btnRestart.IsEnabled = false;
                    btnUploadFile.IsEnabled = false;
                    btnCancel.IsEnabled = true;
                    btnOptions.IsEnabled = true;
                }

                IsBottomPanelVisible = true;

                BottomPanelPrompts.Children.Clear();

                // With a null or empty list nothing is built: BottomPanelPrompts stays cleared and
                // currentPanel is not set to Prompt, so the next click takes the show branch
                // again.
                if (clsHelper.objUserPromptList != null && clsHelper.objUserPromptList.Count > 0)
                {
                    ExceptionLogger.Log("[btnPrompt_Click] Loading prompts into UI", null, clsHelper.MessageDisplayLevel.Info);

                    // Inactive prompts are skipped. If every prompt is inactive, an empty scroll
                    // viewer is still added and the panel is still shown.
                    var activePrompts = clsHelper.objUserPromptList
                        ?.Where(x => x.IsActive)
                        .ToList();

                    // MaxHeight 171 caps the list, and longer lists scroll vertically. Horizontal
                    // scrolling is disabled so long titles stay within the panel width.
                    ScrollViewer scrollViewer = new ScrollViewer
                    {
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        MaxHeight = 171,
                        HorizontalAlignment = HorizontalAlignment.Stretch,
                        Margin = new Thickness(0, 0, 5, 15),
                        PanningMode = PanningMode.VerticalOnly,
                        Background = Brushes.Transparent,
                        Focusable = true,
                        Cursor = Cursors.Hand,
                        IsHitTestVisible = true,
                        Tag = "NoDrag"
                    };

                    // Setting Handled back to false in the tunnelling preview lets the press keep
                    // routing down to the radio buttons, even if an outer preview handler had
                    // marked it handled.
                    scrollViewer.PreviewMouseDown += (s, e) =>
                    {
                        e.Handled = false;
                    };

                    StackPanel panel = new StackPanel
                    {
                        Cursor = Cursors.Hand,
                        Orientation = Orientation.Vertical,
                        HorizontalAlignment = HorizontalAlignment.Stretch
                    };

                    foreach (var prompt in activePrompts)
                    {
                        // Tag holds the prompt view model, which the long-press, confirmation and
                        // Checked handlers read back. The shared GroupName keeps only one button
                        // checked. A null title shows "Prompt Type". IsChecked is set before the
                        // Checked handler is attached below, so pre-checking the default prompt
                        // does not start recording.
                        RadioButton rb = new RadioButton
                        {
                            Content = prompt.PromptTitle?.Trim() ?? "Prompt Type",
                            Foreground = Brushes.White,
                            FontFamily = (FontFamily)Application.Current.FindResource("PoppinsRegular"),
                            FontWeight = FontWeights.Medium,
                            FontSize = 12,
                            Tag = prompt,
                            GroupName = "PromptGroup",
                            Cursor = Cursors.Hand,
                            Style = (Style)FindResource("CustomRadioButtonStyle"),
                            IsChecked = prompt.IsDefaultPrompt,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            HorizontalContentAlignment = HorizontalAlignment.Left,
                            Margin = new Thickness(0)
                        };

                        // Press starts the long-press timer, release cancels it or forwards a
                        // short click, and Checked resumes recording with the chosen prompt.
                        rb.PreviewMouseLeftButtonDown += RadioBtn_PreviewMouseLeftButtonDown;
                        rb.PreviewMouseLeftButtonUp += RadioBtn_PreviewMouseLeftButtonUp;
                        rb.Checked += RadioBtn_Checked;

                        // SetPromptListEnabled finds the buttons through this exact ScrollViewer →
                        // StackPanel → Border → RadioButton nesting, so changing the wrapping here
                        // means changing that walk too.
                        Border itemBorder = new Border
                        {
                            CornerRadius = new CornerRadius(8),
                            Margin = new Thickness(8, 2, 8, 8),
                            Padding = new Thickness(0, 0, 0, 0),
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            Child = rb
                        };

                        panel.Children.Add(itemBorder);
                    }

                    scrollViewer.Content = panel;
                    BottomPanelPrompts.Children.Add(scrollViewer);

                    SeparatorLine.Visibility = Visibility.Visible;
                    BottomPanelPrompts.Visibility = Visibility.Visible;
                    PulseBorderAnimation.Visibility = Visibility.Collapsed;

                    // currentPanel becomes Prompt only when a list was actually built, and that
                    // value sends the next click to the hide branch.
                    currentPanel = clsHelper.PanelType.Prompt;
                    // UpdateLayout measures the newly added list first, so
                    // EnsureWindowWithinScreen checks the window against its new, taller size.
                    this.UpdateLayout();
                    EnsureWindowWithinScreen();

                    ExceptionLogger.Log("[btnPrompt_Click] Prompts displayed and panel adjusted", null, clsHelper.MessageDisplayLevel.Info);
                }
            }
            else
            {
                // Hiding puts the window back at the position captured on opening and clears the
                // capture flag, so the next opening records a fresh position. The timer and
                // capture are not restarted here.
                SeparatorLine.Visibility = Visibility.Collapsed;
                BottomPanelPrompts.Visibility = Visibility.Collapsed;
                SetDefaultPromptPanel.Visibility = Visibility.Collapsed;
                IsBottomPanelVisible = false;
                currentPanel = clsHelper.PanelType.None;

                this.UpdateLayout();
                this.Left = _panelRestorePosition.X;
                this.Top = _panelRestorePosition.Y;
                _isRestorePositionCaptured = false;

                EnsureWindowWithinScreen();
                ExceptionLogger.Log("[btnPrompt_Click] Prompt panel hidden", null, clsHelper.MessageDisplayLevel.Info);
            }
        }

        /// <summary>
        /// Shows a panel by fading it in from opacity 0 to 1 over 250 ms with an ease-out curve.
        /// The separator appears at once. Overlay sizing and the on-screen check wait for
        /// Completed, so they use the panel's final layout.
        /// </summary>
        private void FadeInPanelConfirmation(UIElement panel, UIElement separator)
        {
            // ✅ Always show SeparatorLine BEFORE animation
            if (separator != null)
                separator.Visibility = Visibility.Visible;

            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(250),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // ✅ Adjust overlay and keep window on-screen after animation
            fadeIn.Completed += (s, e) =>
            {
                AdjustOverlaySize();
                this.EnsureWindowWithinScreen();
            };

            // Opacity goes to 0 before the panel becomes visible, so it never shows a frame at
            // full opacity before the fade starts.
            panel.Opacity = 0;
            panel.Visibility = Visibility.Visible;
            panel.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        }

        /// <summary>
        /// Begins long-press detection. The long-press flag is cleared, the pressed button is
        /// remembered as the target, and a new 600 ms DispatcherTimer starts; it ticks on the UI
        /// thread, so its handler can touch controls directly. A release within 600 ms is treated
        /// as a normal click.
        /// </summary>
        private void RadioBtn_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var radioBtn = sender as System.Windows.Controls.RadioButton;
                if (radioBtn != null)
                {
                    ExceptionLogger.Log($"[RadioBtn_PreviewMouseLeftButtonDown] RadioButton clicked → {radioBtn.Content}", null, clsHelper.MessageDisplayLevel.Info);

                    isLongPressTriggered = false;
                    longPressTarget = radioBtn;

                    longPressTimer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(600)
                    };

                    longPressTimer.Tick += LongPressTimer_Tick;
                    longPressTimer.Start();

                    ExceptionLogger.Log("[RadioBtn_PreviewMouseLeftButtonDown] Long press timer started", null, clsHelper.MessageDisplayLevel.Info);
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log($"[RadioBtn_PreviewMouseLeftButtonDown ERROR] {ex.Message}\n{ex.StackTrace}", null, clsHelper.MessageDisplayLevel.Info);
            }
        }

        /// <summary>
        /// Fires once per press: the timer stops itself and unhooks this handler. The field is
        /// cleared only if it still refers to this timer, so a newer timer from a later press is
        /// kept. The long-press flag is set first, so the following mouse-up is not treated as a
        /// normal click.
        /// </summary>
        private void LongPressTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                var timer = sender as System.Windows.Threading.DispatcherTimer;
                if (timer != null)
                {
                    timer.Stop();
                    timer.Tick -= LongPressTimer_Tick;
                }

                // ✅ Guard in case timer object changed
                if (longPressTimer == sender)
                    longPressTimer = null;

                isLongPressTriggered = true;

                // The confirmation panel opens only when the target's Tag holds a prompt view
                // model; otherwise the long press is recorded but nothing is shown.
                if (longPressTarget != null && longPressTarget.Tag is UserPromptViewModel prompt)
                {
                    ExceptionLogger.Log($"[LongPressTimer_Tick] Showing set default prompt panel → {prompt.PromptTitle}", null, clsHelper.MessageDisplayLevel.Info);
                    ShowSetDefaultPromptPanel(prompt);
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("[LongPressTimer_Tick ERROR] +  " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log($"[LongPressTimer_Tick ERROR] {ex.Message}\n{ex.StackTrace}", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(
                    clsHelper.defaultUserId,
                    clsHelper.defaultDeviceType,
                    clsHelper.defaultDeviceModel,
                    nameof(LongPressTimer_Tick),
                    $"{ex.InnerException?.ToString() ?? ex.Message}\nStackTrace:\n{ex.StackTrace}",
                    "[LongPressTimer_Tick ERROR]."
                );
            }
        }

        /// <summary>
        /// Replaces the prompt list with the set-default confirmation. currentPanel stays Prompt,
        /// so btnPrompt_Click treats the confirmation as the open prompt panel and hides it on the
        /// next click.
        /// </summary>
        private void ShowSetDefaultPromptPanel(UserPromptViewModel prompt)
        {
            try
            {
                ExceptionLogger.Log($"[ShowSetDefaultPromptPanel] Displaying panel for → {prompt.PromptTitle}", null, clsHelper.MessageDisplayLevel.Info);

                // ✅ Ensure wrapping + set dynamic text
                SetDefaultPromptQuestion.TextWrapping = TextWrapping.Wrap;
                // For a prompt titled Summary this reads: Set "Summary" as your default prompt?
                SetDefaultPromptQuestion.Text = $"Set \"{prompt.PromptTitle}\" as your default prompt?";

                // ✅ Hide previous UI
                BottomPanelPrompts.Visibility = Visibility.Collapsed;

                // ✅ Fade-in animation
                FadeInPanelConfirmation(SetDefaultPromptPanel, SeparatorLine);

                // ✅ Update panel state & show bottom panel
                currentPanel = clsHelper.PanelType.Prompt;
                IsBottomPanelVisible = true;

                // ✅ Keep window on-screen
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Background priority runs below the dispatcher's layout and render work, so
                    // the on-screen check sees the window after the confirmation panel has been
                    // laid out.
                    EnsureWindowWithinScreen();
                }), DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("[ShowSetDefaultPromptPanel ERROR] +  " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log($"[ShowSetDefaultPromptPanel ERROR] {ex.Message}\n{ex.StackTrace}", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(
                    clsHelper.defaultUserId,
                    clsHelper.defaultDeviceType,
                    clsHelper.defaultDeviceModel,
                    nameof(ShowSetDefaultPromptPanel),
                    $"{ex.InnerException?.ToString() ?? ex.Message}\nStackTrace:\n{ex.StackTrace}",
                    "ShowSetDefaultPromptPanel ERROR."
                );
            }
        }

        /// <summary>
        /// Confirms the long-pressed prompt as the default. The server call runs first, and a null
        /// result leaves every local value unchanged. On success all local default flags are
        /// cleared, capture resumes unless the quota check refuses, and the chosen prompt's title,
        /// text and id become the global defaults. The panel is hidden on every path that does not
        /// throw.
        /// </summary>
        private async void SetDefaultPromptYes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The prompt comes from the button remembered at press time, not from whichever
                // radio button is checked.
                var prompt = longPressTarget?.Tag as UserPromptViewModel;
                if (prompt != null)
                {
                    ExceptionLogger.Log($"[SetDefaultPromptYes_Click] User confirmed default prompt → {prompt.PromptTitle}", null, clsHelper.MessageDisplayLevel.Info);

                    var result = await APIHelper.UserPromptMarkAsDefault(prompt.Id);
                    if (result != null)
                    {
                        foreach (var item in clsHelper.objUserPromptList)
                            item.IsDefaultPrompt = false;

                        // The prompt-change APIs may have eaten the quota race window.
                        if (RefuseResumeIfQuotaExhausted(nameof(SetDefaultPromptYes_Click)))
                        {
                            // The server already holds the new default, so the local default is
                            // updated even when resuming is refused. The early return skips the
                            // resume and the toast, and this branch hides the panel itself.
                            prompt.IsDefaultPrompt = true;
                            clsHelper.defaultPrompt = prompt.PromptTitle;
                            clsHelper.defaultPromptText = prompt.PromptText;
                            clsHelper.defaultPromptId = prompt.Id;
                            HideSetDefaultPromptPanel();
                            return;
                        }

                        // The same resume sequence as Resume_Click, but only the pause flag for
                        // the chosen path is cleared.
                        stopwatch.Start();
                        timer.Start();

                        if (clsHelper.defaultAudioProcessingMode == "WebSocketBase"
                            && clsHelper.defaultAPIToggle == "Transcribe")
                        {
                            _wsPaused = false;
                            StartWebSocketMicResume();
                        }
                        else
                        {
                            isPausing = false;
                            await StartWaveInRecording(true);
                        }

                        UpdateOverlayUI(clsHelper.RecordingState.Recording);

                        // If StartWaveInRecording throws, control jumps to the catch before these
                        // assignments, and the local default fields keep their previous values.
                        prompt.IsDefaultPrompt = true;
                        clsHelper.defaultPrompt = prompt.PromptTitle;
                        clsHelper.defaultPromptText = prompt.PromptText;
                        clsHelper.defaultPromptId = prompt.Id;

                        ShowToast($"Default prompt set to " + prompt.PromptTitle + ".", 2);
                        ExceptionLogger.Log($"[SetDefaultPromptYes_Click] Default prompt updated successfully", null, clsHelper.MessageDisplayLevel.Info);
                    }
                }

                // Reached when the prompt is null, when the API result is null, and after a
                // successful update, so the confirmation always closes on those paths.
                HideSetDefaultPromptPanel();
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("[SetDefaultPromptYes_Click ERROR]: +  " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log($"[SetDefaultPromptYes_Click ERROR] {ex.Message}\n{ex.StackTrace}", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(
                    clsHelper.defaultUserId,
                    clsHelper.defaultDeviceType,
                    clsHelper.defaultDeviceModel,
                    nameof(SetDefaultPromptYes_Click),
                    $"{ex.InnerException?.ToString() ?? ex.Message}\nStackTrace:\n{ex.StackTrace}",
                    "SetDefaultPromptYes_Click ERROR."
                );
            }
        }

        /// <summary>
        /// Cancels the confirmation by hiding it. Capture stays paused and the local default is
        /// unchanged.
        /// </summary>
        private void SetDefaultPromptNo_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ExceptionLogger.Log("[SetDefaultPromptNo_Click] User canceled default prompt selection", null, clsHelper.MessageDisplayLevel.Info);
                HideSetDefaultPromptPanel();
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("[SetDefaultPromptNo_Click ERROR]: + " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log($"[SetDefaultPromptNo_Click ERROR] {ex.Message}\n{ex.StackTrace}", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(
                    clsHelper.defaultUserId,
                    clsHelper.defaultDeviceType,
                    clsHelper.defaultDeviceModel,
                    nameof(SetDefaultPromptNo_Click),
                    $"{ex.InnerException?.ToString() ?? ex.Message}\nStackTrace:\n{ex.StackTrace}",
                    "SetDefaultPromptNo_Click ERROR."
                );
            }
        }

        /// <summary>
        /// Collapses the list, separator and confirmation and marks no panel open.
        /// _isRestorePositionCaptured is not cleared, so the next btnPrompt_Click keeps the earlier
        /// captured position.
        /// </summary>
        private void HideSetDefaultPromptPanel()
        {
            ExceptionLogger.Log("[HideSetDefaultPromptPanel] Hiding default prompt panel", null, clsHelper.MessageDisplayLevel.Info);
            BottomPanelPrompts.Visibility = Visibility.Collapsed;
            SeparatorLine.Visibility = Visibility.Collapsed;
            SetDefaultPromptPanel.Visibility = Visibility.Collapsed;
            currentPanel = clsHelper.PanelType.None;
            IsBottomPanelVisible = false;

            // Loaded priority runs this after the collapsed panels have been laid out, so the snap
            // check and lastWindowPosition apply to the shrunken window. When the window is not in
            // the snap zone it returns to lastWindowPosition, not to _panelRestorePosition.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // ⭐ First check if window should snap to default position
                CheckAndHandleSnapZone();

                // ⭐ If not in snap zone, restore to last window position
                if (!_isInSnapZone)
                {
                    this.Left = lastWindowPosition.X;
                    this.Top = lastWindowPosition.Y;
                }

                EnsureWindowWithinScreen();
            }), DispatcherPriority.Loaded);

            ExceptionLogger.Log("[HideSetDefaultPromptPanel] Panel hidden and UI restored", null, clsHelper.MessageDisplayLevel.Info);
        }

        /// <summary>
        /// Ends long-press detection. A timer that has not fired yet is stopped and dropped, so the
        /// confirmation never appears. A short click with isEllipseTarget set calls
        /// RadioBtn_Checked directly. Marking the release handled stops the RadioButton from
        /// changing its own checked state and raising Checked a second time.
        /// </summary>
        private void RadioBtn_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Stop timer if finger lifted quickly
            if (longPressTimer != null)
            {
                longPressTimer.Stop();
                longPressTimer.Tick -= LongPressTimer_Tick;
                longPressTimer = null;
                ExceptionLogger.Log("[RadioBtn_PreviewMouseLeftButtonUp] Long press timer stopped", null, clsHelper.MessageDisplayLevel.Info);
            }

            // Normal click → allow transcription to start
            if (isEllipseTarget && !isLongPressTriggered)
            {
                ExceptionLogger.Log("[RadioBtn_PreviewMouseLeftButtonUp] Regular click → calling RadioBtn_Checked", null, clsHelper.MessageDisplayLevel.Info);
                RadioBtn_Checked(sender, new RoutedEventArgs());
                e.Handled = true; // prevent default selection only
            }
        }

        /// <summary>
        /// Starts recording with the selected prompt. This runs only while
        /// isRadioButtonCircleClicked is false. A quota refusal returns before anything changes,
        /// leaving the list enabled and capture paused. Otherwise capture resumes, the prompt id is
        /// stored, the list is locked and hidden, and the overlay switches to Recording.
        /// </summary>
        private async void RadioBtn_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                var rb = sender as System.Windows.Controls.RadioButton;
                var selectedPrompt = rb?.Tag as UserPromptViewModel;

                if (selectedPrompt != null)
                {
                    ExceptionLogger.Log($"[RadioBtn_Checked] Prompt selected → {selectedPrompt.PromptTitle}", null, clsHelper.MessageDisplayLevel.Info);

                    if (!isRadioButtonCircleClicked)
                    {
                        if (RefuseResumeIfQuotaExhausted(nameof(RadioBtn_Checked))) return;

                        stopwatch.Start();
                        timer.Start();

                        if (clsHelper.defaultAudioProcessingMode == "WebSocketBase"
                            && clsHelper.defaultAPIToggle == "Transcribe")
                        {
                            _wsPaused = false;
                            StartWebSocketMicResume();
                        }
                        else
                        {
                            isPausing = false;
                            await StartWaveInRecording(true);
                        }

                        // UploadFile_Click reads this id: -1 means no prompt was chosen, and any
                        // other value sends the upload through TranscribeAndPasteSelectedPrompt.
                        _selectedPromptId = selectedPrompt.Id;

                        // ✅ Disable the prompt list for the remainder of the session
                        SetPromptListEnabled(false);

                        BottomPanelPrompts.Visibility = Visibility.Collapsed;

                        UpdateOverlayUI(clsHelper.RecordingState.Recording);

                        ShowToast((selectedPrompt.PromptTitle + " prompt selected." + "\n" + "Recording started."), 2);
                        clsHelper.CurrentSettingPrmptLog();
                    }
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("[RadioBtn_Checked ERROR]: + " + ex.Message + ".", clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log($"[RadioBtn_Checked ERROR] {ex.Message}\n{ex.StackTrace}", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(
                    clsHelper.defaultUserId,
                    clsHelper.defaultDeviceType,
                    clsHelper.defaultDeviceModel,
                    nameof(RadioBtn_Checked),
                    $"{ex.InnerException?.ToString() ?? ex.Message}\nStackTrace:\n{ex.StackTrace}",
                    "RadioBtn_Checked ERROR."
                );

                // On failure Cancel and Options are turned back on at full opacity, so the user
                // can still leave the overlay.
                btnCancel.IsEnabled = true;
                btnCancel.Opacity = 1;

                btnOptions.IsEnabled = true;
                btnOptions.Opacity = 1;
            }
        }

        /// <summary>
        /// Enables or disables every prompt button by walking the nesting built in btnPrompt_Click;
        /// disabled buttons drop to half opacity. Children that do not match the ScrollViewer →
        /// StackPanel → Border → RadioButton shape are skipped, so an empty or differently built
        /// panel does nothing.
        /// </summary>
        private void SetPromptListEnabled(bool isEnabled)
        {
            foreach (var child in BottomPanelPrompts.Children)
            {
                if (child is ScrollViewer scroll)
                {
                    if (scroll.Content is StackPanel stack)
                    {
                        foreach (var item in stack.Children)
                        {
                            if (item is Border border &&
                                border.Child is System.Windows.Controls.RadioButton rb)
                            {
                                rb.IsEnabled = isEnabled;
                                rb.Opacity = isEnabled ? 1.0 : 0.5;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the recording for transcription. A click that ends a drag is ignored. The overlay
        /// switches to Processing before the await, and the transcription method is chosen by
        /// whether a prompt id was stored.
        /// </summary>
        private async void UploadFile_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("[UploadFile_Click] UploadFile button clicked.", null, clsHelper.MessageDisplayLevel.Info);
            if (_isDragging)
            {
                _isDragging = false;
                return;
            }

            BottomPanelHide();

            _isNormalRecording = true;
            UpdateOverlayUI(clsHelper.RecordingState.Processing);
            ExceptionLogger.Log("[UploadFile_Click] Overlay updated to Processing.", null, clsHelper.MessageDisplayLevel.Info);

            try
            {
                if (_selectedPromptId != -1)
                    await TranscribeAndPasteSelectedPrompt(_selectedPromptId);
                else
                    await TranscribeAndPaste();

                ExceptionLogger.Log("[UploadFile_Click] Transcription completed successfully.", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                // The UI is reset before the message is shown, so the overlay does not stay in
                // Processing after a failure. The exception text is appended directly to the user
                // message.
                ResetUIAfterTranscription();
                clsHelper.ShowMessage("Failed to process transcription. Please try again." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.LogData(
                    clsHelper.defaultUserId,
                    clsHelper.defaultDeviceType,
                    clsHelper.defaultDeviceModel,
                    "UploadFile",
                    $"{ex.InnerException?.ToString() ?? ex.Message}\nStackTrace:\n{ex.StackTrace}",
                    "Failed to process transcription. Please try again."
                );
                ExceptionLogger.Log($"[UploadFile_Click ERROR] {ex.Message}", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Logs both recording states and the elapsed time, truncated to whole seconds (12.9 s logs
        /// as 12s). It then clears the manual-drag flag and passes the rest to CancelAction.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log(
                $"[Cancel_Click] Tray X clicked | state={recordingState}/{quickRecordingState} elapsed={(int)stopwatch.Elapsed.TotalSeconds}s",
                null, clsHelper.MessageDisplayLevel.Info);

            _userDraggedManually = false;
            CancelAction();
        }

        /// <summary>
        /// Restores the recording overlay (and Quick Settings HUD if relevant) to
        /// the idle state after a canceled or timed recording.
        /// </summary>
        private void ResetOverlayAndQuickUIToIdle()
        {
            // Each update runs only when that state is not already Idle, so calling this on an
            // idle window triggers no UI updates.
            if (quickRecordingState != clsHelper.QuickRecordingState.Idle)
                UpdateQuickRecordingUI(clsHelper.QuickRecordingState.Idle);

            if (recordingState != clsHelper.RecordingState.Idle)
                UpdateOverlayUI(clsHelper.RecordingState.Idle);
        }
    }
}
