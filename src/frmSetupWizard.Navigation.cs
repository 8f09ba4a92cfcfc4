/*
 * Handles forward and backward movement through the setup wizard's pages and resyncs everything
 * that depends on the current page index. Next and Previous update the completion flags, slide the
 * old and new pages with a 300 ms animation, then call UpdateUI, which records the page view and
 * fans out to the hero, hotkey gate, overlay, plan line and layout helpers. Finishing deletes the
 * recorded audio file, writes onboarding completion to config.ini, resets the shared clsHelper
 * wizard flags and brings a frmRecord window forward. Static entry points queue preview text and
 * status onto the UI dispatcher for the active wizard, and the recording overlay is pinned onto
 * the mic box on page index 3, with its earlier position restored on Finish.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Requests.Parameters;
using Microsoft.Win32;
using FendaNo.Control;
using FendaNo.Helper;

namespace FendaNo
{
    public partial class frmSetupWizard : Window
    {
        /// <summary>
        /// Either advances one page or, on the last page, finishes onboarding and closes the
        /// wizard. Any exception is shown to the user and logged twice, with the inner exception
        /// preferred in the data log.
        /// </summary>
        private void Next_Click(object sender, RoutedEventArgs e) 
        {

            try
            {
                // The overlay test recording is reset before either branch runs, so a test in
                // progress never carries over to the next page or past Finish.
                ResetOverlayTestRecording();
                // Finish needs both checks: being on the last page and the button showing the
                // label that UpdateUI sets there.
                if(currentPageIndex == pages.Length - 1 && btnNext.Content.ToString() == "Finish")
                {
                    // The writer is disposed and nulled before the delete because an open writer
                    // holds the audio file.
                    if (waveWriter != null)
                    {
                        waveWriter.Dispose();
                        waveWriter = null;
                    }
                    if (File.Exists(audioFilePath))
                    {
                        try
                        {
                            File.Delete(audioFilePath);
                        }
                        catch(IOException)
                        {
                            // A locked file only raises a warning toast; finishing still carries
                            // on.
                            ucToastMessage.ShowToast("File is in use. Please try again later.", 5, clsHelper.MessageDisplayLevel.Warning);
                        }
                    }
                    // Mark last step as completed
                    stepCompleted[stepCompleted.Length - 1] = true;

                    // Analytics calls are fire-and-forget through the discard and are skipped when
                    // no Mixpanel client exists. Step numbers are 1-based, so index 4 reports step
                    // 5.
                    _ = frmRecord.Mixpanel?.TrackOnboardingStepCompletedAsync(currentPageIndex + 1, WizardStepName(currentPageIndex), OnboardingVersion());
                    _ = frmRecord.Mixpanel?.TrackOnboardingCompletedAsync(OnboardingVersion());

                    // Onboarding is done — record it so subsequent launches go straight to
                    // frmRecord. The completion key is per-user because several emails can share
                    // config.ini.
                    try
                    {
                        // FirstUserLogin is cleared in the shared config, while the per-email
                        // completion key is written only when an email is known. Flush then
                        // persists both values.
                        var config = new INIFile(Path.Combine(clsHelper.AppFolderPath, "config.ini"));
                        config.SetValue("FirstUserLogin", "FirstUserLogin", "false");
                        if (!string.IsNullOrEmpty(clsHelper.defaultUserEmail))
                            config.SetValue("OnboardingCompleted", clsHelper.defaultUserEmail, "true");
                        config.Flush();
                        // The in-memory flag changes only after the file write succeeded. A failed
                        // write is just logged, and the wizard still closes.
                        clsHelper.defaultFirstUserLogin = false;
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Log("[SETUP-WIZARD] Failed to write onboarding completion to config.ini", ex, clsHelper.MessageDisplayLevel.Warning);
                    }

                    // Free wizard-only resources before closing.
                    ReleaseWizardHeavyResources();
                    // The overlay is moved back before Close, so it does not stay pinned on the
                    // mic box.
                    RestoreOverlayPositionAfterWizard();
                    base.Close();

                    // After closing, these shared flags read false, false and -1, so code reading
                    // clsHelper no longer sees an open wizard, an allowed recording hotkey or a
                    // current page.
                    clsHelper.isSetupWizardOpen = false;
                    clsHelper.setupWizardAllowRecordingHotkey = false;
                    clsHelper.setupWizardCurrentPageIndex = -1;

                    // Return to the existing frmRecord instance; open a new one only if none exists.
                    var returnWindow = System.Windows.Application.Current.Windows
                                        .OfType<frmRecord>()
                                        .FirstOrDefault()
                                    ?? frmRecord.PrewarmedInstance;
                    // Lookup order is the first open frmRecord, then the prewarmed instance, then
                    // a new window. Only a reused window gets the quick-recording hint tooltip.
                    if (returnWindow != null)
                    {
                        returnWindow.Show();
                        returnWindow.Topmost = true;
                        returnWindow.ShowQuickRecordingHintTooltip(4);
                        ExceptionLogger.Log("Returned to existing frmRecord window" + Environment.NewLine, null, clsHelper.MessageDisplayLevel.Info);
                    }
                    else
                    {
                        var frmRecordWindow = new frmRecord();
                        frmRecordWindow.Show();
                        frmRecordWindow.Topmost = true;
                        ExceptionLogger.Log("Opened new frmRecord window" + Environment.NewLine, null, clsHelper.MessageDisplayLevel.Info);
                    }
                }
                else
                {
                    // Mark current page completed
                    stepCompleted[currentPageIndex] = true;
                    // The page being left is flagged and reported as completed before any
                    // movement.
                    _ = frmRecord.Mixpanel?.TrackOnboardingStepCompletedAsync(currentPageIndex + 1, WizardStepName(currentPageIndex), OnboardingVersion());

                    UpdateStepCheckboxes();

                    // Slide from current → next
                    int oldIndex = currentPageIndex;

                    // When leaving Choose Languages, persist the language selections.
                    if (pages[oldIndex] == ChooseLanguages)
                    {
                        // Selections are saved only when leaving Choose Languages forward;
                        // Previous does not save them.
                        PersistWizardLanguageSelections();
                    }

                    int newIndex = currentPageIndex + 1;
                    // The slide starts while currentPageIndex still points at the old page.
                    // SlideToPage reads only its two index arguments.
                    SlideToPage(oldIndex, newIndex, true);

                    currentPageIndex++;
                    // The page just entered is also flagged completed, so moving from index 1 to 2
                    // leaves both flags set. Previous clears the flag of the page it leaves.
                    stepCompleted[currentPageIndex] = true;
                    UpdateStepCheckboxes();
                    // UpdateUI runs last, so all per-page syncing sees the new index.
                    UpdateUI();
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error occurred in Next_Click Button." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Error occurred in Next_Click Button", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "Next_ClickButton", ex.InnerException?.ToString() ?? ex.ToString(), "Error occurred in Next_Click.");
            }

        }
        
        /// <summary>
        /// Steps back one page and clears the completed flag of the page being left. On the first
        /// page it does nothing beyond resetting the overlay test recording.
        /// </summary>
        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ResetOverlayTestRecording();
                if (currentPageIndex > 0)
                {
                    int oldIndex = currentPageIndex;

                    int prevIndex = currentPageIndex - 1;

                    // Unmark current step since going back
                    stepCompleted[oldIndex] = false;

                    currentPageIndex--;
                    UpdateStepCheckboxes();

                    // Slide backwards
                    SlideToPage(oldIndex, prevIndex, false);

                    // Here the index moves before the slide. That order only matters for UpdateUI,
                    // which runs last and must see the new index.
                    UpdateUI();
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error occurred in Previous_Click Button." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Error occurred in Previous_Click Button", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "Previous_ClickButton", ex.InnerException?.ToString() ?? ex.ToString(), "Error occurred in Previous_Click.");
            }
        }

        private void UpdateStepCheckboxes()
        {
        }

        /// <summary>
        /// Slides two pages horizontally across the pages host for 300 ms with cubic ease-in-out.
        /// Each page gets its own TranslateTransform animated on X, and both animations run in one
        /// storyboard so they stay in step.
        /// </summary>
        private void SlideToPage(int fromIndex, int toIndex, bool forward)
        {
            var fromPage = pages[fromIndex];
            var toPage = pages[toIndex];

            // Use the pages host width for slide distance, falling back to the right panel.
            double panelWidth = RightPanelPagesHost.ActualWidth > 1 ? RightPanelPagesHost.ActualWidth : RightPanel.ActualWidth;

            // Forward, the old page exits left and the new one enters from the right; backward
            // mirrors this. With a 600-wide host, forward runs 0→-600 and 600→0, backward 0→600
            // and -600→0. The right panel's width is used while the host's ActualWidth is at most
            // 1.
            double fromStart = 0;
            double fromEnd = forward ? -panelWidth : panelWidth;

            double toStart = forward ? panelWidth : -panelWidth;
            double toEnd = 0;

            var fromTransform = new TranslateTransform();
            var toTransform = new TranslateTransform { X = toStart };

            // Fresh transforms replace any leftover ones. The target is offset to its start
            // position before it is made visible, so it does not appear in place first.
            fromPage.RenderTransform = fromTransform;
            toPage.RenderTransform = toTransform;

            toPage.Visibility = Visibility.Visible;

            Storyboard sb = new Storyboard();

            DoubleAnimation fromAnim = new DoubleAnimation(fromStart, fromEnd, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(fromAnim, fromPage);
            Storyboard.SetTargetProperty(fromAnim, new PropertyPath("RenderTransform.(TranslateTransform.X)"));

            DoubleAnimation toAnim = new DoubleAnimation(toStart, toEnd, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(toAnim, toPage);
            Storyboard.SetTargetProperty(toAnim, new PropertyPath("RenderTransform.(TranslateTransform.X)"));

            sb.Children.Add(fromAnim);
            sb.Children.Add(toAnim);

            // When the storyboard completes, the old page is collapsed and both transforms are
            // dropped, so the visible page rests untranslated.
            sb.Completed += (s, e) =>
            {
                fromPage.Visibility = Visibility.Collapsed;
                fromPage.RenderTransform = null;
                toPage.RenderTransform = null;
            };

            sb.Begin();
        }

        /// <summary>
        /// Refreshes everything that depends on currentPageIndex: analytics, nav buttons, the
        /// progress display and each page-specific helper. It is called after every page change.
        /// </summary>
        private void UpdateUI()
        {
            // Page views are tracked only when the index differs from the last tracked one, so
            // repeated UpdateUI calls on the same page report and log once.
            if (currentPageIndex != _lastTrackedWizardPage)
            {
                _lastTrackedWizardPage = currentPageIndex;
                _ = frmRecord.Mixpanel?.TrackOnboardingStepViewedAsync(currentPageIndex + 1, WizardStepName(currentPageIndex), OnboardingVersion());
                ExceptionLogger.Log(
                    $"[PAGE-VIEW] Wizard → step {currentPageIndex + 1}/{pages.Length} ({WizardStepName(currentPageIndex)})",
                    null,
                    clsHelper.MessageDisplayLevel.Info);
            }

            btnPrevious.Visibility = currentPageIndex == 0 ? Visibility.Collapsed : Visibility.Visible;

            // First page: Previous is gone, so the Next pill uses its first-page style.
            if (TryFindResource("WizardNavNextPillStyle") is Style nextStyle &&
                TryFindResource("WizardNavNextPillFirstPageStyle") is Style nextStyleSolo)
            {
                // The style changes only when both resources are found; otherwise the current
                // style stays.
                btnNext.Style = currentPageIndex == 0 ? nextStyleSolo : nextStyle;
            }

            // The last page shows Finish, which Next_Click checks for, and is flagged completed on
            // arrival.
            if (currentPageIndex == pages.Length - 1)
            {
                btnNext.Content = "Finish";
                stepCompleted[currentPageIndex] = true;
                UpdateStepCheckboxes();
            }
            else
            {
                btnNext.Content = "Next";
            }

            UpdateWizardProgressDisplay();
            // Each of the following calls reads currentPageIndex to sync its own page-specific
            // part.
            RefreshMicLevelMonitoringForCurrentPage();
            UpdateLeftHeroForWizardPage();
            SyncWizardRecordingHotkeyGate();
            SyncOverlayVisibilityForWizardPage();
            // Every page except index 3 resets the preview dictation to its placeholder. Leaving
            // and then returning to the preview page therefore starts from the placeholder.
            if (currentPageIndex != 3)
            {
                ApplyShortcutPreviewDictationText(null);
            }
            ApplyOnboardingPlanLine();
            ApplyRightPanelMiddleRowLayout();
        }

        // Role of the plan line on the closing step: states the free user's weekly plan in
        // emails (1.5 min per email) and when it resets (1 day after the plan cycle end), so the
        // limit isn't a surprise. Users not on the free plan see nothing.
        private void ApplyOnboardingPlanLine()
        {
            try
            {
                // Without the plan-line element the method returns silently.
                if (OnboardingPlanLine == null) return;

                // A free plan needs the flag, a positive minute count and a set cycle end. If any
                // of these fails, or the page is not the last one, the line is hidden.
                bool isOnFreePlan = clsHelper.IsFreePlan
                                    && clsHelper.defaultPlanMinute > 0
                                    && clsHelper.defaultPlanCycleEnd != DateTime.MinValue;
                bool onClosingPage = currentPageIndex == pages.Length - 1;
                if (!onClosingPage || !isOnFreePlan)
                {
                    OnboardingPlanLine.Visibility = Visibility.Collapsed;
                    return;
                }

                // Minutes are rounded to a whole number, so 29.6 becomes 30. Emails are floored
                // with a floor of 1, so a plan too small for one full email still reads 1 email.
                int plan = (int)Math.Round(clsHelper.defaultPlanMinute);
                int emails = Math.Max(1, (int)Math.Floor(plan / PlanLineMinutesPerEmail));

                var accent = new SolidColorBrush(Color.FromRgb(0x5E, 0xA8, 0xFF)); // #5EA8FF
                // Inlines are cleared first so repeated calls don't append a second copy of the
                // sentence.
                txtPlanLinePrimary.Inlines.Clear();
                txtPlanLinePrimary.Inlines.Add(new Run("You're on the free plan, with "));
                txtPlanLinePrimary.Inlines.Add(new Run($"{plan} minutes of dictation a week") { Foreground = accent, FontWeight = FontWeights.SemiBold });
                txtPlanLinePrimary.Inlines.Add(new Run("."));

                // The time of day is dropped before adding the day. The weekday name uses the
                // current culture's "dddd" format.
                string resetDay = clsHelper.defaultPlanCycleEnd.Date.AddDays(1).ToString("dddd");
                txtPlanLineSecondary.Text = $"That's about {emails} emails. Your minutes reset every {resetDay}.";

                OnboardingPlanLine.Visibility = Visibility.Visible;
                ExceptionLogger.Log($"[PLAN-LINE] onboarding plan line shown minutes={plan} emails={emails} resets={resetDay}", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                // A failure only logs a warning, so navigation continues.
                ExceptionLogger.Log("[PLAN-LINE] onboarding plan line failed", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        /// <summary>
        /// On step 1 the middle row sizes to its content and the pages host sits at the top;
        /// on every other step the middle row takes the remaining space and the pages host stretches.
        /// </summary>
        private void ApplyRightPanelMiddleRowLayout()
        {
            // Row 1 is the middle row, so the grid needs at least three rows. Without a pages
            // host, nothing changes.
            if (RightPanel?.RowDefinitions.Count < 3 || RightPanelPagesHost == null)
                return;

            if (currentPageIndex == 0)
            {
                // Step 1: form hugs its content at the top.
                RightPanel.RowDefinitions[1].Height = GridLength.Auto;
                RightPanelPagesHost.VerticalAlignment = VerticalAlignment.Top;
            }
            else
            {
                // Other steps: the form fills the middle row.
                RightPanel.RowDefinitions[1].Height = new GridLength(1, GridUnitType.Star);
                RightPanelPagesHost.VerticalAlignment = VerticalAlignment.Stretch;
            }
        }

        /// <summary>
        /// While the wizard window is open, allow the global recording hotkey for the
        /// shortcut pages (ShortcutKeys + ShortcutPreview) so users can test their
        /// configured shortcut live. On every other page recording stays blocked.
        /// </summary>
        private void SyncWizardRecordingHotkeyGate()
        {
            // The page index is published alongside the gate. Next_Click resets both to false and
            // -1 on Finish.
            clsHelper.setupWizardAllowRecordingHotkey = currentPageIndex == 2 || currentPageIndex == 3;
            clsHelper.setupWizardCurrentPageIndex = currentPageIndex;

            // The previously seen page is kept to detect moves into and out of index 2. Staying on
            // the same page changes nothing.
            int prev = _lastRecordingHotkeyGatePageIndex;
            _lastRecordingHotkeyGatePageIndex = currentPageIndex;

            // Reset the shortcut-test chip glow when leaving the Shortcut keys page and clear its
            // per-page state when arriving so the chips start grey.
            if (prev == 2 && currentPageIndex != 2)
            {
                ApplyShortcutTestChipGlow();
            }
            else if (prev != 2 && currentPageIndex == 2)
            {
                // Pressed keys and the cached glow signature are cleared before reapplying, so the
                // glow is computed from an empty key set.
                _wizardTestPressedKeys.Clear();
                _lastShortcutGlowSig = null;
                ApplyShortcutTestChipGlow();
            }
        }

        /// <summary>Updates the test dictation area on the shortcut preview page.</summary>
        internal void ApplyShortcutPreviewDictationText(string text)
        {
            // The hint is refreshed on every call, whether or not text is given.
            if (txtWizardShortcutPreviewDictation == null) return;
            RefreshWizardShortcutPreviewHint();
            // Null, empty or whitespace-only text shows the grey italic placeholder; real text is
            // trimmed and shown in white.
            if (string.IsNullOrWhiteSpace(text))
            {
                // This literal must match the one in IsShortcutPreviewPlaceholderActive exactly,
                // because that check compares ordinally.
                txtWizardShortcutPreviewDictation.Text = "Dictation appears here...";
                txtWizardShortcutPreviewDictation.FontStyle = FontStyles.Italic;
                txtWizardShortcutPreviewDictation.Foreground = new SolidColorBrush(Color.FromRgb(0x8f, 0xaa, 0xbe));
            }
            else
            {
                txtWizardShortcutPreviewDictation.Text = text.Trim();
                txtWizardShortcutPreviewDictation.FontStyle = FontStyles.Normal;
                txtWizardShortcutPreviewDictation.Foreground = Brushes.White;
            }
        }

        private bool IsShortcutPreviewPlaceholderActive()
        {
            if (txtWizardShortcutPreviewDictation == null)
                return false;
            return string.Equals(
                txtWizardShortcutPreviewDictation.Text,
                "Dictation appears here...",
                StringComparison.Ordinal);
        }

        private void txtWizardShortcutPreviewDictation_GotFocus(object sender, RoutedEventArgs e)
        {
            if (txtWizardShortcutPreviewDictation == null)
                return;
            if (!IsShortcutPreviewPlaceholderActive())
                return;
            // The box is cleared on focus only while the placeholder shows, so dictated or typed
            // text survives focusing.
            txtWizardShortcutPreviewDictation.Text = string.Empty;
            txtWizardShortcutPreviewDictation.FontStyle = FontStyles.Normal;
            txtWizardShortcutPreviewDictation.Foreground = Brushes.White;
        }

        private void txtWizardShortcutPreviewDictation_LostFocus(object sender, RoutedEventArgs e)
        {
            if (txtWizardShortcutPreviewDictation == null)
                return;
            // Real text is kept on focus loss; an empty or whitespace-only box gets the
            // placeholder back.
            if (!string.IsNullOrWhiteSpace(txtWizardShortcutPreviewDictation.Text))
            {
                return;
            }
            ApplyShortcutPreviewDictationText(null);
        }

        /// <summary>
        /// The wizard window currently visible to the user; when none is visible, the most
        /// recent one.
        /// </summary>
        private static frmSetupWizard ActiveWizard()
        {
            var app = Application.Current;
            // A visible wizard wins. Otherwise the last wizard in the application's window list is
            // used, and the result is null when there is none or no application.
            return app?.Windows.OfType<frmSetupWizard>().FirstOrDefault(w => w.IsVisible)
                   ?? app?.Windows.OfType<frmSetupWizard>().LastOrDefault();
        }

        /// <summary>The overlay's keyboard hook reaches the wizard through this; false when none is open.</summary>
        public static bool TryGetActiveInstance(out frmSetupWizard wizard)
        {
            wizard = ActiveWizard();
            return wizard != null;
        }

        /// <summary>The hotkey the shortcut test shows: QuickRecording unless normal mode is chosen.</summary>
        internal string CurrentSetupShortcutModeNameOnOff() =>
            string.IsNullOrEmpty(clsHelper.wizardTestHotkeyName) ? "QuickRecording" : clsHelper.wizardTestHotkeyName;

        /// <summary>
        /// Sets the dictation preview text on the active wizard from anywhere in the process.
        /// </summary>
        public static void PushShortcutPreviewDictationText(string text)
        {
            if (Application.Current == null) return;
            // BeginInvoke queues the update on the UI thread and returns at once, so callers on
            // any thread never touch the controls directly. If no wizard is open when the update
            // runs, nothing happens.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                ActiveWizard()?.ApplyShortcutPreviewDictationText(text);
            }));
        }

        /// <summary>
        /// Shows a "Listening…" hint while recording on the dictation-preview page of the active wizard.
        /// </summary>
        public static void SetShortcutPreviewListening()
        {
            if (Application.Current == null) return;
            // Same dispatcher pattern as PushShortcutPreviewDictationText.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                ActiveWizard()?.ApplyShortcutPreviewListening();
            }));
        }

        internal void ApplyShortcutPreviewListening()
        {
            if (txtWizardShortcutHeroHoldHint != null)
                txtWizardShortcutHeroHoldHint.Text = "Listening…";
            // After the hint changes, the overlay is re-pinned onto the mic box. That call does
            // nothing unless index 3 is showing.
            PositionOverlayOnMicRecordingBorder();
        }

        /// <summary>
        /// Re-anchors the main recording overlay (<c>frmRecord</c>) onto the dictation-preview
        /// page's mic recording box while the wizard shows that page.
        /// </summary>
        private void PositionOverlayOnMicRecordingBorder()
        {
            // Setting the overlay's Left or Top raises LocationChanged, which calls back here
            // through Overlay_LocationChangedForBorder. The flag stops that re-entry.
            if (_repinningOverlay)
                return;
            // Pinning needs page index 3 and a visible mic box that is at least 1 DIP in each
            // dimension; otherwise there is nothing to center on.
            if (currentPageIndex != 3 || MicRecording == null || !MicRecording.IsVisible)
                return;
            if (MicRecording.ActualWidth < 1 || MicRecording.ActualHeight < 1)
                return;

            // Overlay lookup tries the tracked overlay, then the first open frmRecord, then the
            // prewarmed instance. An invisible overlay is left where it is.
            var overlay = _wizardOverlayTracked
                          ?? Application.Current.Windows.OfType<frmRecord>().FirstOrDefault()
                          ?? frmRecord.PrewarmedInstance;
            if (overlay == null || !overlay.IsVisible)
                return;

            // The composition target supplies the device-to-DIP transform; without it the position
            // cannot be converted.
            var source = PresentationSource.FromVisual(this);
            if (source?.CompositionTarget == null)
                return;

            // Remember the overlay's real position once, so closing the wizard restores it.
            // A window at the -32000 off-screen sentinel is not a real position.
            if (_overlayPrePinPosition == null && overlay.Left > -30000)
                _overlayPrePinPosition = new Point(overlay.Left, overlay.Top);

            // PointToScreen gives device pixels, but Window.Left and Top use DIPs. At 150%
            // scaling, a device point (300, 450) becomes (200, 300).
            var topLeftDevice = MicRecording.PointToScreen(new Point(0, 0));
            var topLeftDip = source.CompositionTarget.TransformFromDevice.Transform(topLeftDevice);

            // Center the overlay on the mic box.
            double left = topLeftDip.X + Math.Max(0, (MicRecording.ActualWidth - overlay.ActualWidth) / 2);
            // Centering example: a 400-wide box and a 200-wide overlay give an offset of 100. When
            // the overlay is wider than the box, Max(0) aligns its edge with the box instead of
            // going negative.
            double top = topLeftDip.Y + Math.Max(0, (MicRecording.ActualHeight - overlay.ActualHeight) / 2);

            try
            {
                // The flag is cleared in finally, so an exception while moving doesn't leave
                // re-pinning disabled.
                _repinningOverlay = true;
                overlay.Left = left;
                overlay.Top = top;
                // Make a faded-out overlay visible again.
                if (overlay.Opacity == 0) overlay.Opacity = 1;
            }
            finally
            {
                _repinningOverlay = false;
            }
        }

        /// <summary>
        /// Moves the overlay back to where it was before the wizard re-pinned it, so closing
        /// onboarding doesn't strand it in the middle of the mic box.
        /// </summary>
        private void RestoreOverlayPositionAfterWizard()
        {
            // Nothing happens when no position was saved. Clearing the saved value first makes
            // further calls no-ops until the next pin saves a new one.
            if (_overlayPrePinPosition is not Point position)
                return;
            _overlayPrePinPosition = null;

            var overlay = _wizardOverlayTracked
                          ?? Application.Current.Windows.OfType<frmRecord>().FirstOrDefault()
                          ?? frmRecord.PrewarmedInstance;
            if (overlay == null)
                return;

            // Handlers are unhooked before the move, so restoring the position does not trigger
            // the re-pin handlers.
            UntrackOverlayForBorder();
            // Hide the overlay again and move it back.
            overlay.Opacity = 0;
            overlay.Left = position.X;
            overlay.Top = position.Y;
        }

        private void TrackOverlayForBorder(frmRecord overlay)
        {
            // Tracking the same overlay again is ignored, so handlers aren't subscribed twice.
            // Switching overlays unhooks the old one first, so at most one overlay drives
            // re-pinning.
            if (_wizardOverlayTracked == overlay)
                return;
            UntrackOverlayForBorder();
            _wizardOverlayTracked = overlay;
            overlay.SizeChanged += Overlay_SizeChangedForBorder;
            overlay.LocationChanged += Overlay_LocationChangedForBorder;
        }

        private void UntrackOverlayForBorder()
        {
            if (_wizardOverlayTracked == null)
                return;
            _wizardOverlayTracked.SizeChanged -= Overlay_SizeChangedForBorder;
            _wizardOverlayTracked.LocationChanged -= Overlay_LocationChangedForBorder;
            _wizardOverlayTracked = null;
        }

        private void Overlay_SizeChangedForBorder(object sender, SizeChangedEventArgs e)
        {
            // Size and location changes both call the re-pin, because either can move the overlay
            // off the mic box's center.
            PositionOverlayOnMicRecordingBorder();
        }

        private void Overlay_LocationChangedForBorder(object sender, EventArgs e)
        {
            PositionOverlayOnMicRecordingBorder();
        }

        /// <summary>
        /// Sets the hint to "Processing…" while transcription is in flight on the
        /// dictation-preview page of the active wizard.
        /// </summary>
        public static void SetShortcutPreviewProcessing()
        {
            if (Application.Current == null) return;
            // Same dispatcher pattern as PushShortcutPreviewDictationText.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                ActiveWizard()?.ApplyShortcutPreviewProcessing();
            }));
        }

        internal void ApplyShortcutPreviewProcessing()
        {
            if (txtWizardShortcutHeroHoldHint != null)
                txtWizardShortcutHeroHoldHint.Text = "Processing…";
        }

        /// <summary>
        /// Shows a one-shot status or error message in the dictation preview of the active wizard.
        /// </summary>
        public static void SetShortcutPreviewHint(string message)
        {
            if (Application.Current == null) return;
            // Same dispatcher pattern as PushShortcutPreviewDictationText.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
            {
                ActiveWizard()?.ApplyShortcutPreviewHint(message);
            }));
        }

        internal void ApplyShortcutPreviewHint(string message)
        {
            // The dictation panel text is the message target.
            if (txtWizardShortcutPreviewDictation != null)
                txtWizardShortcutPreviewDictation.Text = message;
            // The message replaces the dictation text directly and is not the placeholder, so
            // focusing the box won't clear it. The hint is refreshed after the text is set.
            RefreshWizardShortcutPreviewHint();
        }

        private void UpdateLeftHeroForWizardPage()
        {
            // Index mapping: 1 is languages, 2 shortcut keys, 3 preview and 4 use-anywhere. Any
            // other index shows the video hero instead.
            bool chooseLanguagesPage = currentPageIndex == 1;
            bool shortcutKeysPage = currentPageIndex == 2;
            bool shortcutPreviewPage = currentPageIndex == 3;
            bool useAnywherePage = currentPageIndex == 4;
            bool notificationsPage = false;

            if (OnboardingVideoHeroBorder != null)
                OnboardingVideoHeroBorder.Visibility = (chooseLanguagesPage || shortcutKeysPage || shortcutPreviewPage || useAnywherePage || notificationsPage) ? Visibility.Collapsed : Visibility.Visible;
            if (ChooseLanguagesHeroBorder != null)
                ChooseLanguagesHeroBorder.Visibility = chooseLanguagesPage ? Visibility.Visible : Visibility.Collapsed;
            if (ShortcutKeysHeroBorder != null)
                ShortcutKeysHeroBorder.Visibility = shortcutKeysPage ? Visibility.Visible : Visibility.Collapsed;
            if (ShortcutPreviewHeroBorder != null)
                ShortcutPreviewHeroBorder.Visibility = shortcutPreviewPage ? Visibility.Visible : Visibility.Collapsed;
            if (UseAnywhereHeroBorder != null)
                UseAnywhereHeroBorder.Visibility = useAnywherePage ? Visibility.Visible : Visibility.Collapsed;
            if (NotificationsHeroBorder != null)
                NotificationsHeroBorder.Visibility = notificationsPage ? Visibility.Visible : Visibility.Collapsed;

            // Keep the hero chrome in its unspanned layout.
            if (WizardLeftHeroChrome != null)
            {
                Grid.SetRow(WizardLeftHeroChrome, 0);
                Grid.SetRowSpan(WizardLeftHeroChrome, 1);
            }

            if (chooseLanguagesPage || shortcutKeysPage || shortcutPreviewPage || useAnywherePage || notificationsPage)
            {
                // Media errors are swallowed, so a failing video never blocks navigation. Play is
                // attempted only when a source is set.
                try { OnboardingHeroVideo?.Pause(); } catch { }
            }
            else
            {
                try { if (OnboardingHeroVideo?.Source != null) OnboardingHeroVideo.Play(); } catch { }
            }

            if (shortcutKeysPage)
            {
                // The chips are refreshed every time the shortcut keys page is shown.
                RefreshWizardShortcutChips();
            }

            if (shortcutPreviewPage)
            {
                RefreshWizardShortcutPreviewHint();
            }

            if (notificationsPage)
            {
                // Land keyboard focus on the notification button matching the current setting.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (btnWizardNotifyAllow == null || btnWizardNotifyDontAllow == null)
                        return;
                    Keyboard.Focus(clsHelper.defaultShowAlertWindow
                        ? btnWizardNotifyAllow
                        : btnWizardNotifyDontAllow);
                }), DispatcherPriority.Input);
            }
        }
    }
}
