/*
 * Backs the Audio Processing page of the settings window. Controls are loaded from clsHelper's
 * static default* values, and each user change is written back to that state, saved through
 * clsHelper.SaveValue (under "SystemPrompt" for the realtime options) and logged through
 * LogRtSetting. Most handlers return at once while _isInitializing is set, so filling the controls
 * from code never triggers a save. Numeric fields are parsed, clamped, written back to their text
 * box and saved only when the value really changed. A confirmed reset reverts every setting
 * through one shared counting tracker, then reloads the page with _isInitializing forced on; the
 * temperature steppers instead push their values to APIHelper asynchronously.
 */
using NAudio.Wave;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Runtime.InteropServices.JavaScript;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FendaNo.Helper;
using FendaNo.Model;
using Color = System.Windows.Media.Color;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;

namespace FendaNo
{
    public partial class frmSetting : System.Windows.Window
    {
        /// <summary>
        /// Makes the CountryChanged subscription happen only once. LoadAudioProcessingOptionsUi
        /// runs again after a reset, and without this flag every reload would add another
        /// RefreshRealtimePromptUi handler and another Closed detach. Once set, it stays true for
        /// the window's lifetime.
        /// </summary>
        private bool _rtCountrySubscribed;
        // Step (ms) of the first-words timeout buttons.
        private const int RT_FIRST_WORD_STEP = 100;

        /// <summary>
        /// Populates the Audio Processing page's controls from the in-memory settings.
        /// One radio per group is checked by its tag; the tag values come from the
        /// normalized setting values.
        /// </summary>
        private void LoadAudioProcessingOptionsUi()
        {
            // Any value other than exactly "FileBase", including null or an unknown string,
            // selects the WebSocket radio.
            if (clsHelper.defaultAudioProcessingMode == "FileBase")
                chkFileBased.IsChecked = true;
            else
                chkWebSocketBased.IsChecked = true;

            tglUseFormattedTranscript.IsChecked = clsHelper.defaultUseFormattedTranscript;
            tglLocalBlankDetectionFile.IsChecked = clsHelper.defaultLocalBlankDetectionFile;
            tglLocalBlankDetectionWs.IsChecked = clsHelper.defaultLocalBlankDetectionWs;

            // The tail delay is shown exactly as stored, with no clamping. The chunk duration
            // below is clamped for display only; its stored value is not rewritten here.
            txtWsTailDelay.Text = clsHelper.defaultWsTailDelayMinMs.ToString();

            // Realtime prompt mode.
            CheckByTag(new RadioButton[] { rbRtPromptDynamic, rbRtPromptManual }, RealtimeSttOptions.NormalizePromptMode(clsHelper.defaultRealtimeSttPromptMode));
            // Whatever the stored prompt mode is, it is normalized before matching, so the checked
            // radio always reflects the canonical value that the handlers save.
            tglRtCountryEnabled.IsChecked = clsHelper.defaultRealtimeSttCountryEnabled;
            // CheckByTag clears every radio whose tag differs. If the normalized spelling matches
            // no tag in this group, all five radios end up unchecked.
            CheckByTag(new RadioButton[] { rbRtSpellAuto, rbRtSpellUS, rbRtSpellGB, rbRtSpellCA, rbRtSpellAU }, RealtimeSttOptions.NormalizeSpelling(clsHelper.defaultRealtimeSttEnglishSpelling));

            // Realtime audio checks (Android-parity + comparison + noise reduction).
            tglRtRawAudio.IsChecked = clsHelper.defaultRealtimeRawAudio;
            tglRtCompareAudio.IsChecked = clsHelper.defaultRealtimeCompareAudio;
            CheckByTag(new RadioButton[] { rbRtNoiseOff, rbRtNoiseNear, rbRtNoiseFar }, RealtimeSttOptions.NormalizeNoiseReduction(clsHelper.defaultRealtimeNoiseReduction));
            // NormalizeSampleRate returns an int, so it is turned back into a string to compare
            // against the radios' string Tags; the radio whose Tag equals that number's text is
            // checked.
            CheckByTag(new RadioButton[] { rbRtRate8, rbRtRate16, rbRtRate24, rbRtRate48 }, RealtimeSttOptions.NormalizeSampleRate(clsHelper.defaultRealtimeSampleRate).ToString());
            txtRtChunkDuration.Text = RealtimeSttOptions.ClampChunkDurationMs(clsHelper.defaultRealtimeChunkDurationMs).ToString();

            // WebSocket connection & retry.
            txtRtFirstWordTimeout.Text = clsHelper.defaultRealtimeFirstWordTimeoutMs.ToString();
            // Sets the retry group's checked, enabled and opacity state from the stored flags, so
            // those four toggles show their dependencies as soon as the page loads.
            RefreshRtRetryUi();

            RefreshRealtimePromptUi();
            ApplyProcessingModeVisibility();
            // CountryChanged is reached through the type rather than this instance, so it can
            // outlive the window. The Closed handler detaches RefreshRealtimePromptUi so that a
            // closed window is no longer refreshed.
            if (!_rtCountrySubscribed)
            {
                _rtCountrySubscribed = true;
                RealtimeSttOptions.CountryChanged += RefreshRealtimePromptUi;
                Closed += (s, e) => RealtimeSttOptions.CountryChanged -= RefreshRealtimePromptUi;
            }
        }

        /// <summary>
        /// Sets IsChecked on every radio in the group: true only where Tag is a string equal to
        /// tag, false everywhere else. A non-string Tag reads as null and matches only a null tag.
        /// Example: tag "dynamic" against the tags "dynamic" and "manual" leaves the first radio
        /// checked and the second unchecked.
        /// </summary>
        private static void CheckByTag(RadioButton[] group, string tag)
        {
            // Setting IsChecked to true from code raises that radio's Checked event, so the
            // group's *_Checked handler runs unless the caller has _isInitializing set.
            foreach (RadioButton rb in group)
                rb.IsChecked = rb.Tag as string == tag;
        }

        /// <summary>
        /// Fills the country label with the *effective* detection state and shows or
        /// hides the options nested under the option it belongs to: the spelling row
        /// only under Country, the dynamic template controls under Dynamic. Toggling
        /// keeps the old select/save logic intact, so disabling hides the spelling
        /// control but leaves its saved value alone for the next enable.
        /// </summary>
        private void RefreshRealtimePromptUi()
        {
            // Returns when the page's named controls don't exist yet, for example if an event
            // fires while the XAML is still being loaded.
            if (pnlRtDynamicOptions == null)
                return;

            // Compares against the normalized mode, so the dynamic panel appears only when
            // normalization yields "dynamic".
            bool dynamic = RealtimeSttOptions.NormalizePromptMode(clsHelper.defaultRealtimeSttPromptMode)
                           == "dynamic";
            pnlRtDynamicOptions.Visibility = dynamic ? Visibility.Visible : Visibility.Collapsed;
            // The spelling row follows the country flag alone and is independent of the prompt
            // mode, matching the rule that either option may be on without the other.
            pnlRtSpelling.Visibility = clsHelper.defaultRealtimeSttCountryEnabled ? Visibility.Visible : Visibility.Collapsed;

            lblRealtimeSttPromptPreview.Text = RealtimeSttOptions.EffectiveSystemPrompt();

            // A Preference of "auto" means spelling follows the detected country. Any other
            // preference adds " (developer override)". Example: Preference "auto" with a null
            // Country gives "Country: Unknown (<source>)." with no suffix on the spelling line.
            var r = RealtimeSttOptions.ResolveEnglish();
            string impliedByCountry = r.Preference == "auto" ? "" : " (developer override)";
            lblRtCountryInfo.Text =
                $"Country: {r.Country ?? "Unknown"} ({r.Source}).\n" +
                $"Effective spelling: {RealtimeSttOptions.SpellingLabel(r.Spelling)}{impliedByCountry}.\n" +
                "Applies to the next recording. IP detection may reflect a VPN.";
        }

        // ---- Realtime prompt / country / spelling toggles ----
        // Mode and country are independent: either may be on, both, or neither.
        // Each change is persisted at once and applies to the next recording.

        private void RtPromptMode_Checked(object sender, RoutedEventArgs e)
        {
            // Checked fires only for the radio becoming checked, so each choice runs this once.
            // The radios being unchecked do not call it.
            if (_isInitializing || sender is not RadioButton rb) return;
            string before = clsHelper.defaultRealtimeSttPromptMode;
            // The tag is normalized before it is stored, so the value saved and logged is always
            // the canonical form that CheckByTag matches on the next load.
            clsHelper.defaultRealtimeSttPromptMode = RealtimeSttOptions.NormalizePromptMode(rb.Tag as string);
            clsHelper.SaveValue("SystemPrompt", "RealtimeSttPromptMode", clsHelper.defaultRealtimeSttPromptMode);
            LogRtSetting("Prompt mode", before, clsHelper.defaultRealtimeSttPromptMode);
            RefreshRealtimePromptUi();
        }

        private void tglRtCountryEnabled_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            bool before = clsHelper.defaultRealtimeSttCountryEnabled;
            // IsChecked is a bool?, and comparing it with true maps both false and null
            // (indeterminate) to false.
            clsHelper.defaultRealtimeSttCountryEnabled = tglRtCountryEnabled.IsChecked == true;
            clsHelper.SaveValue("SystemPrompt", "RealtimeSttCountryEnabled", clsHelper.defaultRealtimeSttCountryEnabled);
            LogRtSetting("Country-based spelling", before, clsHelper.defaultRealtimeSttCountryEnabled);
            RefreshRealtimePromptUi();
        }

        private void RtSpelling_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || sender is not RadioButton rb) return;
            string before = clsHelper.defaultRealtimeSttEnglishSpelling;
            clsHelper.defaultRealtimeSttEnglishSpelling = RealtimeSttOptions.NormalizeSpelling(rb.Tag as string);
            clsHelper.SaveValue("SystemPrompt", "RealtimeSttEnglishSpelling", clsHelper.defaultRealtimeSttEnglishSpelling);
            LogRtSetting("English spelling", before, clsHelper.defaultRealtimeSttEnglishSpelling);
            RefreshRealtimePromptUi();
        }

        private void tglRtRawAudio_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            bool before = clsHelper.defaultRealtimeRawAudio;
            clsHelper.defaultRealtimeRawAudio = tglRtRawAudio.IsChecked == true;
            clsHelper.SaveValue("SystemPrompt", "RealtimeRawAudio", clsHelper.defaultRealtimeRawAudio);
            // No refresh follows this change because no other control on the page depends on the
            // raw-audio flag; the same holds for the compare and noise options.
            LogRtSetting("Raw audio (Android parity)", before, clsHelper.defaultRealtimeRawAudio);
        }

        private void tglRtCompareAudio_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            bool before = clsHelper.defaultRealtimeCompareAudio;
            clsHelper.defaultRealtimeCompareAudio = tglRtCompareAudio.IsChecked == true;
            clsHelper.SaveValue("SystemPrompt", "RealtimeCompareAudio", clsHelper.defaultRealtimeCompareAudio);
            LogRtSetting("Compare raw vs processed", before, clsHelper.defaultRealtimeCompareAudio);
        }

        private void RtNoise_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || sender is not RadioButton rb) return;
            string before = clsHelper.defaultRealtimeNoiseReduction;
            clsHelper.defaultRealtimeNoiseReduction = RealtimeSttOptions.NormalizeNoiseReduction(rb.Tag as string);
            clsHelper.SaveValue("SystemPrompt", "RealtimeNoiseReduction", clsHelper.defaultRealtimeNoiseReduction);
            LogRtSetting("Noise reduction", before, clsHelper.defaultRealtimeNoiseReduction);
        }

        private void RtSampleRate_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing || sender is not RadioButton rb) return;
            int before = clsHelper.defaultRealtimeSampleRate;
            // A tag that doesn't parse passes 0, which leaves the final value to
            // NormalizeSampleRate.
            clsHelper.defaultRealtimeSampleRate = RealtimeSttOptions.NormalizeSampleRate(int.TryParse(rb.Tag as string, out int tagged) ? tagged : 0);
            clsHelper.SaveValue("SystemPrompt", "RealtimeSampleRate", clsHelper.defaultRealtimeSampleRate);
            LogRtSetting("Sample rate (Hz)", before, clsHelper.defaultRealtimeSampleRate);
        }

        /// <summary>
        /// Steps by 10 ms. Clamping happens in CommitRtChunk, so pressing a button at a limit just
        /// rewrites the same text and saves nothing.
        /// </summary>
        private void Decrease_RtChunk_Click(object sender, RoutedEventArgs e) => CommitRtChunk(ParseRtChunk() - 10);
        private void Increase_RtChunk_Click(object sender, RoutedEventArgs e) => CommitRtChunk(ParseRtChunk() + 10);
        private void txtRtChunkDuration_LostFocus(object sender, RoutedEventArgs e) => CommitRtChunk(ParseRtChunk());

        /// <summary>
        /// Unparseable text falls back to the stored value. Example: "abc" with 40 stored commits
        /// 40, the box is reset to "40", and nothing is saved because the value is unchanged.
        /// </summary>
        private int ParseRtChunk() => int.TryParse(txtRtChunkDuration.Text, out int n) ? n : clsHelper.defaultRealtimeChunkDurationMs;

        private void CommitRtChunk(int value)
        {
            // While initializing, even the text rewrite is skipped, which leaves the loaded value
            // exactly as the loader wrote it.
            if (_isInitializing) return;
            int clamped = RealtimeSttOptions.ClampChunkDurationMs(value);
            txtRtChunkDuration.Text = clamped.ToString();
            int before = clsHelper.defaultRealtimeChunkDurationMs;
            // The box is rewritten before this check, so the display is always normalized to the
            // clamped number even when nothing is saved.
            if (clamped == before) return;
            clsHelper.defaultRealtimeChunkDurationMs = clamped;
            clsHelper.SaveValue("SystemPrompt", "RealtimeChunkDurationMs", clamped);
            LogRtSetting("Chunk duration (ms)", before, clamped);
        }

        /// <summary>
        /// Parallel start disables the retry controls. Retry enables the first-words
        /// timeout; keep-previous is available with retry or parallel start, and
        /// let-any-win only with retry and keep-previous both on.
        /// </summary>
        private void RefreshRtRetryUi()
        {
            // Called from the loader and from every retry-group click, so it must tolerate running
            // before the controls exist.
            if (tglRtParallelStart == null) return;
            bool parallel = clsHelper.defaultRealtimeParallelStartEnabled;
            bool retry = clsHelper.defaultRealtimeFirstWordRetryEnabled;
            bool keep = clsHelper.defaultRealtimeKeepRetryConnections;

            tglRtParallelStart.IsChecked = parallel;
            // With parallel start on, the retry toggle shows unchecked and disabled, but the
            // stored retry flag is kept and returns once parallel start is turned off. Example:
            // parallel=true, retry=true, keep=false gives retry unchecked and disabled, the
            // timeout grid disabled, keep unchecked but enabled, and race checked but disabled.
            SetRtToggle(tglRtFirstWordRetry, retry && !parallel, !parallel);
            grdRtFirstWordTimeout.IsEnabled = retry && !parallel;
            grdRtFirstWordTimeout.Opacity = grdRtFirstWordTimeout.IsEnabled ? 1.0 : 0.5;
            SetRtToggle(tglRtKeepRetry, keep, retry || parallel);
            // Race is shown checked whenever parallel start is on, whatever its stored value. It
            // is enabled only when parallel is off and both retry and keep are on.
            SetRtToggle(tglRtRaceRetry, parallel || clsHelper.defaultRealtimeRaceRetryConnections, !parallel && retry && keep);
        }

        /// <summary>
        /// Writes IsChecked from code. These toggles listen to Click, which WPF raises only on user
        /// interaction, so this refresh does not call their handlers again or cause a save.
        /// </summary>
        private static void SetRtToggle(ToggleButton t, bool isChecked, bool enabled)
        {
            t.IsChecked = isChecked;
            t.IsEnabled = enabled;
            t.Opacity = enabled ? 1.0 : 0.5;
        }

        private void tglRtParallelStart_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            bool before = clsHelper.defaultRealtimeParallelStartEnabled;
            clsHelper.defaultRealtimeParallelStartEnabled = tglRtParallelStart.IsChecked == true;
            clsHelper.SaveValue("SystemPrompt", "RealtimeParallelStartEnabled", clsHelper.defaultRealtimeParallelStartEnabled);
            // The log label includes the configured parallel connection count, so the log shows
            // how many connections the setting implies.
            LogRtSetting($"Parallel start ({clsHelper.defaultRealtimeParallelConnectionCount} connections)", before, clsHelper.defaultRealtimeParallelStartEnabled);
            // Each of the four retry-group handlers refreshes the whole group, because every one
            // of these flags changes the checked or enabled state of the others.
            RefreshRtRetryUi();
        }

        private void tglRtFirstWordRetry_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            bool before = clsHelper.defaultRealtimeFirstWordRetryEnabled;
            clsHelper.defaultRealtimeFirstWordRetryEnabled = tglRtFirstWordRetry.IsChecked == true;
            clsHelper.SaveValue("SystemPrompt", "RealtimeFirstWordRetryEnabled", clsHelper.defaultRealtimeFirstWordRetryEnabled);
            LogRtSetting("Retry if slow", before, clsHelper.defaultRealtimeFirstWordRetryEnabled);
            RefreshRtRetryUi();
        }

        private void tglRtKeepRetry_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            bool before = clsHelper.defaultRealtimeKeepRetryConnections;
            clsHelper.defaultRealtimeKeepRetryConnections = tglRtKeepRetry.IsChecked == true;
            clsHelper.SaveValue("SystemPrompt", "RealtimeKeepRetryConnections", clsHelper.defaultRealtimeKeepRetryConnections);
            LogRtSetting("Keep previous connections", before, clsHelper.defaultRealtimeKeepRetryConnections);
            RefreshRtRetryUi();
        }

        private void tglRtRaceRetry_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            bool before = clsHelper.defaultRealtimeRaceRetryConnections;
            clsHelper.defaultRealtimeRaceRetryConnections = tglRtRaceRetry.IsChecked == true;
            clsHelper.SaveValue("SystemPrompt", "RealtimeRaceRetryConnections", clsHelper.defaultRealtimeRaceRetryConnections);
            LogRtSetting("Let any connection win", before, clsHelper.defaultRealtimeRaceRetryConnections);
            RefreshRtRetryUi();
        }

        /// <summary>
        /// Steps by RT_FIRST_WORD_STEP (100 ms) and clamps in CommitRtFirstWord, following the same
        /// parse, clamp, rewrite, save-if-changed pattern as the chunk duration.
        /// </summary>
        private void Decrease_RtFirstWord_Click(object sender, RoutedEventArgs e) => CommitRtFirstWord(ParseRtFirstWord() - RT_FIRST_WORD_STEP);
        private void Increase_RtFirstWord_Click(object sender, RoutedEventArgs e) => CommitRtFirstWord(ParseRtFirstWord() + RT_FIRST_WORD_STEP);
        private void txtRtFirstWordTimeout_LostFocus(object sender, RoutedEventArgs e) => CommitRtFirstWord(ParseRtFirstWord());

        private int ParseRtFirstWord() => int.TryParse(txtRtFirstWordTimeout.Text, out int n) ? n : clsHelper.defaultRealtimeFirstWordTimeoutMs;

        private void CommitRtFirstWord(int value)
        {
            if (_isInitializing) return;
            // This range comes from clsHelper.ClampFirstWordTimeoutMs, not from RealtimeSttOptions
            // as the chunk duration does.
            int clamped = clsHelper.ClampFirstWordTimeoutMs(value);
            txtRtFirstWordTimeout.Text = clamped.ToString();
            int before = clsHelper.defaultRealtimeFirstWordTimeoutMs;
            if (clamped == before) return;
            clsHelper.defaultRealtimeFirstWordTimeoutMs = clamped;
            clsHelper.SaveValue("SystemPrompt", "RealtimeFirstWordTimeoutMs", clamped);
            LogRtSetting("Wait for first words (ms)", before, clamped);
        }

        private void btnResetAudioProcessing_Click(object sender, RoutedEventArgs e)
            => PlayShowAnimation(ResetAudioConfirmOverlay, ResetAudioScaleTransform, ResetAudioTranslateTransform);

        private void btnResetAudioCancel_Click(object sender, RoutedEventArgs e)
            => PlayHideAnimation(ResetAudioConfirmOverlay, ResetAudioScaleTransform, ResetAudioTranslateTransform);

        private void ResetAudioConfirmOverlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // OriginalSource is the overlay itself only when the click lands on the backdrop, not
            // on the dialog it contains, so clicking outside the dialog cancels.
            if (ReferenceEquals(e.OriginalSource, ResetAudioConfirmOverlay))
                btnResetAudioCancel_Click(sender, e);
        }

        private void btnResetAudioConfirm_Click(object sender, RoutedEventArgs e)
        {
            // The hide animation is started first, and the reset then runs synchronously on the UI
            // thread.
            PlayHideAnimation(ResetAudioConfirmOverlay, ResetAudioScaleTransform, ResetAudioTranslateTransform);
            ResetAudioProcessingToDefaults();
        }

        /// <summary>
        /// Restores every setting of the Audio Processing tab to its default, counting
        /// the settings that actually changed, then reloads the tab's controls with
        /// _isInitializing set so their handlers don't save again, and reports the result.
        /// </summary>
        private void ResetAudioProcessingToDefaults()
        {
            // Each Revert call passes the current and default values plus a setter, and the
            // tracker collects how many settings changed.
            var tracker = new XxLogSettingAccountabilityTracker { owner = this };
            // This local function forwards to SaveRtSetting with the tracker passed by ref, so every
            // call adds to the same counter.
            void Revert<T>(string name, string section, T current, T def, Action<T> set) => SaveRtSetting(name, section, current, def, set, ref tracker);

            // The default mode "WebSocketBase" is not "FileBase", so the reload below checks the
            // WebSocket radio.
            Revert("Processing mode", "AudioProcessBase", clsHelper.defaultAudioProcessingMode, "WebSocketBase", v => clsHelper.defaultAudioProcessingMode = v);
            Revert("Prompt mode", "RealtimeSttPromptMode", clsHelper.defaultRealtimeSttPromptMode, "dynamic", v => clsHelper.defaultRealtimeSttPromptMode = v);
            Revert("Country-based spelling", "RealtimeSttCountryEnabled", clsHelper.defaultRealtimeSttCountryEnabled, true, v => clsHelper.defaultRealtimeSttCountryEnabled = v);
            Revert("English spelling", "RealtimeSttEnglishSpelling", clsHelper.defaultRealtimeSttEnglishSpelling, "auto", v => clsHelper.defaultRealtimeSttEnglishSpelling = v);
            Revert("Raw audio (Android parity)", "RealtimeRawAudio", clsHelper.defaultRealtimeRawAudio, false, v => clsHelper.defaultRealtimeRawAudio = v);
            Revert("Compare raw vs processed", "RealtimeCompareAudio", clsHelper.defaultRealtimeCompareAudio, false, v => clsHelper.defaultRealtimeCompareAudio = v);
            Revert("Noise reduction", "RealtimeNoiseReduction", clsHelper.defaultRealtimeNoiseReduction, "disabled", v => clsHelper.defaultRealtimeNoiseReduction = v);
            Revert("Sample rate (Hz)", "RealtimeSampleRate", clsHelper.defaultRealtimeSampleRate, 24000, v => clsHelper.defaultRealtimeSampleRate = v);
            Revert("Chunk duration (ms)", "RealtimeChunkDurationMs", clsHelper.defaultRealtimeChunkDurationMs, 40, v => clsHelper.defaultRealtimeChunkDurationMs = v);
            Revert("Speech tail delay (ms)", "WsTailDelayMinMs", clsHelper.defaultWsTailDelayMinMs, 0, v => clsHelper.defaultWsTailDelayMinMs = v);
            Revert("Fast finalize (ms)", "WsFastFinalizeMs", clsHelper.defaultWsFastFinalizeMs, 0, v => clsHelper.defaultWsFastFinalizeMs = v);
            Revert("Parallel start", "RealtimeParallelStartEnabled", clsHelper.defaultRealtimeParallelStartEnabled, false, v => clsHelper.defaultRealtimeParallelStartEnabled = v);
            Revert("Retry if slow", "RealtimeFirstWordRetryEnabled", clsHelper.defaultRealtimeFirstWordRetryEnabled, true, v => clsHelper.defaultRealtimeFirstWordRetryEnabled = v);
            // This default is the WS_TAIL_MAX constant, not a literal as the other defaults are.
            Revert("Wait for first words (ms)", "RealtimeFirstWordTimeoutMs", clsHelper.defaultRealtimeFirstWordTimeoutMs, WS_TAIL_MAX, v => clsHelper.defaultRealtimeFirstWordTimeoutMs = v);
            Revert("Keep previous connections", "RealtimeKeepRetryConnections", clsHelper.defaultRealtimeKeepRetryConnections, true, v => clsHelper.defaultRealtimeKeepRetryConnections = v);
            Revert("Let any connection win", "RealtimeRaceRetryConnections", clsHelper.defaultRealtimeRaceRetryConnections, false, v => clsHelper.defaultRealtimeRaceRetryConnections = v);
            Revert("Format text (formatted transcript)", "UseFormattedTranscript", clsHelper.defaultUseFormattedTranscript, false, v => clsHelper.defaultUseFormattedTranscript = v);
            Revert("Local blank detection (WebSocket)", "LocalBlankDetectionWs", clsHelper.defaultLocalBlankDetectionWs, false, v => clsHelper.defaultLocalBlankDetectionWs = v);
            Revert("Local blank detection (file mode)", "LocalBlankDetectionFile", clsHelper.defaultLocalBlankDetectionFile, false, v => clsHelper.defaultLocalBlankDetectionFile = v);
            // Read only after every Revert has run, so it counts the whole reset.
            int changed = tracker.changed;

            // Snap the tab back onto the restored in-memory values without saving.
            bool wasInitializing = _isInitializing;
            // The previous flag is saved and restored in finally rather than reset to false. A
            // reset run during initialization therefore keeps the flag on, and an exception from
            // the load cannot leave the page unable to save.
            _isInitializing = true;
            try
            {
                LoadAudioProcessingOptionsUi();
            }
            finally { _isInitializing = wasInitializing; }
            // The count is logged at Info level but shown to the user at Debug level. A count of 0
            // picks the "already at their defaults" text.
            ExceptionLogger.Log($"[RT-SETTING] Reset to default: {changed} setting(s) changed", null, clsHelper.MessageDisplayLevel.Info);
            clsHelper.ShowMessage(changed == 0
                ? "Audio Processing settings are already at their defaults."
                : $"Audio Processing settings reset to default ({changed} changed).", clsHelper.MessageDisplayLevel.Debug);
        }

        /// <summary>
        /// Keeps the three message-display flags exclusive by clearing all three and then setting
        /// the one that matches the sender, along with defaultMode. A sender that is none of the
        /// three leaves every flag false and saves defaultMode unchanged.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;

            // A Checked event can fire while the XAML is still loading, before all three radios
            // are created.
            if (chkFullOn == null || chkPartiallyOn == null || chkOff == null)
                return; // Ensure controls are initialized before use

            if (!(sender is RadioButton checkedRadioButton)) return;

            // Reset all default values to false
            clsHelper.defaultFullOn = false;
            clsHelper.defaultPartiallyOn = false;
            clsHelper.defaultOff = false;

            // Determine which RadioButton is checked and update the corresponding default value
            if (checkedRadioButton == chkFullOn)
            {
                clsHelper.defaultFullOn = true;
                clsHelper.defaultMode = "FullOn";
            }
            else if (checkedRadioButton == chkPartiallyOn)
            {
                clsHelper.defaultPartiallyOn = true;
                clsHelper.defaultMode = "PartiallyOn";
            }
            else if (checkedRadioButton == chkOff)
            {
                clsHelper.defaultOff = true;
                clsHelper.defaultMode = "Off";
            }
            clsHelper.SaveValue("MessageDisplay", "Mode", clsHelper.defaultMode);
        }

        /// <summary>
        /// Clamps typed input to the range 0 to 1 and reformats it to one decimal, with the caret
        /// at the end. Example: "1.5" becomes "1.0", and "abc" becomes "0.0". Setting Text here
        /// raises TextChanged again, but that pass sees already-formatted text, so it settles. This
        /// handler only refreshes the preview and does not send the value to the API.
        /// </summary>
        private void txtWisperRecordingTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializing) return; // Prevent automatic code updates, but allow manual typing

            var textBox = sender as TextBox;
            if (!double.TryParse((sender as TextBox).Text, out double value))
                value = 0; // Default to 0 if invalid

            value = Math.Max(0, Math.Min(1.0, value)); // Ensure bounds
            textBox.Text = value.ToString("0.0");
            textBox.CaretIndex = textBox.Text.Length;
            // The settings log is regenerated first and its text then handed to the colouring
            // step, so these two calls must stay in this order.
            clsHelper.CurrentSettingPrmptLog();
            ApplyPromptJsonColoring(clsHelper.logText);
        }

        private void Decrease_WhisperTemperature_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when the box isn't a number. Otherwise it steps by 0.1 with a floor of
            // 0; for example 0.3 becomes "0.2" after formatting.
            if (double.TryParse(txtWisperRecordingTime.Text, out double value))
            {
                value = Math.Max(0, value - 0.1);
                txtWisperRecordingTime.Text = value.ToString("0.0");
                UpdateWhisperSetting();
            }
        }

        private void Increase_WhisperTemperature_Click(object sender, RoutedEventArgs e)
        {
            if (double.TryParse(txtWisperRecordingTime.Text, out double value))
            {
                value = Math.Min(1.0, value + 0.1);
                txtWisperRecordingTime.Text = value.ToString("0.0");
                UpdateWhisperSetting();
            }
        }

        /// <summary>
        /// Updates the in-memory temperature before the API call, so the local value changes even
        /// if saving fails. Any exception, including one after the await, is caught and logged
        /// here, because an async void method has no caller to receive it.
        /// </summary>
        private async void UpdateWhisperSetting()
        {
            try
            {
                ExceptionLogger.Log("updating the Whisper temprature.");
                // Leaves without saving if either control isn't created yet.
                if (txtWisperRecordingTime == null || lblWhisperTemperature == null) return;
                if (!double.TryParse(txtWisperRecordingTime.Text, out double value))
                    value = 0; // Default to 0 if invalid
                clsHelper.defaultWhisperTemperature = value;
                // The call is awaited on the UI context, so the preview refresh after it runs on
                // the UI thread.
                ResponseModel resModel = await APIHelper.SaveWhisperTemperature(7, value);

                // Log or handle response
                if (resModel != null)
                {
                    clsHelper.CurrentSettingPrmptLog();
                    ApplyPromptJsonColoring(clsHelper.logText);
                }
                else
                {
                    clsHelper.ShowMessage("Response data is null while saving whisper temperature." + resModel?.Message);
                    ExceptionLogger.Log("Response data is null while saving whisper temperature.");
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An Unexpected error occure while change the whisper temprature" + ex.Message);
                ExceptionLogger.Log("An Unexpected error occure while change the whisper temprature");
                ExceptionLogger.LogData(
                     clsHelper.defaultUserId,
                     clsHelper.defaultDeviceType,
                     clsHelper.defaultDeviceModel,
                     "UpdateWhisperSetting",
                    (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                    "An Unexpected error occure while  while change the whisper temprature."
                );
            }

        }

        /// <summary>
        /// Steps the chat-completion temperature down by 0.1 with a floor of 0. Its range is 0 to
        /// 2, wider than the Whisper range of 0 to 1.
        /// </summary>
        private void Decrease_GPTTemperature_Click(object sender, RoutedEventArgs e)
        {
            if (double.TryParse(txtGPTRecordingTime.Text, out double value))
            {
                value = Math.Max(0, value - 0.1);
                txtGPTRecordingTime.Text = value.ToString();
                UpdateGPTSetting();
            }
        }

        private void Increase_GPTTemperature_Click(object sender, RoutedEventArgs e)
        {
            if (double.TryParse(txtGPTRecordingTime.Text, out double value))
            {
                // The ceiling here is 2. Example: 1.95 plus 0.1 becomes 2, shown as "2.0".
                value = Math.Min(2, value + 0.1);
                txtGPTRecordingTime.Text = value.ToString("0.0");
                UpdateGPTSetting();
            }
        }

        /// <summary>
        /// Same clamp and reformat as the Whisper box, but with the range 0 to 2. Example: "2.5"
        /// becomes "2.0". It neither refreshes the preview nor saves the value.
        /// </summary>
        private void txtGPTTemeperature_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInitializing) return; // Prevent automatic code updates, but allow manual typing

            var textBox = sender as TextBox;
            if (!double.TryParse((sender as TextBox).Text, out double value))
                value = 0; // Default to 0 if invalid

            value = Math.Max(0, Math.Min(2, value)); // Ensure bounds
            textBox.Text = value.ToString("0.0");
            textBox.CaretIndex = textBox.Text.Length;

        }

        /// <summary>
        /// Follows the same pattern as UpdateWhisperSetting: store locally, await
        /// APIHelper.SaveChatTemperature, then refresh the preview, or log and show the failure.
        /// </summary>
        private async void UpdateGPTSetting()
        {
            try
            {
                ExceptionLogger.Log("updating the GPT temprature.");
                if (txtGPTRecordingTime == null || lblGPTTemperature == null) return;
                if (!double.TryParse(txtGPTRecordingTime.Text, out double value))
                    value = 0; // Default to 0 if invalid
                clsHelper.defaultChatCompTemperature = value;
                ResponseModel resModel = await APIHelper.SaveChatTemperature(8, value);

                // Log or handle response
                if (resModel != null)
                {
                    clsHelper.CurrentSettingPrmptLog();
                    ApplyPromptJsonColoring(clsHelper.logText);
                }
                else
                {
                    clsHelper.ShowMessage("Response data is null while saving chat completion temperature." + resModel?.Message);
                    ExceptionLogger.Log("Response data is null while saving chat completion temperature..");
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An Unexpected error occure while change the chat completion temprature" + ex.Message);
                ExceptionLogger.Log("An Unexpected error occure while change the chat completion temprature");
                ExceptionLogger.LogData(
                     clsHelper.defaultUserId,
                     clsHelper.defaultDeviceType,
                     clsHelper.defaultDeviceModel,
                     "UpdateGPTSetting",
                    (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                    "An Unexpected error occure while  while change the chat completion temprature."
                );
            }
        }

        /// <summary>
        /// Integer step of 1 with a floor of 0. Non-numeric text leaves everything unchanged;
        /// otherwise UpdateClearTimerSetting runs with the new value.
        /// </summary>
        private void Decrease_RecordingTime_Click(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(txtRecordingTime.Text, out int value))
            {
                value = Math.Max(0, value - 1);
                txtRecordingTime.Text = value.ToString();
                UpdateClearTimerSetting();
            }
        }
    }
}
