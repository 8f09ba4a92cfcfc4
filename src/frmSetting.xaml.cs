/*
 * Runs the settings window. On open it loads account and prompt data, or reuses data loaded in the
 * last five minutes, behind a loading overlay, then opens the page picked by index. Each menu
 * handler pairs UpdatePromptUI, which fills the content area, with UpdateSelectionUI, which
 * updates the left-menu toggles. Window activation rechecks the plan at most once every ten
 * seconds and follows a checkout that turned the plan paid. The update labels all route to
 * CallDownloaderEXE, and the usage pages swap places with the subscription summary they were
 * opened from. _isInitializing and the static fields on clsHelper (settings, IsSettingOpen, plan
 * code) are the state these paths share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FendaNo.Helper;


namespace FendaNo
{
    //frmSetting.xaml.cs
    public partial class frmSetting : Window
    {
        // True until Window_Load has put the saved values into the controls, so the handlers
        // those assignments raise do not save them back.
        private bool _isInitializing = true;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first activation after loading is always older than
        /// the ten-second throttle and runs a plan check.
        /// </summary>
        private DateTime _lastActivatePlanCheck;
        /// <summary>
        /// Last page name sent to screen-view tracking; null at first, so the first page shown is
        /// always tracked.
        /// </summary>
        private string _lastTrackedScreen;
        /// <summary>
        /// The subscription summary that btnViewAllUsage_Click hid; the back buttons show it again,
        /// or the Pro summary if this is still null.
        /// </summary>
        private FrameworkElement _usageReturnPage;
        // The page Window_Load opens (ShowSetting index); -1 opens the first page.
        private int defaultSystemPage = -1;

        /// <summary>
        /// Opens the settings window on the page with the given ShowSetting index.
        /// </summary>
        public frmSetting(frmRecord recordWindow, int mode)
        {
            // Read by Window_Load, where -1 and any index without its own case fall back to the
            // Custom Prompt page.
            defaultSystemPage = mode;
            InitializeComponent();
        }

        /// <summary>
        /// The open settings window, or a new one on the given page.
        /// </summary>
        public static frmSetting GetInstance(Window owner, int mode)
        {
            // An open settings window is returned as it is and mode is then ignored; only a new
            // window gets it. The "as" cast gives null instead of throwing when owner is not a
            // frmRecord.
            return Application.Current.Windows.OfType<frmSetting>().FirstOrDefault()
                ?? new frmSetting(owner as frmRecord, mode);
        }

        /// <summary>
        /// Shows the shortcuts frmShortcutPicker has just saved.
        /// </summary>
        public void SyncStartStopHotkeyFromHelper() => txtHotkeyStartRecord.Text = clsHelper.hotkeyStartRecord;
        public void SyncQuickRecordingHotkeyFromHelper() => txtHotkeyQuickRecording.Text = clsHelper.hotkeyQuickRecording;

        /// <summary>
        /// The user image is either an http(s) URL or Base64 image bytes.
        /// </summary>
        private void LoadUserImage()
        {
            // Any failure, such as a Base64 FormatException, a bad URI or a null setting, is
            // logged and picImage keeps the image it already had.
            try
            {
                var image = new System.Windows.Media.Imaging.BitmapImage();
                // An ordinal, case-insensitive "http" prefix covers both http and https URLs;
                // every other value is decoded as Base64.
                if (clsHelper.defaultUserImage.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    image.BeginInit();
                    image.UriSource = new Uri(clsHelper.defaultUserImage, UriKind.Absolute);
                    // OnLoad makes WPF read the whole image into memory when it loads, instead of
                    // reading the source again later.
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.EndInit();
                }
                else
                {
                    // The stream is disposed when the using block ends; OnLoad makes EndInit read
                    // all of it first, so the bitmap is still valid after disposal.
                    using (var ms = new MemoryStream(Convert.FromBase64String(clsHelper.defaultUserImage)))
                    {
                        image.BeginInit();
                        image.StreamSource = ms;
                        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        image.EndInit();
                    }
                }
                picImage.Source = image;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("Error loading user profile image.", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Activated fires on every focus change. The handler skips the first load, throttles
        /// itself, refreshes the plan, takes over any external checkout, and then does only as much
        /// as the plan change needs.
        /// </summary>
        private async void frmSetting_Activated(object sender, EventArgs e)
        {
            // Skip during initial window load — Window_Load already handles account info there.
            if (_isInitializing)
                return;

            // Throttle: WPF fires Activated every time the window regains focus.
            if ((DateTime.UtcNow - _lastActivatePlanCheck).TotalSeconds < 10)
                return;
            _lastActivatePlanCheck = DateTime.UtcNow;

            // Taken before the refresh so the comparison below can see a plan code that
            // RefreshPlanInfoAsync replaced.
            string capturedPlanCode = clsHelper.DefaultAnalysisCode;

            try
            {
                // Pull the latest plan immediately when the window is activated.
                await RefreshPlanInfoAsync();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[PLAN-REFRESH] on-activate plan check failed", ex,
                    clsHelper.MessageDisplayLevel.Warning);
                return; // don't fall through to UpdatePromptUI with possibly-stale data
            }

            // Runs only after a successful refresh, because a failed refresh returns above.
            AdoptExternalCheckout();

            // Case-insensitive, so a code that differs only in letter case counts as no change;
            // any other difference, such as an "F-" code becoming a "P-" code, counts as a change.
            bool planChangedNow = !string.Equals(capturedPlanCode, clsHelper.DefaultAnalysisCode,
                StringComparison.OrdinalIgnoreCase);

            // With the plan unchanged, only the account details are reloaded and the page is not
            // rebuilt.
            if (!planChangedNow)
            {
                LoadUserAccountInfo();
                return;
            }

            ExceptionLogger.Log($"[PLAN-REFRESH] plan changed on activate " +
                $"{capturedPlanCode} -> {clsHelper.DefaultAnalysisCode}",
                null, clsHelper.MessageDisplayLevel.Info);

            // A pending checkout that ended on a paid plan is confirmed instead of re-rendering.
            if (_checkoutPendingSince.HasValue &&
                clsHelper.DefaultAnalysisCode.StartsWith("P-", StringComparison.OrdinalIgnoreCase))
            {
                await CheckCheckoutConfirmedAsync();
                return;
            }

            // The subscription page is rebuilt only when one of its summaries is on screen; on any
            // other page nothing more happens.
            if (ProSubscriptionAccountSummary.Visibility == Visibility.Visible ||
                FreeSubscriptionAccountSummary.Visibility == Visibility.Visible)
                await UpdatePromptUI("Subscription");
        }


        /// <summary>
        /// Event handler for window loading - Loads user initials, prompts, and sets up UI.
        /// </summary>
        private async void Window_Load(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━" +
                                  "\n[SETTINGS-FLOW] ▶ STEP 1: SETTINGS WINDOW OPENED" +
                                  "\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━",
                null, clsHelper.MessageDisplayLevel.Info);


                // Shown while loading; it is collapsed only at the end of the successful path in
                // the try block.
                picRefrainContainer.Visibility = Visibility.Visible;
            btnAddPromptFromSearch.Visibility = Visibility.Visible;

            // Plan codes starting "F-" mark the free tier here. The button stays visible and
            // clickable, and only its text and 0.6 opacity show the lock.
            bool isFreeTier = clsHelper.DefaultAnalysisCode.StartsWith("F-");
            btnAddPromptFromSearch.Content = isFreeTier ? "🔒 Add Prompt" : "+ Add Prompt";
            btnAddPromptFromSearch.Opacity = isFreeTier ? 0.6 : 1.0;

            // The overlay stays up across every await below; it is hidden once after the try
            // block, together with the retry button when loading failed.
            ShowLoadingOverlay(true);
            bool isError = false;

            try
            {

                // Window_Load runs on the UI thread, so Invoke runs the image load at once, before
                // the first await.
                Dispatcher.Invoke(() =>
                {
                    LoadUserImage(); // Load user initials or image
                });
                // Reuse recently loaded account and prompt data instead of re-fetching on every
                // open; refetching is reserved for a fresh session or after 5 minutes.
                if (clsHelper.objLoginViewModel != null
                    && clsHelper.objUserPromptList != null
                    && (DateTime.UtcNow - clsHelper.LastPromptSettingsLoadUtc) < TimeSpan.FromMinutes(5))
                {
                    // For example, data loaded 120 seconds ago is reused and logged as "120s ago";
                    // data loaded 6 minutes ago, or a null login model or prompt list, goes to the
                    // fetch below.
                    ExceptionLogger.Log(
                        $"[SETTINGS-FLOW] User/Info + Prompt/List loaded " +
                        $"{(DateTime.UtcNow - clsHelper.LastPromptSettingsLoadUtc).TotalSeconds:F0}s ago → " +
                        $"opening from memory, no refetch (Android Settings reads the stored account)",
                        null, clsHelper.MessageDisplayLevel.Info);
                }
                else
                {
                    // Awaiting hands the dispatcher a turn, so the overlay set above can be drawn
                    // before the fetch starts.
                    await Task.Delay(100);
                    await clsHelper.LoadPromptSettings();
                }
                LoadPrompts(false); // populates CustomPromptUI so UpdatePromptUI("CustomPrompt") shows data

                // The returned Task is not awaited; ShowSetting contains no await, so it runs to
                // completion here. With defaultSystemPage 5 the window opens on Subscription, and
                // with -1 it opens on Custom Prompt.
                ShowSetting(defaultSystemPage > -1 ? defaultSystemPage : 0);
                SetupUI();
                LoadUserAccountInfo();
                // Cleared only once every control holds its saved value, so later changes go
                // through the handlers as user changes. The finally block also clears it when
                // loading fails.
                _isInitializing = false;

                // Adopt a checkout opened elsewhere while this window is live.
                AdoptExternalCheckout();
                // Only the exact strings "Translate" and "Transcribe" switch the mode UI; any
                // other value leaves the controls as loaded.
                if (clsHelper.defaultAPIToggle == "Translate")
                {
                    ApplyTranscribeTranslatorUI("Translate");
                }
                else if (clsHelper.defaultAPIToggle == "Transcribe")
                {
                    ApplyTranscribeTranslatorUI("Transcribe");
                }
                // Null sender and args are passed because the handler is called directly rather
                // than by a click.
                BtnSystemLog_Click(null, null); // Auto-fetch system log on load

                // Shared popup open animation
                clsHelper.AnimatePopup(MainBorder);

                // A short pause after the open animation starts, before the update label and the
                // container change.
                await Task.Delay(100);

                // Show update label if an update is available
                if (clsHelper.IsUpdateAvailable)
                {
                    UpdateLable.Visibility = Visibility.Visible;
                }
                picRefrainContainer.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                isError = true;
                clsHelper.ShowMessage("Something went wrong during Setting page data setup. Please try again." + ex.Message,
                    clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Something went wrong during Setting page data setup. Please try again.", null,
                    clsHelper.MessageDisplayLevel.Error);
                // Logs the inner exception text when there is one, else the message, followed by
                // the stack trace.
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType,
                    clsHelper.defaultDeviceModel, "Window_Load", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                    "Something went wrong during Setting page data setup. Please try again.");
            }
            finally
            {
                // Runs on failure too, so the controls are live after an error; btnRetry_Click
                // sets the flag again before reloading.
                _isInitializing = false;
            }

            // The overlay is hidden in both outcomes; the retry button shows only when isError is
            // true.
            ShowLoadingOverlay(false, isError);

            // Applies the mode UI and the system log fetch once more, now that the overlay is
            // hidden.
            if (!isError)
            {
                // Re-run UI mode selection after data is loaded
                if (clsHelper.defaultAPIToggle == "Translate")
                {
                    ApplyTranscribeTranslatorUI("Translate");
                }
                else if (clsHelper.defaultAPIToggle == "Transcribe")
                {
                    ApplyTranscribeTranslatorUI("Transcribe");
                }
                BtnSystemLog_Click(null, null); // Auto-fetch system log on load
            }

            ExceptionLogger.Log($"Window_Load END: IsError={isError}, DefaultAPIToggle={clsHelper.defaultAPIToggle}",
                null, clsHelper.MessageDisplayLevel.Info);
        }


        /// <summary>
        /// Event handler for mouse down - Allows window dragging.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Requires the left button to be both the one that changed and still held, since
            // DragMove works only while it is down.
            if (e.ChangedButton == MouseButton.Left && e.LeftButton == MouseButtonState.Pressed)
            {
                // Don't start a window drag if the user pressed on an interactive control —
                // dragging the whole window while the mouse button is down swallows the click.
                for (var src = e.OriginalSource as DependencyObject; src != null; src = VisualTreeHelper.GetParent(src))
                {
                    // VisualTreeHelper.GetParent throws for elements that are neither Visual nor
                    // Visual3D, such as a Run inside text, so the walk stops there and the window
                    // is dragged.
                    if (!(src is Visual || src is System.Windows.Media.Media3D.Visual3D))
                        break;
                    if (src is TextBox || src is PasswordBox || src is ComboBox ||
                        src is TextBlock || src is Button || src is System.Windows.Controls.RichTextBox)
                        return;
                }
                // DragMove throws InvalidOperationException when the left button is no longer
                // pressed; the press is then just ignored.
                try { DragMove(); } catch (System.InvalidOperationException) { }
            }
        }


        /// <summary>
        /// The retry button is set on every call, so showing the overlay with the default argument
        /// also hides the retry button.
        /// </summary>
        private void ShowLoadingOverlay(bool show, bool showRetry = false)
        {
            LoadingOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            btnRetry.Visibility = showRetry ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Runs the failed load again, with the controls' handlers held off as on the first load.
        /// </summary>
        private void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            // Re-arms the flag first, so the handlers raised while Window_Load refills the
            // controls do not save those values. Window_Load is async void, so this call returns
            // at its first await.
            _isInitializing = true;
            Window_Load(sender, e);
        }

        /// <summary>
        /// Event handler for close button click.
        /// </summary>
        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window closes only after the close animation finishes. The first frmRecord
            // window is then restored if it was minimized and put back on top.
            clsHelper.AnimatePopupClose(MainBorder, () =>
            {
                Close();
                var recordWindow = App.Current.Windows.OfType<frmRecord>().FirstOrDefault();
                if (recordWindow != null)
                {
                    if (recordWindow.WindowState == WindowState.Minimized)
                        recordWindow.WindowState = WindowState.Normal;
                    recordWindow.SetWindowAlwaysOnTop();
                }
            });
        }

        /// <summary>
        /// Event handler for minimize button click.
        /// </summary>
        private void Minimise_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Async void, so the three update handlers start it without waiting. When an update is
        /// flagged it first tries the direct download and install, and stops if that succeeds. If
        /// no update is flagged, or the direct install returns false, it runs updater.exe instead.
        /// </summary>
        private async void CallDownloaderEXE()
        {
            ExceptionLogger.Log("CallDownloaderEXE START", null, clsHelper.MessageDisplayLevel.Info);
            if (clsHelper.IsUpdateAvailable)
            {
                clsHelper.ShowMessage("Downloading the latest version. The installer will open shortly...", clsHelper.MessageDisplayLevel.Info, 5);
                if (await UpdateChecker.DownloadAndInstallAsync())
                    return;
                // Direct install failed — legacy updater relay kept as the fallback.
                ExceptionLogger.Log("Direct install failed — falling back to updater.exe", null, clsHelper.MessageDisplayLevel.Warning);
            }
            // updater.exe is looked up in the program's base directory, not the working directory.
            string updaterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater.exe");
            ExceptionLogger.Log($"Updater path: {updaterPath}", null, clsHelper.MessageDisplayLevel.Info);
            // The result is only logged; the user gets no message for a missing or failed updater.
            bool updaterExeStarted = UpdateChecker.RunAdvancedInstallerUpdater(updaterPath);
            if (!updaterExeStarted)
            {
                ExceptionLogger.Log("Updater.exe not found or failed to run.", null, clsHelper.MessageDisplayLevel.Warning);
            }
            else
            {
                ExceptionLogger.Log("Updater.exe successfully executed.", null, clsHelper.MessageDisplayLevel.Info);
            }
            ExceptionLogger.Log("CallDownloaderEXE END", null, clsHelper.MessageDisplayLevel.Info);
        }

        /// <summary>
        /// Event handler for update button click.
        /// </summary>
        private void btnUpdate_Click(object sender, MouseButtonEventArgs e)
        {
            ExceptionLogger.Log("btnUpdate_Click triggered", null, clsHelper.MessageDisplayLevel.Info);
            // The update, restart and restart-image handlers do the same thing; each only logs its
            // own name before calling CallDownloaderEXE.
            CallDownloaderEXE();
        }

        /// <summary>
        /// Event handler for restart label click.
        /// </summary>
        private void btnRestart_Click(object sender, MouseButtonEventArgs e)
        {
            ExceptionLogger.Log("btnRestart_Click triggered", null, clsHelper.MessageDisplayLevel.Info);
            CallDownloaderEXE();
        }

        /// <summary>
        /// Event handler for restart image click.
        /// </summary>
        private void btnRestartImage_Click(object sender, MouseButtonEventArgs e)
        {
            ExceptionLogger.Log("btnRestartImage_Click triggered", null, clsHelper.MessageDisplayLevel.Info);
            CallDownloaderEXE();
        }

        /// <summary>
        /// Event handler for update notification close button click.
        /// </summary>
        private void btnUpdateClose_Click(object sender, MouseButtonEventArgs e)
        {
            ExceptionLogger.Log("btnUpdateClose_Click triggered, hiding UpdateLable", null, clsHelper.MessageDisplayLevel.Info);
            UpdateLable.Visibility = Visibility.Collapsed;
        }




        /// <summary>
        /// Changes MainBrowser content to show selected setting UI.
        /// </summary>
        public async Task ShowSetting(int index)
        {
            ExceptionLogger.Log($"ShowSetting START: Index={index}", null, clsHelper.MessageDisplayLevel.Info);
            // Indexes 0 to 6 map to pages, and anything else falls to Custom Prompt. Each page
            // string must match a case label in UpdateSelectionUI exactly, including
            // "HotKetRegistration".
            switch (index)
            {
                case 0: // Custom Prompt
                    clsHelper.IsSettingOpen = false;
                    UpdatePromptUI("CustomPrompt");
                    UpdateSelectionUI("CustomPrompt");
                    break;
                case 1: // Developer Mode
                    clsHelper.IsSettingOpen = false;
                    UpdatePromptUI("DeveloperMode");
                    UpdateSelectionUI("DeveloperMode");
                    break;
                case 2: // Special Word Dictionary
                    clsHelper.IsSettingOpen = false;
                    UpdatePromptUI("SpecialWordDictionary");
                    UpdateSelectionUI("SpecialWordDictionary");
                    break;
                case 3: // Hot Key Registration
                    // The hotkey page is the only one that sets the shared IsSettingOpen flag to
                    // true; the other cases clear it.
                    clsHelper.IsSettingOpen = true;
                    UpdatePromptUI("HotKetRegistration");
                    UpdateSelectionUI("HotKetRegistration");
                    break;
                case 4: // Other Settings
                    clsHelper.IsSettingOpen = false;
                    UpdatePromptUI("OtherSettings");
                    UpdateSelectionUI("OtherSettings");
                    break;
                case 5: // Subscription
                    clsHelper.IsSettingOpen = false;
                    UpdatePromptUI("Subscription");
                    UpdateSelectionUI("Subscription");
                    break;
                case 6: // Wizard Setup
                    clsHelper.IsSettingOpen = false;
                    UpdatePromptUI("WizardSetup");
                    UpdateSelectionUI("WizardSetup");
                    break;
                default:
                    clsHelper.IsSettingOpen = false;
                    UpdatePromptUI("CustomPrompt");
                    UpdateSelectionUI("CustomPrompt");
                    break;
            }
            ExceptionLogger.Log($"ShowSetting END", null, clsHelper.MessageDisplayLevel.Info);
        }

        private void btnCustomPrompt_Click(object sender, RoutedEventArgs e)
        {
            clsHelper.IsSettingOpen = false;
            UpdatePromptUI("CustomPrompt");
            UpdateSelectionUI("CustomPrompt");
        }

        private void btnDeveloperMode_Click(object sender, RoutedEventArgs e)
        {
            clsHelper.IsSettingOpen = false;
            UpdatePromptUI("DeveloperMode");
            UpdateSelectionUI("DeveloperMode");
            // Moving the selector back to index 0 raises its SelectionChanged; the log is fetched
            // directly only when the selector is already at index 0, so no change event would
            // fire.
            if (cboLogSelector != null && cboLogSelector.SelectedIndex != 0)
                cboLogSelector.SelectedIndex = 0;
            else
                BtnSystemLog_Click(null, null); // Auto-fetch if already on system log
        }

        private void btnSpecialWords_Click(object sender, RoutedEventArgs e)
        {
            clsHelper.IsSettingOpen = false;
            UpdatePromptUI("SpecialWordDictionary");
            UpdateSelectionUI("SpecialWordDictionary");
        }


        /// <summary>
        /// Reached only from this button; no ShowSetting index opens the Audio Transcribe page.
        /// </summary>
        private void btnAudioTranscribe_Click(object sender, RoutedEventArgs e)
        {
            clsHelper.IsSettingOpen = false;
            UpdatePromptUI("AudioTranscribe");
            UpdateSelectionUI("AudioTranscribe");
        }

        private void btnHotKeys_Click(object sender, RoutedEventArgs e)
        {
            clsHelper.IsSettingOpen = true;
            UpdatePromptUI("HotKetRegistration");
            UpdateSelectionUI("HotKetRegistration");
        }

        private void btnOtherSettings_Click(object sender, RoutedEventArgs e)
        {
            clsHelper.IsSettingOpen = false;
            UpdatePromptUI("OtherSettings");
            UpdateSelectionUI("OtherSettings");
        }

        private void btnSubscription_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the other menu handlers, this one leaves IsSettingOpen at whatever the
            // previous page set.
            UpdatePromptUI("Subscription");
            UpdateSelectionUI("Subscription");
        }

        private void btnAccountSettings_Click(object sender, RoutedEventArgs e)
        {
            clsHelper.IsSettingOpen = false;
            UpdatePromptUI("AccountSettings");
            UpdateSelectionUI("AccountSettings");
        }

        /// <summary>
        /// Log out: Settings closes as after a logout, and clsHelper.OpenLoginWindow removes the
        /// saved session and restarts the program, which then asks for sign-in.
        /// </summary>
        private void btnUserLogOut_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("btnUserLogOut_Click triggered", null, clsHelper.MessageDisplayLevel.Info);
            // Both flags are set before the window closes and before OpenLoginWindow runs.
            clsHelper.isLogout = true;
            // A recent transient refresh failure must not keep a session the user chose to end.
            clsHelper.LastRefreshFailedTransiently = false;
            this.Close();
            clsHelper.OpenLoginWindow("You have been signed out. Please sign in again.");
        }

        /// <summary>
        /// Upgrade from the free plan page: once the checkout is open in the browser, this window
        /// takes it over and waits for the plan to turn paid. A refused checkout shows its message.
        /// </summary>
        private async void btnFreePlanUpgrade_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("btnFreePlanUpgrade_Click triggered", null, clsHelper.MessageDisplayLevel.Info);
            // When the checkout does not open, StartProCheckoutAsync returns false and no wait is
            // started.
            if (!await clsHelper.StartProCheckoutAsync(_checkoutAnnual, "settings")) return;
            // The checkout is adopted first, so ResumeCheckoutWait has a pending checkout to wait
            // on.
            AdoptExternalCheckout();
            ResumeCheckoutWait();
        }

        // ── View All Usage ────────────────────────────────────────────────────────

        private void btnViewAllUsage_Click(object sender, RoutedEventArgs e)
        {
            // The summary on screen decides which usage page opens: the Pro summary gives
            // ProUsage, otherwise the free Usage page.
            bool isPro = ProSubscriptionAccountSummary.Visibility == Visibility.Visible;
            _usageReturnPage = isPro ? (FrameworkElement)ProSubscriptionAccountSummary : FreeSubscriptionAccountSummary;
            _usageReturnPage!.Visibility = Visibility.Collapsed;

            string usagePage = isPro ? "ProUsage" : "Usage";
            // Tracking is skipped when Mixpanel is null, and the returned task is not awaited.
            frmRecord.Mixpanel?.TrackScreenViewedAsync(usagePage);
            ExceptionLogger.Log($"[PAGE-VIEW] Settings → {usagePage}",
                null, clsHelper.MessageDisplayLevel.Info);

            if (isPro)
            {
                ProUsagePage.Visibility         = Visibility.Visible;
                ProUsageBackButton.Visibility   = Visibility.Visible;
            }
            else
            {
                UsagePage.Visibility        = Visibility.Visible;
                UsageBackButton.Visibility  = Visibility.Visible;
            }
            // Reloads the account details the usage figures come from.
            LoadUserAccountInfo();
        }

        private void btnUsageBack_Click(object sender, RoutedEventArgs e)
        {
            // Each back button hides only its own page and button, then shows the summary saved in
            // _usageReturnPage.
            UsagePage.Visibility       = Visibility.Collapsed;
            UsageBackButton.Visibility = Visibility.Collapsed;
            (_usageReturnPage ?? ProSubscriptionAccountSummary).Visibility = Visibility.Visible;
        }

        private void btnProUsageBack_Click(object sender, RoutedEventArgs e)
        {
            ProUsagePage.Visibility       = Visibility.Collapsed;
            ProUsageBackButton.Visibility = Visibility.Collapsed;
            (_usageReturnPage ?? ProSubscriptionAccountSummary).Visibility = Visibility.Visible;
        }

        private void cboUsagePeriod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateUsageTimeSaved();
        }

        private void cboProUsagePeriod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateProUsageTimeSaved();
        }

        private void UpdateProUsageTimeSaved()
        {
            if (txtProUsageTimeSaved == null) return;
            // A null combo box counts as index 1. Index 0 is daily, 2 is monthly, and every other
            // index, 1 or 3 for example, shows weekly.
            int idx = cboProUsagePeriod?.SelectedIndex ?? 1;
            switch (idx)
            {
                case 0:
                    // An empty or null saved figure is shown as "0h 0m".
                    txtProUsageTimeSaved.Text = string.IsNullOrEmpty(clsHelper.defaultDailyTimeSaved) ? "0h 0m" : clsHelper.defaultDailyTimeSaved;
                    txtProUsageTimeSavedPeriod.Text = "Daily time saved";
                    break;
                case 2:
                    txtProUsageTimeSaved.Text = string.IsNullOrEmpty(clsHelper.defaultMonthlyTimeSaved) ? "0h 0m" : clsHelper.defaultMonthlyTimeSaved;
                    txtProUsageTimeSavedPeriod.Text = "Monthly time saved";
                    break;
                default:
                    txtProUsageTimeSaved.Text = string.IsNullOrEmpty(clsHelper.defaultWeeklyTimeSaved) ? "0h 0m" : clsHelper.defaultWeeklyTimeSaved;
                    txtProUsageTimeSavedPeriod.Text = "Weekly time saved";
                    break;
            }
        }

        private void UpdateUsageTimeSaved()
        {
            // Unlike UpdateProUsageTimeSaved, this returns while the window is initializing. A
            // SelectionChanged raised while the XAML is still loading can arrive before the named
            // fields are assigned, hence the null check.
            if (_isInitializing) return;
            if (txtUsageTimeSaved == null) return;
            int idx = cboUsagePeriod?.SelectedIndex ?? 1;
            switch (idx)
            {
                case 0: // Daily
                    txtUsageTimeSaved.Text = string.IsNullOrEmpty(clsHelper.defaultDailyTimeSaved) ? "0h 0m" : clsHelper.defaultDailyTimeSaved;
                    // The free page labels the period "today", "last 30 days" or "last 7 days",
                    // where the Pro page says "Daily time saved" and similar.
                    txtUsageTimeSavedPeriod.Text = "today";
                    break;
                case 2: // Monthly
                    txtUsageTimeSaved.Text = string.IsNullOrEmpty(clsHelper.defaultMonthlyTimeSaved) ? "0h 0m" : clsHelper.defaultMonthlyTimeSaved;
                    txtUsageTimeSavedPeriod.Text = "last 30 days";
                    break;
                default: // Weekly
                    txtUsageTimeSaved.Text = string.IsNullOrEmpty(clsHelper.defaultWeeklyTimeSaved) ? "0h 0m" : clsHelper.defaultWeeklyTimeSaved;
                    txtUsageTimeSavedPeriod.Text = "last 7 days";
                    break;
            }
        }

        private void btnWizardSetup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both flags are set before this window closes and the wizard opens.
                clsHelper.isSetupWizardOpen = true;
                clsHelper.IsSettingOpen = false;

                // Settings closes before the wizard is built, so if the wizard fails to open, the
                // error shows with no settings window left.
                this.Close();

                var wizard = new frmSetupWizard();
                wizard.Show();

                wizard.Activate();
                // Setting Topmost on and then off brings the wizard to the front without leaving
                // it always on top.
                wizard.Topmost = true;
                wizard.Topmost = false;
            }
            catch (Exception ex)
            {
                // The user message uses the Debug level, while the log entry below uses Error.
                clsHelper.ShowMessage("An unexpected error while opening Setup Wizard: " + ex.Message,
                    clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("An unexpected error while opening Setup Wizard:", null,
                    clsHelper.MessageDisplayLevel.Error);

                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType,
                    clsHelper.defaultDeviceModel, "btnWizardSetup_Click", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                    "An error occure while opening the setup wizard.");

            }
        }


        /// <summary>
        /// Updates the UI state of the setting buttons based on user selection.
        /// </summary>
        private void UpdateSelectionUI(string btnMenu)
        {
            try
            {
                // Track page view only on actual menu change
                if (btnMenu != _lastTrackedScreen)
                {
                    // Only the most recent page is remembered, so clicking the same page twice is
                    // tracked once, while moving away and back is tracked again.
                    _lastTrackedScreen = btnMenu;
                    frmRecord.Mixpanel?.TrackScreenViewedAsync(btnMenu);
                    ExceptionLogger.Log($"[PAGE-VIEW] Settings → {btnMenu}",
                        null, clsHelper.MessageDisplayLevel.Info);
                }

                // Cleared first, so an unknown btnMenu value changes only this toggle. Only the
                // AccountSettings case sets it back to checked.
                btnAccountSettings.IsChecked = false;
                switch (btnMenu)
                {
                    case "AccountSettings":
                        btnCustomPrompt.IsChecked = false;
                        btnDeveloperMode.IsChecked = false;
                        btnSpecialWords.IsChecked = false;
                        btnAudioTranscribe.IsChecked = false;
                        btnHotKeys.IsChecked = false;
                        btnOtherSettings.IsChecked = false;
                        btnSubscription.IsChecked = false;
                        btnWizardSetup.IsChecked = false;
                        btnAccountSettings.IsChecked = true;
                        break;
                    case "CustomPrompt":
                        btnCustomPrompt.IsChecked = true;
                        // Only the Custom Prompt case also sets a border brush, a new dark gray
                        // (77, 77, 77) brush on each call.
                        btnCustomPrompt.BorderBrush = new SolidColorBrush(Color.FromRgb(77, 77, 77));
                        btnDeveloperMode.IsChecked = false;
                        btnSpecialWords.IsChecked = false;
                        btnAudioTranscribe.IsChecked = false;
                        btnHotKeys.IsChecked = false;
                        btnOtherSettings.IsChecked = false;
                        btnSubscription.IsChecked = false;
                        btnWizardSetup.IsChecked = false;


                        break;
                    case "DeveloperMode":
                        btnCustomPrompt.IsChecked = false;
                        btnDeveloperMode.IsChecked = true;
                        btnSpecialWords.IsChecked = false;
                        btnAudioTranscribe.IsChecked = false;
                        btnHotKeys.IsChecked = false;
                        btnOtherSettings.IsChecked = false;
                        btnSubscription.IsChecked = false;
                        btnWizardSetup.IsChecked = false;

                        break;
                    case "SpecialWordDictionary":
                        btnCustomPrompt.IsChecked = false;
                        btnDeveloperMode.IsChecked = false;
                        btnSpecialWords.IsChecked = true;
                        btnAudioTranscribe.IsChecked = false;
                        btnHotKeys.IsChecked = false;
                        btnOtherSettings.IsChecked = false;
                        btnSubscription.IsChecked = false;
                        btnWizardSetup.IsChecked = false;


                        break;
                    case "AudioTranscribe":

                        btnCustomPrompt.IsChecked = false;
                        btnDeveloperMode.IsChecked = false;
                        btnSpecialWords.IsChecked = false;
                        btnAudioTranscribe.IsChecked = true;
                        btnHotKeys.IsChecked = false;
                        btnOtherSettings.IsChecked = false;
                        btnSubscription.IsChecked = false;
                        btnWizardSetup.IsChecked = false;

                        break;
                    case "HotKetRegistration":
                        btnCustomPrompt.IsChecked = false;
                        btnDeveloperMode.IsChecked = false;
                        btnSpecialWords.IsChecked = false;
                        btnAudioTranscribe.IsChecked = false;
                        btnHotKeys.IsChecked = true;
                        btnOtherSettings.IsChecked = false;
                        btnSubscription.IsChecked = false;
                        btnWizardSetup.IsChecked = false;


                        break;

                    case "OtherSettings":
                        btnCustomPrompt.IsChecked = false;
                        btnDeveloperMode.IsChecked = false;
                        btnSpecialWords.IsChecked = false;
                        btnAudioTranscribe.IsChecked = false;
                        btnHotKeys.IsChecked = false;
                        btnOtherSettings.IsChecked = true;
                        btnSubscription.IsChecked = false;
                        btnWizardSetup.IsChecked = false;



                        break;
                    case "Subscription":
                        btnCustomPrompt.IsChecked = false;
                        btnDeveloperMode.IsChecked = false;
                        btnSpecialWords.IsChecked = false;
                        btnAudioTranscribe.IsChecked = false;
                        btnHotKeys.IsChecked = false;
                        btnOtherSettings.IsChecked = false;
                        btnSubscription.IsChecked = true;
                        btnWizardSetup.IsChecked = false;



                        break;
                    case "WizardSetup":
                        btnCustomPrompt.IsChecked = false;
                        btnDeveloperMode.IsChecked = false;
                        btnSpecialWords.IsChecked = false;
                        btnAudioTranscribe.IsChecked = false;
                        btnHotKeys.IsChecked = false;
                        btnOtherSettings.IsChecked = false;
                        btnSubscription.IsChecked = false;
                        btnWizardSetup.IsChecked = true;

                        break;
                }
            }
            catch (Exception ex)
            {
                // The raw exception message is shown for five seconds, then the error is written
                // to both logs.
                clsHelper.ShowMessage(ex.Message.ToString(), clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("An unexpected error occured while changing the Setting button UI", ex,
                    clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType,
                    clsHelper.defaultDeviceModel, "ButtonUpdateSelectionUI", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                    "An unexpected error occured while changing the Setting button UI");
            }
        }
    }
}
