using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Forms = System.Windows.Forms;
using FendaNo.Helper;
using FendaNo.Model;
using static FendaNo.clsHelper;
using DragEventArgs = System.Windows.DragEventArgs;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for frmSetting.xaml
    /// </summary>
    public partial class frmSetting : Window
    {
        // Seconds in a plan minute (1 credit = 60 s), and the number of dictionary tags added per batch.
        private const int BatchSize = 60;
        private bool _isOnTrial;
        // Set while a checkout opened in the browser has not yet turned the plan paid.
        private DateTime? _checkoutPendingSince;

        // The prompt lists bind to these through DataContext = this: the default prompt as a live
        // view of localPromptList, the others as a snapshot that the code refreshes, so a drag
        // moves nothing until PromptItem_Drop reorders and saves.
        public System.ComponentModel.ICollectionView DefaultPrompts => new ListCollectionView(localPromptList) { Filter = p => ((UserPromptViewModel)p).IsDefaultPrompt };
        public IEnumerable<UserPromptViewModel> UserPrompts => localPromptList?.Where(p => !p.IsDefaultPrompt) ?? Enumerable.Empty<UserPromptViewModel>();
        private ObservableCollection<UserPromptViewModel> localPromptList = new ObservableCollection<UserPromptViewModel>();

        /// <summary>
        /// Load the current logged-in User Plan Type information - Free, trial or paid.
        /// </summary>
        /// <returns></returns>
        private async Task LoadUserAccountInfo()
        {
            try
            {
                var result = await APIHelper.UserAccountInfo();

                // Only StatusCode 200 with data is rendered. A 200 with no usable Active plan
                // skips both branches and logs nothing here.
                if (result != null && result.StatusCode == 200)
                {
                    // If API returned multiple plans, use the Active one
                    if (result.Data != null)
                    {
                        var rawJson = result.Data;

                        // If backend returns a JSON array
                        if (rawJson is JsonElement el && el.ValueKind == JsonValueKind.Array)
                        {
                            List<SubscriptionPlanInfo> plans = JsonSerializer.Deserialize<List<SubscriptionPlanInfo>>(el.GetRawText());

                            if (plans != null && plans.Any())
                            {
                                // Prefer the Active plan — if the user has several
                                // plans, the others may be stale Inactive rows.
                                SubscriptionPlanInfo selectedPlan = plans.FirstOrDefault(p =>
                                    string.Equals(p.Status, "Active", StringComparison.OrdinalIgnoreCase));
                                if (selectedPlan == null)
                                {
                                    ExceptionLogger.Log(
                                        $"LoadUserAccountInfo → no Active plan in {plans.Count} row(s): " +
                                        string.Join(",", plans.Select(p => p.Status)), null, MessageDisplayLevel.Warning);
                                }

                                if (selectedPlan != null)
                                {
                                    // Read the fresh plan code off the wire, sync it into
                                    // the session, and repaint the badge.
                                    ApplyFetchedPlanCode(selectedPlan.CurrentPlanInfo);

                                    // Runs before any plan-specific values so the same
                                    // signal drives both the badge and the ACTIVE PLAN card.
                                    ApplyTrialState(selectedPlan);

                                    int planMinutes = selectedPlan.PlanMinute;
                                    // UtilizeSecond is truncated to int here, so any fractional
                                    // seconds are dropped before the minute conversion.
                                    int usedSeconds = (int)selectedPlan.UtilizeSecond;

                                    // ── Derive minutes from the backend's seconds ──
                                    // Backend tracks UtilizeSecond (1 credit = 60s). Convert back
                                    // to whole minutes here so the displayed used/remaining stay
                                    // consistent with plan minutes.
                                    int usedMinutes = usedSeconds / BatchSize;
                                    // Clamped at zero so overuse never shows negative remaining
                                    // minutes.
                                    int remainingMinutes = Math.Max(0, planMinutes - usedMinutes);
                                    // The percentage is computed in seconds against plan minutes ×
                                    // BatchSize, so partial minutes still move the bar while the
                                    // text figures use whole minutes.
                                    double percentUsed = TimeUtil.CalculatePercent(usedSeconds, planMinutes * BatchSize);

                                    // ── Save globally into clsHelper default values ──
                                    defaultPlanMinute = planMinutes;
                                    defaultPlanMinuteUsed = TimeUtil.SecondsToHm(selectedPlan.UtilizeSecond);
                                    defaultRemainingPlanMinute = remainingMinutes;
                                    defaultPlanWordTranscribeCount = selectedPlan.PlanWordTranscribeCount;
                                    // The reset date shown is the day after EndDate, formatted
                                    // like "Mar 5" with no year.
                                    defaultFreePlanResetDate = selectedPlan.EndDate.AddDays(1).ToString("MMM d");
                                    defaultDailyTimeSaved = TimeUtil.SecondsToHm(selectedPlan.DailyUtilizeSecond);
                                    defaultWeeklyTimeSaved = TimeUtil.SecondsToHm(selectedPlan.WeeklyUtilizeSecond);
                                    defaultMonthlyTimeSaved = TimeUtil.SecondsToHm(selectedPlan.MonthlyUtilizeSecond);
                                    defaultCurrentStreakInDays = selectedPlan.CurrentStreakInDays;

                                    // ================================
                                    // FREE PLAN UI VALUES
                                    // ================================
                                    txtFreePlanMonthlyTimeSaved.Text = clsHelper.defaultMonthlyTimeSaved;
                                    txtFreePlanTotalMinute.Text = planMinutes.ToString();
                                    txtFreePlanRemainingMinutes.Text = remainingMinutes.ToString();
                                    txtFreePlanUsedMinutes.Text = TimeUtil.SecondsToReadable(usedSeconds);
                                    txtFreePlanResetDate.Text = clsHelper.defaultFreePlanResetDate;

                                    // progress bar (0-100)
                                    FreePlanprogressBar.Value = percentUsed;

                                    // Sidebar free-plan card now reads from the same
                                    // clsHelper.defaultRemainingPlanMinute just set above,
                                    // so it can never drift from this view.
                                    UpdateSidebarFreePlanCard(DefaultAnalysisCode.StartsWith("F-"));
                                    // ================================
                                    // FREE PLAN UI VALUES - END
                                    // ================================

                                    UpdateUsageTimeSaved();

                                    // ================================
                                    // USAGE / TIME SAVED - START
                                    // ================================
                                    // progress bar (0-100)
                                    UsageProgressBar.Value = percentUsed;

                                    txtUsageRemaining.Text = $"{remainingMinutes}";
                                    txtUsageTotal.Text = $"{planMinutes}";
                                    txtUsageUsed.Text = $"{usedMinutes} min";                                 
                                    txtUsageResetDate.Text = clsHelper.defaultFreePlanResetDate;
                                    txtUsageWords.Text = clsHelper.defaultPlanWordTranscribeCount.ToString("N0");
                                    txtUsageMinutes.Text = $"{usedMinutes} min";
                                    txtUsageStreak.Text = $"{clsHelper.defaultCurrentStreakInDays} Days";

                                    UpdateProUsageTimeSaved();
                                    txtProUsageRemaining.Text = "∞";
                                    txtProUsageUsed.Text = $"{usedMinutes} min";
                                    txtProUsageResetDate.Text = clsHelper.defaultFreePlanResetDate;
                                    txtProUsageWords.Text = clsHelper.defaultPlanWordTranscribeCount.ToString("N0");
                                    txtProUsageMinutes.Text = $"{usedMinutes} min";
                                    txtProUsageStreak.Text = $"{clsHelper.defaultCurrentStreakInDays} Days";
                                    // ================================
                                    // USAGE / TIME SAVED - END
                                    // ================================

                                    // ================================
                                    // PRO PLAN UI VALUES - START
                                    // ================================
                                    txtProPlanMonthlyTimeSaved.Text = clsHelper.defaultMonthlyTimeSaved;
                                    txtProPlanWeeklyTimeSaved.Text = clsHelper.defaultWeeklyTimeSaved;
                                    txtProPlanUsedMinutes.Text = TimeUtil.SecondsToReadable(usedSeconds);
                                    txtProPlanUsed.Text = TimeUtil.SecondsToReadable(usedSeconds);
                                    txtProPlanResetDate.Text = selectedPlan.EndDate.AddDays(1).ToString("MMM d");

                                    // Right-side pricing panel: the SubscriptionPeriod
                                    // substring picks the yearly or monthly price text.
                                    var subscriptionPeriod = selectedPlan.SubscriptionPeriod ?? string.Empty;
                                    // Any period text containing "year" or "annual" (ignoring
                                    // case) picks the yearly price. Empty or other text falls back
                                    // to monthly.
                                    bool isYearly = subscriptionPeriod.IndexOf("year", StringComparison.OrdinalIgnoreCase) >= 0
                                                 || subscriptionPeriod.IndexOf("annual", StringComparison.OrdinalIgnoreCase) >= 0;

                                    txtProPlanPrice.Text = isYearly ? "$96/year" : "$9.99/month";                                   
                                    txtProPlanDailyTimeSaved.Text = clsHelper.defaultDailyTimeSaved;
                                    txtProPlanTotalWords.Text = clsHelper.FormatToK(clsHelper.defaultPlanWordTranscribeCount);
                                    txtCurrentStreakInDays.Text = $"{selectedPlan.CurrentStreakInDays} days";

                                    // Keep the global subscription snapshot in sync with what
                                    // we just rendered.
                                    frmRecord.TrackSubscriptionSnapshotAsync(selectedPlan, "settings");

                                    // ================================
                                    // PRO PLAN UI VALUES - END
                                    // ================================

                                    return; // stop after using the active plan
                                }
                            }
                        }
                    }
                }
                else
                {
                    ExceptionLogger.Log("LoadUserAccountInfo → Failed to display User Subscription account info. " + (result?.Message ?? "No response")
                         , null, MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                    pExceptionMethod: "LoadUserAccountInfo",
                    pExceptionDetail: result?.Message ?? "No response",
                    pOtherLog: "Failed to display User Scubscription account info.");
                }
            }
            catch (Exception ex)
            {
                // Failures during parsing or rendering are shown to the user for 5 seconds and
                // also logged with the stack trace.
                clsHelper.ShowMessage("LoadUserAccountInfo → Failed to load account info: " + ex.Message, MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("LoadUserAccountInfo → Failed to load account info", ex, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                    pExceptionMethod: "LoadUserAccountInfo",
                    pExceptionDetail: (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                    pOtherLog: "LoadUserAccountInfo → Failed to load account info");              

            }
        }
      
        /// <summary>
        /// Formats time in minutes to "h m" or just "m" depending on value
        /// </summary>
        private string FormatTime(double minutes)
        {
            // Values of 60 minutes or more switch to hours with one decimal. For example, 90
            // becomes "1.5 h" and 45 becomes "45 min".
            if (minutes >= 60)
            {
                double hours = minutes / 60.0;
                return $"{Math.Round(hours, 1)} h";
            }
            return $"{Math.Round(minutes, 1)} min";
        }


        /// <summary>
        /// Shows the free-plan upgrade card and refreshes its
        /// "X / Y min remaining" figures.
        /// Both are read from the same clsHelper.defaultRemainingPlanMinute /
        /// defaultPlanMinute values the Settings tab uses, so the two can never
        /// drift out of sync.
        /// </summary>
        private void UpdateSidebarFreePlanCard(bool isFreePlan)
        {
            SidebarFreePlanCard.Visibility = isFreePlan ? Visibility.Visible : Visibility.Collapsed;
            txtSidebarFreeRemaining.Text = ((int)clsHelper.defaultRemainingPlanMinute).ToString();
            txtSidebarFreeTotal.Text = ((int)clsHelper.defaultPlanMinute).ToString();
        }

        /// <summary>
        /// Single source of truth for everything that reflects the user's current
        /// plan level. Call this whenever DefaultAnalysisCode or the trial state changes.
        /// </summary>
        private void ApplyPlanBadge()
        {
            bool isFree = DefaultAnalysisCode.StartsWith("F-");
            // A trial only counts on non-Free codes, so Free always wins the badge even while
            // _isOnTrial is set.
            bool isTrial = _isOnTrial && !isFree;

            lblSubscriptionplan.Text       = isFree ? "Free" : (isTrial ? "Trial" : "Pro");

            // Contrast text color against badge background
            lblSubscriptionplan.Foreground = (isFree || isTrial)
                ? Brushes.Black
                : Brushes.White;

            // Three-tier palette so a glance tells you what level the user is at:
            //   Free  -> Gold
            //   Trial -> Orange
            //   Pro   -> DodgerBlue
            brdrSubscriptionType.Background = isFree ? Brushes.Gold
                : (isTrial ? Brushes.Orange : Brushes.DodgerBlue);
            // The free-plan card's visibility follows the same Free test as the badge, so both
            // change together.
            UpdateSidebarFreePlanCard(isFree);

            // Sidebar trial-period card — visible ONLY while on an active trial.
            SidebarTrialCard.Visibility = isTrial ? Visibility.Visible : Visibility.Collapsed;
            // Settings ACTIVE PLAN card subtitle — reads as "the plan you're currently using".
            txtAccountSubscription.Text = isFree ? "Free Plan" : (isTrial ? "Pro Trial" : "Pro Plan");
        }

        /// <summary>
        /// Works out the trial state from the plan object and recomputes the trial
        /// card's days-left count + progress-bar fill. Takes the trial duration from
        /// <see cref="SubscriptionPlanInfo.StartDate"/> to <see cref="SubscriptionPlanInfo.EndDate"/>
        /// rather than assuming a hardcoded number of days, so the bar stays correct
        /// if the backend ever changes the trial length.
        ///
        /// Also owns the one-shot "fresh trial" welcome — shows the trial-start
        /// overlay the first time we observe a given EndDate, so the overlay
        /// appears once per trial, not on every login or settings refresh.
        /// </summary>
        private void ApplyTrialState(SubscriptionPlanInfo plan)
        {
            // A trial counts only while its end date has not passed.
            bool nowIsTrial = plan.IsTrialPeriod && plan.EndDate.Date >= DateTime.Now.Date;
            _isOnTrial = nowIsTrial;
            // The badge is repainted right after _isOnTrial changes, because ApplyPlanBadge reads
            // that field and would otherwise show the previous trial state.
            ApplyPlanBadge();

            // Free plan codes never get trial UI, even if the server flags IsTrialPeriod. This
            // matches ApplyPlanBadge, which also treats Free as taking priority over Trial.
            if (!_isOnTrial || DefaultAnalysisCode.StartsWith("F-"))
                return;

            // Trial length and days left are counted in whole calendar days.
            int totalDays = Math.Max(1, (int)Math.Round((plan.EndDate.Date - plan.StartDate.Date).TotalDays));
            // Days left are whole calendar days from today to EndDate and never go below zero. For
            // a 14-day trial with 10 days left, the bar shows 100 × (14 − 10) / 14 ≈ 28.6% used.
            int daysLeft = Math.Max(0, (int)Math.Ceiling((plan.EndDate.Date - DateTime.Now.Date).TotalDays));
            string endText = plan.EndDate.ToString("MMM d");

            txtSidebarTrialText.Text = $"{daysLeft} {(daysLeft == 1 ? "day" : "days")} left in your free trial. It ends on {endText}.";
            SidebarTrialProgress.Value = Math.Min(100.0, 100.0 * (totalDays - daysLeft) / totalDays);

            // ── Welcome overlay one-shot ──
            string marker = plan.EndDate.ToString("yyyy-MM-dd");
            INIFile config = new INIFile(Path.Combine(AppFolderPath, "config.ini"));
            // A missing key reads as empty, which never equals a yyyy-MM-dd marker, so the first
            // trial always shows the overlay.
            string shownMarker = config.GetValue("Usage", "TrialWelcomeShown", "") ?? "";
            if (shownMarker == marker)
                return; // user has already seen the overlay for this trial

            // Persist BEFORE showing — if the user kills the app between the show
            // and the dismiss, the next launch won't re-spawn the overlay.
            clsHelper.SaveValue("Usage", "TrialWelcomeShown", marker);

            // The title uses the computed trial length, for example "Enjoy Pro free for 14 days".
            txtTrialWelcomeTitle.Text = $"Enjoy Pro free for {totalDays} days";
            txtTrialWelcomeBody.Text = "Every Pro feature is unlocked until "
                + endText + ". You won't be charged, and nothing renews when the trial ends.";
            PlayShowAnimation(TrialWelcomeOverlay, TrialWelcomeScaleTransform, TrialWelcomeTranslateTransform);

            ExceptionLogger.Log($"[TRIAL] welcome shown daysLeft={daysLeft} total={totalDays} end={marker}", null, MessageDisplayLevel.Info);
        }

        /// <summary>
        /// Dismisses the trial welcome overlay. No navigation, no telemetry side
        /// effects — the user keeps whatever page they were on.
        /// </summary>
        private void btnTrialWelcomeStart_Click(object sender, RoutedEventArgs e)
        {
            PlayHideAnimation(TrialWelcomeOverlay, TrialWelcomeScaleTransform, TrialWelcomeTranslateTransform);
        }

        /// <summary>
        /// "See plans" path — dismisses the welcome overlay, tracks the
        /// subscription CTA click, and jumps to the Subscription page.
        /// </summary>
        private void btnTrialWelcomeSeePlans_Click(object sender, RoutedEventArgs e)
        {
            PlayHideAnimation(TrialWelcomeOverlay, TrialWelcomeScaleTransform, TrialWelcomeTranslateTransform);
            // Mixpanel may be null, in which case tracking is skipped and navigation still
            // happens.
            frmRecord.Mixpanel?.TrackSubscriptionCtaClickedAsync("trial_welcome");
            UpdatePromptUI("Subscription");
            UpdateSelectionUI("Subscription");
        }

        /// <summary>
        /// Backdrop click — closes the overlay (treated the same as Start).
        /// Inner-card clicks come through with a different OriginalSource
        /// because the card is a child element that takes the hit test.
        /// </summary>
        private void TrialWelcomeOverlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only clicks on the backdrop itself close the overlay. Clicks inside the card report
            // the card or one of its children as OriginalSource and are ignored.
            if (e.OriginalSource == TrialWelcomeOverlay)
                btnTrialWelcomeStart_Click(sender, e);
        }

        /// <summary>
        /// "Keep Pro" button on the sidebar trial card — tracks the upgrade
        /// click as "trial" and jumps to the Subscription page.
        /// </summary>
        private void btnSidebarKeepPro_Click(object sender, RoutedEventArgs e)
        {
            frmRecord.Mixpanel?.TrackUpgradeClickedAsync("trial");
            UpdatePromptUI("Subscription");
            UpdateSelectionUI("Subscription");
        }

        /// <summary>
        /// Promotes a server-supplied CurrentPlanInfo code into the in-session
        /// DefaultAnalysisCode and repaints the plan-dependent badge UI. When the
        /// plan changed, it also updates the Add Prompt button and swaps the
        /// Free/Pro account summary panels.
        /// </summary>
        private void ApplyFetchedPlanCode(string planCode)
        {
            // An empty code from the server is ignored so the session keeps its last known plan
            // instead of falling into the non-Free, non-Pro path.
            if (string.IsNullOrEmpty(planCode))
                return;

            string previous = DefaultAnalysisCode;
            DefaultAnalysisCode = planCode;
            ApplyPlanBadge();

            // An unchanged code stops here. The badge has already been repainted, but the button
            // and summary-panel swaps below only run on a real plan change. The comparison ignores
            // case.
            if (string.Equals(previous, planCode, StringComparison.OrdinalIgnoreCase))
                return;

            // Pro is detected by the "P-" prefix ignoring case, while Free elsewhere is detected
            // by a case-sensitive "F-" prefix. A code matching neither is treated as non-Pro here
            // and as non-Free in the badge.
            bool isPro = planCode.StartsWith("P-", StringComparison.OrdinalIgnoreCase);
            ExceptionLogger.Log($"[PLAN-REFRESH] plan changed via AccountInfo {previous} -> {planCode}", null, MessageDisplayLevel.Info);

            // Non-Pro plans show the "Add Prompt" button with a padlock.
            btnAddPromptFromSearch.Content = isPro ? "+ Add Prompt" : "🔒 Add Prompt";
            btnAddPromptFromSearch.Opacity = isPro ? 1.0 : 0.6;

            // Repaint the summary panel to match the new tier and drop the
            // checkout banner.
            if (isPro && FreeSubscriptionAccountSummary.Visibility == Visibility.Visible)
            {
                FreeSubscriptionAccountSummary.Visibility = Visibility.Collapsed;
                ProSubscriptionAccountSummary.Visibility = Visibility.Visible;
                if (_checkoutPendingSince.HasValue)
                {
                    HideCheckoutBanner();
                    clsHelper.ShowMessage("You're on ZT Pro now.", MessageDisplayLevel.Info, 5);
                }
            }
            else if (!isPro && ProSubscriptionAccountSummary.Visibility == Visibility.Visible)
            {
                ProSubscriptionAccountSummary.Visibility = Visibility.Collapsed;
                FreeSubscriptionAccountSummary.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Re-reads the plan info silently and repaints the badge from the
        /// Active plan. HTTP failures throw and never wipe the cached plan.
        /// </summary>
        private async Task RefreshPlanInfoAsync()
        {
            var result = await APIHelper.UsePlanInfo();
            // Any response that isn't a JSON array is ignored, so the cached DefaultAnalysisCode
            // and badge stay as they were.
            if (result?.Data is JsonElement el && el.ValueKind == JsonValueKind.Array)
            {
                List<SubscriptionPlanInfo> plans = JsonSerializer.Deserialize<List<SubscriptionPlanInfo>>(el.GetRawText());
                if (plans != null && plans.Any())
                {
                    SubscriptionPlanInfo selected = plans.FirstOrDefault(p =>
                        string.Equals(p.Status, "Active", StringComparison.OrdinalIgnoreCase));
                    if (selected != null)
                    {
                        // Like ApplyFetchedPlanCode, an empty code is ignored, but this doesn't
                        // swap panels or the Add Prompt button. Only the badge is repainted.
                        if (!string.IsNullOrEmpty(selected.CurrentPlanInfo))
                        {
                            DefaultAnalysisCode = selected.CurrentPlanInfo;
                            ApplyPlanBadge();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes over a checkout opened from another window (clsHelper.StartProCheckoutAsync) as
        /// this window's pending checkout.
        /// </summary>
        private void AdoptExternalCheckout()
        {
            if (!_checkoutPendingSince.HasValue && clsHelper.CheckoutOpenedAtUtc.HasValue)
                _checkoutPendingSince = clsHelper.CheckoutOpenedAtUtc;
        }

        /// <summary>
        /// Shows the banner that waits for the checkout in the browser to finish.
        /// </summary>
        private void ResumeCheckoutWait()
        {
            CheckoutWaitBanner.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Ends the pending checkout and hides its banner.
        /// </summary>
        private void HideCheckoutBanner()
        {
            _checkoutPendingSince = null;
            clsHelper.CheckoutOpenedAtUtc = null;
            CheckoutWaitBanner.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The plan turned paid while a checkout was pending: the checkout is done, the banner
        /// goes, the Pro summary replaces the free one and the account figures are reloaded.
        /// </summary>
        private async Task CheckCheckoutConfirmedAsync()
        {
            HideCheckoutBanner();
            clsHelper.ShowMessage("You're on ZT Pro now.", MessageDisplayLevel.Info, 5);
            if (FreeSubscriptionAccountSummary.Visibility == Visibility.Visible)
            {
                FreeSubscriptionAccountSummary.Visibility = Visibility.Collapsed;
                ProSubscriptionAccountSummary.Visibility = Visibility.Visible;
            }
            await LoadUserAccountInfo();
        }

        private void LoadPrompts(bool isNewPromptAdded = false)
        {
            ExceptionLogger.Log("SetPromptIconAndFlags START...", null, MessageDisplayLevel.Info);
            if (clsHelper.objUserPromptList == null)
            {
                clsHelper.objUserPromptList = new List<UserPromptViewModel>();
            }
            if (localPromptList == null)
            {
                localPromptList = new ObservableCollection<UserPromptViewModel>();
            }
            if (isNewPromptAdded)
            {
                // When a new prompt has been added, it is assumed to be the last item in
                // objUserPromptList, and only that prompt is appended, so the existing items keep
                // their state.
                var prompt = clsHelper.objUserPromptList.LastOrDefault();
                if (prompt != null)
                {
                    SetPromptIconAndFlags(prompt);
                    localPromptList.Add(prompt);
                }
            }
            else
            {
                // A full reload clears the list and rebuilds it from objUserPromptList so icons
                // and flags reflect the current plan.
                localPromptList.Clear();

                foreach (var prompt in clsHelper.objUserPromptList)
                {
                    SetPromptIconAndFlags(prompt);
                    localPromptList.Add(prompt);
                }
            }
            // The default view is refreshed so any sorting or filtering bound to lstUserPrompts is
            // re-applied after the changes.
            CollectionViewSource.GetDefaultView(lstUserPrompts.ItemsSource)?.Refresh();
            ExceptionLogger.Log("SetPromptIconAndFlags END...", null, MessageDisplayLevel.Info);
        }       
        private void SetPromptIconAndFlags(UserPromptViewModel prompt)
        {
            // Titles are matched exactly and case-sensitively. Any unknown title gets the
            // check-square icon.
            switch (prompt.PromptTitle)
            {
                case "Transcript Only":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_TranscriptOnly.png";
                    break;
                case "Fix Grammar":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_FixGrammar.png";
                    break;
                case "Format Text":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_FormatText.png";
                    break;
                case "Ask GPT":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_AskGPT.png";
                    break;
                case "Professional":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_Professional.png";
                    break;
                case "Casual":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_Casual.png";
                    break;
                case "Rephrase":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_Rephrase.png";
                    break;
                case "Organize Thoughts":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_OrganizeThoughts.png";
                    break;
                case "Potential":
                case "sPotential Writing":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_CheckSquare.png";
                    break;
                default:
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_CheckSquare.png";
                    break;
            }

            // Editing affordances are keyed off the plan code (Free plans start with "F-").
            bool isFree = clsHelper.DefaultAnalysisCode.StartsWith("F-");

            // Prompts with SysPromptId == 0 are editable on paid plans and
            // locked on the Free plan.
            prompt.IsEditable = !isFree && prompt.SysPromptId == 0;
            // IsEditable and IsProLocked are never both true for the same prompt. On Free, prompts
            // with SysPromptId 0 are locked, and on paid plans they are editable.
            prompt.IsProLocked = isFree && prompt.SysPromptId == 0;

            // All other prompts, and every unlocked prompt on the Free plan,
            // are shown as preview only.
            prompt.ShowOnlyPreview = !prompt.IsProLocked && (isFree || prompt.SysPromptId != 0);

            this.Show();
            this.DataContext = null;
            this.DataContext = this;
        }

    }
}
