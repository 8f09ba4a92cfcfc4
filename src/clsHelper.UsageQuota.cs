using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FendaNo
{
    public static partial class clsHelper
    {
        public static void SaveValue(string section, string key, object value)
        {
            // Failures are logged and swallowed, so a caller never learns whether the value was
            // saved.
            try
            {
                string appstartupPath = AppFolderPath;
                // The path is joined from the folder and "//config.ini" as one string, not as two
                // arguments.
                INIFile ini = new INIFile(System.IO.Path.Combine(appstartupPath + "//config.ini"));
                ini.SetValue(section, key, value?.ToString() ?? string.Empty);
                ini.Flush();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error saving config: " + ex.Message);
                Helper.ExceptionLogger.LogData(defaultUserId, defaultDeviceType, defaultDeviceModel, "SaveConfigValue"
                    , (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An Error occured during the store value in Config file.");
            }
        }

        /// <summary>
        /// Plan type is read only from the code prefix: "F-" means free and "P-" means paid,
        /// compared case-insensitively. A null or empty code counts as neither.
        /// </summary>
        public static bool IsFreePlan =>
            !string.IsNullOrEmpty(DefaultAnalysisCode)
            && DefaultAnalysisCode.StartsWith("F-", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True when this session HAS fetched a plan and that plan reports zero free
        /// minutes. Gating on the fetch keeps a not-yet-fetched state from being read
        /// as a zero quota.
        /// </summary>
        public static bool HasFetchedZeroQuota => IsFreePlan && _usageFetched && defaultPlanMinute <= 0d;

        /// <summary>
        /// Replaces the cached usage numbers with what the server just reported, warns
        /// once about a zero-minute free quota, and lifts the quota latch when time is left.
        /// </summary>
        public static void CacheUsageSnapshot(int usedSeconds, int totalMinutes, DateTime cycleEnd, string? weeklyTimeSaved = null, int wordCount = 0)
        {
            defaultAudioSecondUsed = usedSeconds;
            defaultPlanMinute = totalMinutes;
            defaultPlanCycleEnd = cycleEnd;

            // The flag is set before HasFetchedZeroQuota is read below, because that property
            // requires a completed fetch.
            _usageFetched = true;

            if (HasFetchedZeroQuota)
            {
                Helper.ExceptionLogger.Log(
                    $"[HARD-CAP] free plan fetched with a 0-minute quota (used={usedSeconds}s cycleEnd={(cycleEnd == DateTime.MinValue ? "-" : cycleEnd.ToString("yyyy-MM-dd"))}) — presses will be refused until the server reports minutes",
                    messageDisplayLevel: MessageDisplayLevel.Warning);

                // The toast shows at most once until a positive quota resets the flag. Repeated
                // zero-quota fetches would otherwise toast on every refresh.
                if (!_zeroQuotaToastShown)
                {
                    _zeroQuotaToastShown = true;
                    // Bubble, not a modal.
                    try
                    {
                        Control.ucToastMessage.ShowToast(
                            "Your free minutes are exhausted. Upgrade to keep dictating right now.",
                            5, MessageDisplayLevel.Warning);
                    }
                    catch { }
                }
            }
            else if (totalMinutes > 0)
            {
                // A real quota came back (e.g. after upgrade) — the next zero state gets
                // one fresh toast.
                _zeroQuotaToastShown = false;
            }

            // A blank weekly figure or a word count of zero keeps the cached value instead of
            // overwriting it.
            if (!string.IsNullOrWhiteSpace(weeklyTimeSaved))
            {
                defaultWeeklyTimeSaved = weeklyTimeSaved;
            }

            if (wordCount > 0)
            {
                defaultPlanWordTranscribeCount = wordCount;
            }

            // A plan with time left lifts the quota latch.
            if (totalMinutes > 0 && usedSeconds < totalMinutes * 60)
            {
                ClearFreeQuotaLatch();
            }
        }

        public static void MarkRecordingStarted()
        {
            _clipStartUtc = DateTime.UtcNow;
            _clipCounted = false;
        }

        /// <summary>Used seconds including the clip that is still being recorded.</summary>
        public static double LiveAudioSecondUsed
        {
            get
            {
                if (_clipCounted || _clipStartUtc == DateTime.MinValue)
                {
                    return defaultAudioSecondUsed;
                }
                var running = (DateTime.UtcNow - _clipStartUtc).TotalSeconds;
                // A running span outside 0 to 3600 seconds is ignored rather than added. This
                // covers a clock that moved backwards or a start stamp more than an hour old,
                // which would otherwise inflate the live figure.
                return (running > 0d && running <= 3600d) ? defaultAudioSecondUsed + running : defaultAudioSecondUsed;
            }
        }

        /// <summary>Folds the just-finished clip into the running estimate. Idempotent.</summary>
        public static void AccrueClipUsage()
        {
            if (_clipCounted || _clipStartUtc == DateTime.MinValue)
            {
                return;
            }
            // The clip is marked counted before the length check. A second call, or a clip
            // rejected as implausible, can therefore never add seconds again.
            _clipCounted = true;

            var clip = (DateTime.UtcNow - _clipStartUtc).TotalSeconds;
            // Only a plausible clip length counts; zero means nothing was credited.
            LastClipSeconds = 0d;
            // Uses the same 0 to 3600 second window as LiveAudioSecondUsed, so the live figure and
            // the accrued figure agree. A rejected clip leaves LastClipSeconds at 0.
            if (clip > 0d && clip <= 3600d)
            {
                LastClipSeconds = clip;
                defaultAudioSecondUsed += clip;
                Helper.ExceptionLogger.Log(
                    $"[USAGE-ACCRUE] +{clip:F0}s → {defaultAudioSecondUsed:F0}s of {defaultPlanMinute * 60d:F0}s (local estimate until the next account fetch)");
            }
        }

        /// <summary>
        /// Runs after a completed dictation: when the local usage estimate crosses an
        /// unwarned tier (80% beats 50%), queues a fresh subscription snapshot instead of
        /// warning on the estimate. Returns true when that refresh was queued.
        /// </summary>
        public static bool EvaluateUsageAfterDictation()
        {
            try
            {
                // Without a free plan, a positive quota and a known cycle end there is no cycle
                // key for the warned tier, so nothing is evaluated.
                if (!IsFreePlan || defaultPlanMinute <= 0d || defaultPlanCycleEnd == DateTime.MinValue)
                {
                    return false;
                }

                // Both values are truncated to int before the percent is taken. For example,
                // 1799.6s used of a 60-minute plan gives 1799 of 3600, which is just under 50%.
                var usagePercent = TimeUtil.CalculatePercent((int)defaultAudioSecondUsed, (int)defaultPlanMinute * 60);
                int crossingTier = usagePercent >= 80d ? 80 : usagePercent >= 50d ? 50 : 0;
                // The tier is compared with the tier already stored for this cycle. Only a
                // strictly higher tier triggers a refresh, so after 80% has been warned a 50%
                // crossing stays silent.
                if (crossingTier == 0 || crossingTier <= WarnedTierForCycle(defaultPlanCycleEnd))
                {
                    return false;
                }

                Helper.ExceptionLogger.Log(
                    $"[USAGE-WARN] local estimate crossed {crossingTier}% — refreshing from the subscription endpoint before showing anything");

                // Queued rather than awaited: dictation-end paths must not stall on network.
                frmRecord.TrackSubscriptionSnapshotAsync("post_dictation");
                return true;
            }
            catch (Exception ex)
            {
                Helper.ExceptionLogger.Log("[USAGE-WARN] post-dictation evaluation failed",
                    exception: ex, messageDisplayLevel: MessageDisplayLevel.Warning);
            }

            return false;
        }

        /// <summary>
        /// Once-per-local-day value receipt: shown for a dictation of at least 150 words
        /// whose clip lasted at least one second.
        /// </summary>
        public static void MaybeShowValueReceipt(int wordCount, double clipSeconds)
        {
            try
            {
                var today = DateTime.Now.ToString("yyyy-MM-dd");
                var config = new INIFile(System.IO.Path.Combine(AppFolderPath, "config.ini"));

                // Conditions are checked in order: the word floor, then the one-second clip, then
                // once per local day. The reported reason is the first one that fails.
                var skipReason = wordCount < 150 ? "under the 150-word floor"
                    : clipSeconds < 1d ? "clip shorter than a second"
                    : (config.GetValue("Usage", "ReceiptShownOn", "") ?? "") == today ? "already shown today"
                    : null;
                if (skipReason != null)
                {
                    Helper.ExceptionLogger.Log(
                        $"[VALUE-RECEIPT] skipped — {skipReason} (words={wordCount} seconds={clipSeconds:F1})");
                    return;
                }

                // The date is stored before the card is shown, so if showing the card throws, the
                // receipt is still counted as shown today.
                SaveValue("Usage", "ReceiptShownOn", today);

                var secondsSaved = (int)Math.Round(clipSeconds);
                // Whole minutes are floored. For example, at 40 WPM, 150 words give 3 minutes and
                // 159 words also give 3.
                var typingEquivalentMinutes = (int)Math.Floor(wordCount / (double)AssumedTypingWpm);
                Control.ucPlanNoticeCard.ShowValueReceipt(wordCount, secondsSaved, typingEquivalentMinutes);

                Helper.ExceptionLogger.Log(
                    $"[VALUE-RECEIPT] shown words={wordCount} seconds={secondsSaved} typingEquivalent={typingEquivalentMinutes}min");
            }
            catch (Exception ex)
            {
                Helper.ExceptionLogger.Log("[VALUE-RECEIPT] evaluation failed",
                    exception: ex, messageDisplayLevel: MessageDisplayLevel.Warning);
            }
        }

        // ── Free-plan lifecycle notices ──────────────────────────────────

        /// <summary>
        /// Highest soft-usage tier already warned for a cycle, persisted across restarts.
        /// Stores "cycleKey|tier" so a fresh cycle resets naturally.
        /// </summary>
        private static int WarnedTierForCycle(DateTime cycleEnd)
        {
            var config = new INIFile(System.IO.Path.Combine(AppFolderPath, "config.ini"));
            var parts = (config.GetValue("Usage", "WarnedTier", "") ?? "").Split('|');
            // A value stored for a different cycle end, or in a malformed form, reads as 0, so
            // every new cycle warns again from the 50% tier.
            if (parts.Length == 2 && parts[0] == cycleEnd.ToString("yyyy-MM-dd") && int.TryParse(parts[1], out var tier))
            {
                return tier;
            }
            return 0;
        }

        /// <summary>
        /// The weekly time saved as "Xh Ym" or "N min", or null when nothing is saved.
        /// </summary>
        private static string? BuildSavedText()
        {
            var raw = (defaultWeeklyTimeSaved ?? "").Trim();
            if (raw.Length == 0)
            {
                return null;
            }

            var match = System.Text.RegularExpressions.Regex.Match(raw, @"^(\d+)\s*h\s*(\d+)\s*m$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Accepts "Xh Ym", where "2h 5m" gives 125 minutes. Any other format goes through
            // HmStringToSeconds and is floored to minutes.
            var totalMinutes = match.Success
                ? int.Parse(match.Groups[1].Value) * 60 + int.Parse(match.Groups[2].Value)
                : TimeUtil.HmStringToSeconds(raw) / 60;

            if (totalMinutes <= 0)
            {
                return null;
            }

            // For example, 125 minutes prints as "2h 5m" and 45 minutes as "45 min".
            return totalMinutes >= 60
                ? $"{totalMinutes / 60}h {totalMinutes % 60}m"
                : $"{totalMinutes} min";
        }

        /// <summary>
        /// Typing speed multiplier ("~5x faster") against 40 WPM typing, from the words
        /// transcribed and the audio seconds used. Zero outside the 2–10x band.
        /// </summary>
        private static int BuildSpeedMultiplier()
        {
            // Below 200 words or 2 minutes of audio the ratio is too noisy, so no multiplier is
            // shown.
            if (defaultPlanWordTranscribeCount < 200 || defaultAudioSecondUsed < 120d)
            {
                return 0;
            }

            const double typingWordsPerMinute = 40d;
            // This is words per audio minute divided by 40. For example, 600 words over 180s gives
            // 200 WPM, which makes a ratio of 5.
            var ratio = (int)Math.Round(defaultPlanWordTranscribeCount / (defaultAudioSecondUsed / 60d) / typingWordsPerMinute);
            return ratio >= 2 && ratio <= 10 ? ratio : 0;
        }

        /// <summary>Latches the blocker across restarts: cycle end date with a same-day fallback.</summary>
        public static void MarkFreeQuotaExhausted()
        {
            try
            {
                // The latch lasts through the cycle end date. When no cycle end is known, it
                // covers only today.
                var latchTarget = defaultPlanCycleEnd == DateTime.MinValue
                    ? DateTime.Now.Date
                    : defaultPlanCycleEnd.Date;

                // Only write on a state change.
                if (_hardCapLoaded && _hardCapUntil.Date == latchTarget.Date)
                {
                    return;
                }

                _hardCapUntil = latchTarget;
                _hardCapLoaded = true;
                SaveValue("Usage", "HardCapUntil", latchTarget.ToString("yyyy-MM-dd"));
                Helper.ExceptionLogger.Log($"[HARD-CAP] latched by server refusal until {latchTarget:yyyy-MM-dd}",
                    messageDisplayLevel: MessageDisplayLevel.Warning);
            }
            catch (Exception ex)
            {
                Helper.ExceptionLogger.Log("[HARD-CAP] latch failed", exception: ex,
                    messageDisplayLevel: MessageDisplayLevel.Warning);
            }
        }

        public static void ClearFreeQuotaLatch()
        {
            // Returns early only once the latch is loaded and already empty. An unloaded latch
            // still gets cleared on disk, so a stale persisted date cannot revive later.
            if (_hardCapLoaded && _hardCapUntil == DateTime.MinValue)
            {
                return;
            }
            _hardCapUntil = DateTime.MinValue;
            _hardCapLoaded = true;
            SaveValue("Usage", "HardCapUntil", "");
            Helper.ExceptionLogger.Log("[HARD-CAP] latch cleared — quota available again");
        }

        /// <summary>
        /// True when a free plan is known to be out of time: the persisted latch (set when
        /// the server itself refuses a recording) is still active, a fetched plan reports
        /// zero minutes, or the cached usage has reached the quota.
        /// </summary>
        public static bool IsFreeQuotaExhausted()
        {
            try
            {
                if (!IsFreePlan)
                {
                    return false;
                }

                // The persisted latch is read from disk only once per process, and the in-memory
                // values are trusted after that. An unparseable value counts as no latch.
                if (!_hardCapLoaded)
                {
                    var config = new INIFile(System.IO.Path.Combine(AppFolderPath, "config.ini"));
                    var raw = config.GetValue("Usage", "HardCapUntil", "") ?? "";
                    _hardCapUntil = DateTime.TryParse(raw, out var parsed) ? parsed.Date : DateTime.MinValue;
                    _hardCapLoaded = true;
                }

                // The comparison is inclusive, so the latch still blocks on its own end date and
                // releases on the next day.
                if (_hardCapUntil != DateTime.MinValue && DateTime.Now.Date <= _hardCapUntil.Date)
                {
                    return true;
                }

                if (HasFetchedZeroQuota)
                {
                    return true;
                }

                // A zero or negative quota is never treated as exhausted at this step. That case
                // belongs to HasFetchedZeroQuota, which requires a fetch.
                return defaultPlanMinute > 0d && defaultAudioSecondUsed >= defaultPlanMinute * 60d;
            }
            catch (Exception ex)
            {
                // OPEN on any failure: refusing to record is worse than a missed block.
                Helper.ExceptionLogger.Log("[HARD-CAP] evaluation failed — failing open", exception: ex,
                    messageDisplayLevel: MessageDisplayLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Refuses a recording press when the free quota is exhausted: shows the
        /// no-time pill and the hard-cap card, and refreshes usage if it is stale.
        /// </summary>
        public static bool BlockIfFreeQuotaExhausted(string source)
        {
            if (!IsFreeQuotaExhausted())
            {
                return false;
            }

            Helper.ExceptionLogger.Log(
                $"[HARD-CAP] press refused from {source} — used {(int)(defaultAudioSecondUsed / 60d)}/{(int)Math.Round(defaultPlanMinute)}min",
                messageDisplayLevel: MessageDisplayLevel.Warning);
            // Only the source "quick" selects the quick-recording variant of the pill.
            frmRecord.ShowNoTimeLeftPill(source == "quick");
            ShowHardCapCard();
            RefreshUsageIfStale();
            return true;
        }

        public static void ShowHardCapCard()
        {
            var quotaMinutes = (int)Math.Round(defaultPlanMinute);
            // The reset is shown as the day after the cycle end. MinValue means the reset date is
            // unknown.
            var resetsOn = defaultPlanCycleEnd == DateTime.MinValue
                ? DateTime.MinValue
                : defaultPlanCycleEnd.Date.AddDays(1);

            Control.ucPlanNoticeCard.ShowHardCap(quotaMinutes, quotaMinutes, resetsOn, null, 0);
            Helper.ExceptionLogger.Log(
                $"[HARD-CAP] card shown — {quotaMinutes}/{quotaMinutes}min, resets {(resetsOn == DateTime.MinValue ? "-" : resetsOn.ToString("yyyy-MM-dd"))}");
        }

        /// <summary>Queues a subscription refresh at most once a minute.</summary>
        private static void RefreshUsageIfStale()
        {
            // Uses local DateTime.Now. A clock change can make the gap negative, which suppresses
            // refreshes until 60 seconds past the new time.
            if ((DateTime.Now - _lastUsageRefresh).TotalSeconds < 60d)
            {
                return;
            }
            _lastUsageRefresh = DateTime.Now;
            frmRecord.TrackSubscriptionSnapshotAsync("hard_cap");
        }

        /// <summary>
        /// Returns true when it actually showed — cadence guard against toast spam.
        /// </summary>
        public static bool MaybeWarnFreeUsage(double usagePercent, int remainingMinutes, DateTime cycleEnd)
        {
            try
            {
                if (string.IsNullOrEmpty(DefaultAnalysisCode)
                    || !DefaultAnalysisCode.StartsWith("F-", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // At or past 100 the NO-TIME card owns the message; a summary here would collide.
                if (usagePercent >= 100d)
                {
                    return false;
                }

                var crossedTier = usagePercent >= 80d ? 80 : usagePercent >= 50d ? 50 : 0;
                if (crossedTier == 0)
                {
                    return false;
                }

                var cycleKey = cycleEnd.ToString("yyyy-MM-dd");
                if (crossedTier <= WarnedTierForCycle(cycleEnd))
                {
                    return false;
                }

                // The tier is stored before the card is shown, so a card that fails to render is
                // not retried for this tier.
                SaveValue("Usage", "WarnedTier", $"{cycleKey}|{crossedTier}");

                Control.ucPlanNoticeCard.ShowSoftCap((int)Math.Round(usagePercent), remainingMinutes,
                    cycleEnd.Date.AddDays(1),
                    savedText: BuildSavedText(), speedMultiplier: BuildSpeedMultiplier());
                Helper.ExceptionLogger.Log(
                    $"[USAGE-WARN] tier={crossedTier}% used={usagePercent:F1}% remaining={remainingMinutes}min cycle={cycleKey}");
                return true;
            }
            catch (Exception ex)
            {
                Helper.ExceptionLogger.Log("[USAGE-WARN] evaluation failed", exception: ex,
                    messageDisplayLevel: MessageDisplayLevel.Warning);
                return false;
            }
        }

        /// <summary>
        /// Surfaces the renewal card once per expiry date at most, during a trial or
        /// grace period.
        /// </summary>
        public static void MaybeWarnProExpiry(DateTime endDate, bool isTrialPeriod, bool isGracePeriod)
        {
            try
            {
                if (string.IsNullOrEmpty(DefaultAnalysisCode)
                    || !DefaultAnalysisCode.StartsWith("P-", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (!isTrialPeriod && !isGracePeriod)
                {
                    return;
                }

                // Whole local days to expiry. The expiry day itself is 0 and is still inside the
                // window.
                var daysLeft = (int)Math.Ceiling((endDate.Date - DateTime.Now.Date).TotalDays);
                // Only within the ten days before the expiry date.
                if (daysLeft < 0 || daysLeft > 10)
                {
                    return;
                }

                var expiryKey = endDate.ToString("yyyy-MM-dd");
                var config = new INIFile(System.IO.Path.Combine(AppFolderPath, "config.ini"));
                // Keyed by expiry date, so a new expiry date, such as after a renewal, warns
                // again.
                if ((config.GetValue("Usage", "WarnedExpiry", "") ?? "") == expiryKey)
                {
                    return;
                }

                SaveValue("Usage", "WarnedExpiry", expiryKey);
                Control.ucPlanNoticeCard.ShowRenewal(endDate);
                Helper.ExceptionLogger.Log(
                    $"[PLAN-WARN] renewal card daysLeft={daysLeft} expiry={expiryKey} trial={isTrialPeriod} grace={isGracePeriod}");
            }
            catch (Exception ex)
            {
                Helper.ExceptionLogger.Log("[PLAN-WARN] expiry evaluation failed", exception: ex,
                    messageDisplayLevel: MessageDisplayLevel.Warning);
            }
        }

        public static string? LastCheckoutError { get; private set; } = null;

        /// <summary>Records the checkout error and shows it to the user.</summary>
        private static void FailCheckout(string message)
        {
            LastCheckoutError = message;
            ShowMessage(message, MessageDisplayLevel.Error, 5);
        }

        /// <summary>
        /// One-click upgrade: asks the server for a checkout session and opens its https
        /// checkout URL in the default browser. A 401 gets one token refresh and one retry.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> StartProCheckoutAsync(bool annual, string source)
        {
            // A second call while one is running returns false at once and does not show an error.
            if (_isCheckoutInProgress)
            {
                return false;
            }
            _isCheckoutInProgress = true;
            LastCheckoutError = null;

            try
            {
                var plan = annual ? "Pro_Annual" : "Pro";
                await EnsureFreshTokenAsync("checkout");
                var session = await Helper.APIHelper.CreateSubscriptionSession(defaultUserEmail, defaultUserName, plan);

                // A 401 gets exactly one token refresh. The call is retried only if that refresh
                // succeeds. Otherwise the 401 check below reports an expired session.
                var retry = session != null && session.httpStatus == 401;
                if (retry)
                {
                    retry = await RefreshJwtAtDayStartAsync("checkout-401");
                }
                if (retry)
                {
                    session = await Helper.APIHelper.CreateSubscriptionSession(defaultUserEmail, defaultUserName, plan);
                }

                if (session == null)
                {
                    frmRecord.Mixpanel?.TrackCheckoutFailedAsync("session_null");
                    FailCheckout("Could not start checkout. Please try again.");
                    return false;
                }

                if (session.httpStatus == 401)
                {
                    frmRecord.Mixpanel?.TrackCheckoutFailedAsync("unauthorized");
                    FailCheckout("Your session has expired. Please sign in again.");
                    return false;
                }

                // Only an absolute https URL is handed to the shell. Any other URL is treated as
                // if no checkout URL came back.
                var hasCheckoutUrl = Uri.TryCreate(session.checkoutUrl, UriKind.Absolute, out var checkoutUri)
                    && checkoutUri.Scheme == Uri.UriSchemeHttps;
                if (!session.success || !hasCheckoutUrl)
                {
                    frmRecord.Mixpanel?.TrackCheckoutFailedAsync(session.alreadyActive ? "already_active"
                        : !session.success ? "server_rejected" : "missing_checkout_url");
                    // Prefers the server's message, then its error text, then a generic line.
                    FailCheckout(!string.IsNullOrWhiteSpace(session.message) ? session.message
                        : !string.IsNullOrWhiteSpace(session.error) ? session.error
                        : "Could not start checkout. Please try again.");
                    return false;
                }

                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = checkoutUri.AbsoluteUri,
                        UseShellExecute = true
                    });
                    CheckoutOpenedAtUtc = DateTime.UtcNow;
                }
                catch (Exception launchEx)
                {
                    frmRecord.Mixpanel?.TrackCheckoutFailedAsync("browser_launch_" + launchEx.GetType().Name);
                    Helper.ExceptionLogger.Log("[CHECKOUT] browser launch failed (" + launchEx.GetType().Name + ")",
                        messageDisplayLevel: MessageDisplayLevel.Error);
                    FailCheckout("Couldn't open your browser for checkout. Please try again.");
                    return false;
                }

                FendaNo.Helper.ExceptionLogger.Log(
                    $"[CHECKOUT] opened plan={plan} source={source}"
                    + $" subscriptionId={session.subscriptionId ?? ""}"
                    + $" expiresAt={session.expiresAt ?? ""}",
                    messageDisplayLevel: MessageDisplayLevel.Info);
                return true;
            }
            catch (Exception ex)
            {
                frmRecord.Mixpanel?.TrackCheckoutFailedAsync(ex.GetType().Name);
                Helper.ExceptionLogger.Log("[CHECKOUT] failed before launch", exception: ex,
                    messageDisplayLevel: MessageDisplayLevel.Error);
                FailCheckout("Could not start checkout. Please try again.");
                return false;
            }
            finally
            {
                // The in-progress flag is cleared on every exit path, including early returns and
                // exceptions, so a later click can start a new checkout.
                _isCheckoutInProgress = false;
            }
        }

        // ── Global Hotkey Save / Display Helpers ──

        /// <summary>
        /// Persists a single hotkey binding to config.ini under [HotKeys]
        /// and updates the in-memory hotkey dictionaries.
        /// </summary>
        public static void SaveHotkeyToIni(
            string hotkeyName,
            ModifierKeys mods,
            Key key)
        {
            SaveHotkeyToIni(hotkeyName, mods, key, ModSide.None);
        }

        public static void SaveHotkeyToIni(
            string hotkeyName,
            ModifierKeys mods,
            Key key,
            ModSide side)
        {
            var ini = new INIFile(System.IO.Path.Combine(AppFolderPath, "config.ini"));

            int modsInt = (int)mods;
            int vk = KeyToVirtualKey(key);

            ini.SetValue("HotKeys", $"{hotkeyName}_Mods", modsInt.ToString());
            ini.SetValue("HotKeys", $"{hotkeyName}_Key", vk.ToString());
            ini.SetValue("HotKeys", $"{hotkeyName}_ModSide", ((int)side).ToString());

            // Human-readable label stored alongside for readability in the ini file.
            string displayText = BuildHotkeyText(mods, key, side);
            ini.SetValue("HotKeys", $"{hotkeyName}_Text", displayText);

            ini.Flush();

            // Keep the live dictionaries in sync, preserving the registration id.
            GlobalHotkeySides[hotkeyName] = side;
            if (GlobalHotkeys.TryGetValue(hotkeyName, out var existing))
            {
                GlobalHotkeys[hotkeyName] = (mods, key, existing.WParamId);
            }
        }

        /// <summary>
        /// Converts a WPF Key to Win32 VK code.
        /// Most keys map directly. OEM keys need explicit mapping.
        /// </summary>
        private static int KeyToVirtualKey(Key key)
        {
            // Key.None maps to 0, which VirtualKeyToKey reads back as Key.None, so an empty
            // binding round-trips through the ini.
            return key switch
            {
                Key.None => (int)Key.None,            // "no binding" sentinel — see LoadHotkeysFromIni
                Key.OemSemicolon => 0xBA,   // VK_OEM_1
                Key.OemQuestion => 0xBF,    // VK_OEM_2
                Key.OemTilde => 0xC0,    // VK_OEM_3
                Key.OemOpenBrackets => 0xDB,    // VK_OEM_4
                Key.OemPipe => 0xDC,    // VK_OEM_5
                Key.OemCloseBrackets => 0xDD,    // VK_OEM_6
                Key.OemQuotes => 0xDE,    // VK_OEM_7
                Key.OemPlus => 0xBB,    // VK_OEM_PLUS
                Key.OemMinus => 0xBD,    // VK_OEM_MINUS
                Key.OemComma => 0xBC,    // VK_OEM_COMMA
                Key.OemPeriod => 0xBE,    // VK_OEM_PERIOD
                _ => KeyInterop.VirtualKeyFromKey(key),
            };
        }

        /// <summary>
        /// Converts a Win32 VK code back to WPF Key.
        /// Mirrors KeyToVirtualKey for OEM keys.
        /// </summary>
        private static Key VirtualKeyToKey(int vk)
        {
            // Must stay the exact inverse of KeyToVirtualKey. Any OEM key added there needs its
            // reverse entry here.
            return vk switch
            {
                0x00 => Key.None,                     // "no binding" sentinel — see KeyToVirtualKey
                0xBA => Key.OemSemicolon,    // ;:
                0xBF => Key.OemQuestion,    // /?
                0xC0 => Key.OemTilde,    // `~
                0xDB => Key.OemOpenBrackets,  // [{
                0xDC => Key.OemPipe,    // \|
                0xDD => Key.OemCloseBrackets,  // ]}
                0xDE => Key.OemQuotes,    // '"
                0xBB => Key.OemPlus,    // =+
                0xBD => Key.OemMinus,   // -_
                0xBC => Key.OemComma,    // ,<
                0xBE => Key.OemPeriod,   // .>
                _ => KeyInterop.KeyFromVirtualKey(vk),
            };
        }

        /// <summary>
        /// Load all hotkeys from config.ini, update the global Dictionary, and register them with the hotkey manager.
        /// </summary>
        public static void LoadHotkeysFromIni()
        {
            string cfgPath = System.IO.Path.Combine(AppFolderPath, "config.ini");
            // When there is no config file, nothing is loaded or registered, and the existing
            // bindings stay as they are.
            if (!System.IO.File.Exists(cfgPath))
            {
                return; // Use default settings loaded in frmRecord constructor
            }

            var ini = new INIFile(cfgPath);

            var actions = new[] { "QuickRecording", "StartStopRecord", "PauseRecord", "RestartRecord",
                                  "CopyRefineResult", "CopyOriginalText", "CancelAction" };

            foreach (var action in actions)
            {
                // config.ini wins, except where it holds no binding (0|0): then a binding
                // already held in GlobalHotkeys is kept.
                int vMods = int.TryParse(ini.GetValue("HotKeys", $"{action}_Mods", "0"), out int m) ? m : 0;
                int vKey = int.TryParse(ini.GetValue("HotKeys", $"{action}_Key", "0"), out int k) ? k : 0;
                var mods = (ModifierKeys)vMods;
                var key = VirtualKeyToKey(vKey);

                // A stored 0|0 means no binding in the file. If GlobalHotkeys already holds a real
                // binding for this action, that binding is kept, so an empty ini entry cannot wipe
                // a default set before loading.
                if (vMods == 0 && vKey == 0 && GlobalHotkeys.TryGetValue(action, out var cachedAfterIni))
                {
                    if (cachedAfterIni.Mods != ModifierKeys.None || cachedAfterIni.Key != Key.None)
                    {
                        mods = cachedAfterIni.Mods;
                        key = cachedAfterIni.Key;
                    }
                }

                // Item3 (the registration id) is runtime state, not a setting — preserve it.
                int hkId = 0;
                // The registration id is runtime state and not a setting. It is carried over from
                // the previous entry, or stays 0 when the action is new.
                if (GlobalHotkeys.TryGetValue(action, out var prev)) hkId = prev.WParamId;

                int modSideInt = int.TryParse(ini.GetValue("HotKeys", $"{action}_ModSide", "0"), out int ms) ? ms : 0;
                var modSide = (ModSide)modSideInt;
                GlobalHotkeySides[action] = modSide;

                GlobalHotkeys[action] = (mods, key, hkId);
                // Register with the hotkey manager.
                frmRecord.HotKeyManager.RegisterHotKey(action, mods, key);

                string displayText = BuildHotkeyText(mods, key, modSide);

                switch (action)
                {
                    case "RestartRecord": hotkeyRestartRecord = displayText; break;
                    case "StartStopRecord": hotkeyStartRecord = displayText; break;
                    case "PauseRecord": hotkeyPauseRecord = displayText; break;
                    case "CopyRefineResult": hotkeyCopyResult = displayText; break;
                    case "CopyOriginalText": hotkeyCopyOrgText = displayText; break;
                    case "CancelAction": hotkeyCancelAction = displayText; break;
                    case "QuickRecording": hotkeyQuickRecording = displayText; break;
                }
            }
        }

        /// <summary>
        /// Build a human-readable hotkey string like "Ctrl + Shift + W".
        /// </summary>
        public static string BuildHotkeyText(ModifierKeys mods, Key key)
        {
            return BuildHotkeyText(mods, key, ModSide.None);
        }

        public static string BuildHotkeyText(ModifierKeys mods, Key key, ModSide side)
        {
            var parts = new System.Collections.Generic.List<string>();

            if (mods.HasFlag(ModifierKeys.Control))
                parts.Add(side.HasFlag(ModSide.CtrlLeft) ? "L Ctrl" : side.HasFlag(ModSide.CtrlRight) ? "R Ctrl" : "Ctrl");
            if (mods.HasFlag(ModifierKeys.Alt))
                parts.Add(side.HasFlag(ModSide.AltLeft) ? "L Alt" : side.HasFlag(ModSide.AltRight) ? "R Alt" : "Alt");
            if (mods.HasFlag(ModifierKeys.Shift))
                parts.Add(side.HasFlag(ModSide.ShiftLeft) ? "L Shift" : side.HasFlag(ModSide.ShiftRight) ? "R Shift" : "Shift");
            if (mods.HasFlag(ModifierKeys.Windows))
                parts.Add(side.HasFlag(ModSide.WinLeft) ? "L Win" : side.HasFlag(ModSide.WinRight) ? "R Win" : "Win");

            if (key == Key.None)
            {
                if (parts.Count > 0) return string.Join(" + ", parts);
                return "[None]";
            }

            // Take NumLock state so standard number pad key strings are correctly formatted
            bool numLockOn = System.Windows.Input.Keyboard.IsKeyToggled(Key.NumLock);

            var keyStr = key switch
            {
                Key.LeftCtrl or Key.RightCtrl => "Ctrl",
                Key.LeftShift or Key.RightShift => "Shift",
                Key.LeftAlt or Key.RightAlt => "Alt",
                Key.LWin or Key.RWin => "Win",

                // Special Keys
                Key.Space => "Space",
                Key.Enter => "Enter",
                Key.Back => "Backspace",
                Key.Escape => "Esc",
                Key.Delete => "Delete",
                Key.Insert => "Insert",
                Key.Tab => "Tab",
                Key.PageUp => "PageUp",
                Key.PageDown => "PageDown",
                Key.Left => "Left",
                Key.Right => "Right",
                Key.Up => "Up",
                Key.Down => "Down",

                // OEM Keys
                Key.OemSemicolon => ";",
                Key.OemQuestion => "/",
                Key.OemTilde => "`",
                Key.OemOpenBrackets => "[",
                Key.OemPipe => "\\",
                Key.OemCloseBrackets => "]",
                Key.OemQuotes => "'",
                Key.OemPlus => "=",
                Key.OemMinus => "-",
                Key.OemComma => ",",
                Key.OemPeriod => ".",

                // Number Row Keys
                Key.D0 => "0",
                Key.D1 => "1",
                Key.D2 => "2",
                Key.D3 => "3",
                Key.D4 => "4",
                Key.D5 => "5",
                Key.D6 => "6",
                Key.D7 => "7",
                Key.D8 => "8",
                Key.D9 => "9",


                // Numpad Keys
                Key.NumPad0 => numLockOn ? "Num0" : "Insert",
                Key.NumPad1 => numLockOn ? "Num1" : "End",
                Key.NumPad2 => numLockOn ? "Num2" : "Down",
                Key.NumPad3 => numLockOn ? "Num3" : "PageDown",
                Key.NumPad4 => numLockOn ? "Num4" : "Left",
                Key.NumPad5 => numLockOn ? "Num5" : "Clear",
                Key.NumPad6 => numLockOn ? "Num6" : "Right",
                Key.NumPad7 => numLockOn ? "Num7" : "Home",
                Key.NumPad8 => numLockOn ? "Num8" : "Up",
                Key.NumPad9 => numLockOn ? "Num9" : "PageUp",
                Key.Multiply => "Num*",
                Key.Add => "Num+",
                Key.Subtract => "Num-",
                Key.Divide => "Num/",
                Key.Decimal => numLockOn ? "Num." : "Delete",

                // Default Fallback
                _ => key.ToString()
            };

            if (!parts.Contains(keyStr))
            {
                parts.Add(keyStr);
            }

            return parts.Count > 0 ? string.Join(" + ", parts) : "[None]";
        }
    }
}
