/*
 * Runs the setup wizard's shortcut test, progress display, mic level bars and language picker.
 * RefreshWizardShortcutChips splits the chosen hotkey's text into chips and records each one in
 * _wizardShortcutChipGlowTargets by label. The key handlers keep _wizardTestPressedKeys current
 * and rebuild the set of pressed labels, which ApplyShortcutTestChipGlow compares with those
 * chips. For languages, the catalog is built before detection because detection only picks catalog
 * entries. The chosen list lives in _wizardActiveLanguages, and PersistWizardLanguageSelections
 * saves only the English spelling taken from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Button = System.Windows.Controls.Button;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using CornerRadius = System.Windows.CornerRadius;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using System.Windows.Interop;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using System.Net.Http.Headers;
using System.Text.Json;
using Google.Apis.Services;
using Google.Apis.Upload;
using Microsoft.Win32;
using FendaNo.Helper;
using System.Windows.Automation;
using static FendaNo.clsHelper;
using System.Security.Principal;

namespace FendaNo
{
    public partial class frmSetupWizard : Window
    {
        private void RefreshWizardShortcutChips()
        {
            // Clearing the chips, the glow targets and the cached signature together keeps them in
            // step. Because the signature is reset to null, the next ApplyShortcutTestChipGlow
            // call repaints the new chips even if the set of pressed keys has not changed.
            if (WizardShortcutKeyChipsHost == null) return;
            WizardShortcutKeyChipsHost.Children.Clear();
            _wizardShortcutChipGlowTargets.Clear();
            _lastShortcutGlowSig = null;

            // Update button styles based on selection
            string activeHotkeyName = string.IsNullOrEmpty(clsHelper.wizardTestHotkeyName) ? "QuickRecording" : clsHelper.wizardTestHotkeyName;
            // An empty test hotkey name falls back to QuickRecording, so the mode buttons and the
            // chip text always agree on which mode is active.
            ApplyTestModeButtonStyles(activeHotkeyName);

            // Any name other than StartStopRecord (compared case-insensitively) shows the quick
            // recording text, the same rule ApplyTestModeButtonStyles uses.
            string hotkeyText = string.Equals(activeHotkeyName, "StartStopRecord", StringComparison.OrdinalIgnoreCase)
                ? clsHelper.hotkeyStartRecord
                : clsHelper.hotkeyQuickRecording;

            string raw = hotkeyText?.Trim();
            if (string.IsNullOrEmpty(raw))
                raw = "Ctrl + Shift";

            // The font is looked up once per refresh and shared by every chip and plus sign.
            var poppins = TryFindResource("PoppinsRegular") as System.Windows.Media.FontFamily
                          ?? new System.Windows.Media.FontFamily("Segoe UI");

            // "Ctrl + Shift" becomes ["Ctrl", "Shift"]. Empty pieces such as a trailing "+" are
            // dropped, so no blank chips appear.
            var parts = raw.Split('+').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

            for (int i = 0; i < parts.Count; i++)
            {
                string tokenLabel = parts[i];

                var chip = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 8),
                    // Visual upgrade: glassy/sky theme.
                    Background = new SolidColorBrush(Color.FromArgb(0x63, 0xD8, 0xE8, 0xFF)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(0xAA, 0xB8, 0xD7, 0xFF)),
                    BorderThickness = new Thickness(1),
                    SnapsToDevicePixels = true,
                    VerticalAlignment = VerticalAlignment.Center,
                    Effect = new DropShadowEffect
                    {
                        BlurRadius = 16,
                        ShadowDepth = 0,
                        Opacity = 0.6,
                        Color = Color.FromRgb(0x66, 0xC2, 0xFF)
                    },
                };
                // The chip is keyed by its visible label. This key is what ChipGlowLabelsMatch
                // later compares against the pressed-key labels.
                _wizardShortcutChipGlowTargets[tokenLabel] = chip;

                var chipText = new TextBlock
                {
                    Text = tokenLabel,
                    Foreground = Brushes.White,
                    FontFamily = poppins,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };

                chip.Child = chipText;
                WizardShortcutKeyChipsHost.Children.Add(chip);

                // A plus sign goes only between chips. Three parts give chip, +, chip, +, chip.
                if (i < parts.Count - 1)
                {
                    var plusSign = new TextBlock
                    {
                        Text = "+",
                        Foreground = Brushes.White,
                        FontFamily = poppins,
                        FontSize = 15,
                        FontWeight = FontWeights.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(8, 0, 8, 8),
                        Opacity = 0.95,
                    };
                    WizardShortcutKeyChipsHost.Children.Add(plusSign);
                }
            }
        }

        // ================================================================================
        // TEST MODE SWITCHING
        // ================================================================================

        private void WizardTestMode_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            // The button's Tag carries the hotkey name to test. Clicks from buttons with a missing
            // or empty Tag are ignored.
            if (btn != null && btn.Tag is string tag && !string.IsNullOrEmpty(tag))
            {
                clsHelper.wizardTestHotkeyName = tag;
                RefreshWizardShortcutChips();
            }
        }

        private void ApplyTestModeButtonStyles(string activeHotkeyName)
        {
            if (btnTestQuickMode == null || btnTestNormalMode == null) return;

            // Quick mode is the default: every name except StartStopRecord lights the quick
            // button.
            bool isQuickActive = !string.Equals(activeHotkeyName, "StartStopRecord", StringComparison.OrdinalIgnoreCase);

            // Theme colors
            var activeBg = new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5));
            var inactiveBg = new SolidColorBrush(Colors.Transparent);
            var activeFg = Brushes.White;
            var inactiveFg = new SolidColorBrush(Color.FromArgb(0xCC, 0xB8, 0xD7, 0xFF));

            btnTestQuickMode.Background = isQuickActive ? activeBg : inactiveBg;
            btnTestQuickMode.Foreground = isQuickActive ? activeFg : inactiveFg;

            btnTestNormalMode.Background = isQuickActive ? inactiveBg : activeBg;
            btnTestNormalMode.Foreground = isQuickActive ? inactiveFg : activeFg;
        }

        // ================================================================================
        // PER-TOKEN HOT-KEY TEST — GLOW ONLY ON THE SELECTED MODE'S SHORTCUT CHIPS
        // ================================================================================

        private void Wizard_TestPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // With Alt held, WPF reports the key as Key.System and puts the real key in SystemKey.
            // Unwrapping it lets Alt combinations register as the actual key.
            var wk = e.Key == Key.System ? e.SystemKey : e.Key;
            _wizardTestPressedKeys.Add(wk);
            UpdateLocalShortcutTestGlow();
            // Marking the event handled only on page index 2 stops the test keystrokes from
            // reaching other controls there. Keys are still tracked on other pages.
            if (currentPageIndex == 2) e.Handled = true;
        }

        private void Wizard_TestPreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var wk = e.Key == Key.System ? e.SystemKey : e.Key;
            // Releasing a key removes it so its chip stops glowing. The glow is recomputed on both
            // press and release.
            _wizardTestPressedKeys.Remove(wk);
            UpdateLocalShortcutTestGlow();
            if (currentPageIndex == 2) e.Handled = true;
        }

        private void UpdateLocalShortcutTestGlow()
        {
            // Glow is computed only on page index 2. On other pages the chips keep their last
            // look.
            if (currentPageIndex != 2) return;

            // Determine which hotkey is being tested
            string activeHotkeyName = string.IsNullOrEmpty(clsHelper.wizardTestHotkeyName) ? "QuickRecording" : clsHelper.wizardTestHotkeyName;
            // If the hotkey has no entry in GlobalHotkeys, the method returns and the glow is left
            // unchanged.
            if (!clsHelper.GlobalHotkeys.TryGetValue(activeHotkeyName, out var hotkeyConfig)) return;

            var hs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Item1 holds the modifier flags and Item2 the main key. Only modifiers that belong to
            // the configured hotkey can add a label, so pressing Alt for a Ctrl+Shift hotkey
            // lights nothing.
            ModifierKeys mods = hotkeyConfig.Item1;
            Key mainKey = hotkeyConfig.Item2;

            // Check modifiers
            if (mods.HasFlag(ModifierKeys.Control))
            {
                // Either the left or the right key counts for a modifier. For example, with
                // Ctrl+Shift configured and only LeftCtrl held, the set is {"Ctrl"}, so only the
                // Ctrl chip glows.
                if (_wizardTestPressedKeys.Contains(Key.LeftCtrl) || _wizardTestPressedKeys.Contains(Key.RightCtrl))
                    hs.Add("Ctrl");
            }
            if (mods.HasFlag(ModifierKeys.Shift))
            {
                if (_wizardTestPressedKeys.Contains(Key.LeftShift) || _wizardTestPressedKeys.Contains(Key.RightShift))
                    hs.Add("Shift");
            }
            if (mods.HasFlag(ModifierKeys.Alt))
            {
                if (_wizardTestPressedKeys.Contains(Key.LeftAlt) || _wizardTestPressedKeys.Contains(Key.RightAlt))
                    hs.Add("Alt");
            }
            if (mods.HasFlag(ModifierKeys.Windows))
            {
                if (_wizardTestPressedKeys.Contains(Key.LWin) || _wizardTestPressedKeys.Contains(Key.RWin))
                    hs.Add("Win");
            }

            // Check main key
            if (mainKey != Key.None && _wizardTestPressedKeys.Contains(mainKey))
            {
                // The main key's label is built with no modifiers, so it matches the chip for that
                // key alone. A "[None]" result is skipped.
                string mainDisp = clsHelper.BuildHotkeyText(ModifierKeys.None, mainKey).Trim();
                if (!string.IsNullOrEmpty(mainDisp) && !string.Equals(mainDisp, "[None]", StringComparison.OrdinalIgnoreCase))
                    hs.Add(mainDisp);
            }

            ApplyShortcutTestChipGlow(hs);
        }

        /// <summary>activeLabels — logical tokens same as chip text (BuildHotkeyText-derived WPF hotkey chips).</summary>
        internal void ApplyShortcutTestChipGlow(IReadOnlyCollection<string> activeLabels = null)
        {
            // The labels are normalized into a trimmed, case-insensitively de-duplicated, sorted
            // list. This makes the signature independent of the order keys were pressed.
            var want = (activeLabels ?? Array.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // {"Shift", "Ctrl"} and {"ctrl", "Shift"} both sort to a "Ctrl"/"ctrl" then "Shift"
            // order joined by "|". An empty set gives an empty signature, which still differs from
            // the null that RefreshWizardShortcutChips leaves behind.
            var sig = want.Count == 0 ? string.Empty : string.Join("|", want);
            // Key repeat fires KeyDown again and again with the same keys. Returning early when
            // the signature is unchanged avoids rebuilding brushes and effects on every repeat.
            if (_lastShortcutGlowSig != null && _lastShortcutGlowSig == sig)
                return;
            _lastShortcutGlowSig = sig;

            ExceptionLogger.Log($"[GLOW-DIAG] apply: chips=[{string.Join(",", _wizardShortcutChipGlowTargets.Keys)}] pressed=[{string.Join(",", want)}]", null, MessageDisplayLevel.Debug);
            foreach (var kv in _wizardShortcutChipGlowTargets)
            {
                // A chip glows if any wanted label matches it. Chips that match nothing are
                // switched back to their resting style.
                bool pressed = want.Any(a => ChipGlowLabelsMatch(kv.Key, a));
                ApplyShortcutChipGlowVisual(kv.Value, pressed);
            }
        }

        // Runtime key tokens sometimes differ from the chip label (Windows key is reported as
        // "Windows"/"LWin"/"RWin" while the chip says "Win", and a shortcut saved with a side
        // shows "L Ctrl"/"R Shift" while the token says "Ctrl"/"Shift"). Fold those aliases together.
        private static bool ChipGlowLabelsMatch(string chipLabel, string pressedLabel)
        {
            // Only an uppercase "L " or "R " prefix with a space is removed, so "L Ctrl" compares
            // as "Ctrl". Labels without the prefix pass through unchanged.
            if (chipLabel.StartsWith("L ", StringComparison.Ordinal) || chipLabel.StartsWith("R ", StringComparison.Ordinal))
                chipLabel = chipLabel.Substring(2);
            if (string.Equals(chipLabel, pressedLabel, StringComparison.OrdinalIgnoreCase))
                return true;
            var cmp = StringComparer.OrdinalIgnoreCase;
            // A Win chip also matches "Windows", "LWin" or "RWin". Every other label needs an
            // exact case-insensitive match after the prefix is stripped.
            return cmp.Equals(chipLabel, "Win")
                && (cmp.Equals(pressedLabel, "Windows") || cmp.Equals(pressedLabel, "LWin") || cmp.Equals(pressedLabel, "RWin"));
        }

        private static void ApplyShortcutChipGlowVisual(Border chip, bool pressed)
        {
            if (chip == null) return;
            // The resting style uses the same border, background and shadow values the chip is
            // created with in RefreshWizardShortcutChips. Changes to one must be mirrored in the
            // other.
            if (!pressed)
            {
                chip.BorderThickness = new Thickness(1);
                chip.BorderBrush = new SolidColorBrush(Color.FromArgb(0xAA, 0xB8, 0xD7, 0xFF));
                chip.Background = new SolidColorBrush(Color.FromArgb(0x63, 0xD8, 0xE8, 0xFF));
                chip.Effect = new DropShadowEffect
                {
                    BlurRadius = 16,
                    ShadowDepth = 0,
                    Opacity = 0.6,
                    Color = Color.FromRgb(0x66, 0xC2, 0xFF)
                };
                return;
            }

            // The pressed style uses a thicker, brighter border, a stronger fill, and a wider,
            // more opaque shadow.
            chip.BorderThickness = new Thickness(2);
            chip.BorderBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x92, 0xE0, 0xFF));
            chip.Background = new SolidColorBrush(Color.FromArgb(130, 82, 170, 255));
            chip.Effect = new DropShadowEffect
            {
                BlurRadius = 26,
                ShadowDepth = 0,
                Opacity = 0.92,
                Color = Color.FromRgb(0x4E, 0xDC, 0xFF)
            };
        }

        private void RefreshWizardShortcutPreviewHint()
        {
            // The hint always shows the quick recording hotkey, whichever test mode is selected.
            // It uses the same "Ctrl + Shift" fallback as the chips.
            string hk = clsHelper.hotkeyQuickRecording?.Trim();
            if (string.IsNullOrEmpty(hk))
                hk = "Ctrl + Shift";
            if (txtWizardShortcutHeroHoldHint != null)
                txtWizardShortcutHeroHoldHint.Text = "Hold " + hk + " and start speaking...";
        }

        private void WizardShortcutHeroEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new frmShortcutPicker { Owner = this };
                // Chips and hint are refreshed only when the picker returns true. Cancelling
                // leaves the current display as it is.
                if (dlg.ShowDialog() == true)
                {
                    RefreshWizardShortcutChips();
                    RefreshWizardShortcutPreviewHint();
                }
            }
            catch (Exception ex)
            {
                // A failure in the picker is logged and not rethrown, so the wizard stays open.
                ExceptionLogger.Log("WizardShortcutHeroEdit_Click failed.", ex, MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Answering no opens the same shortcut picker as the edit button.
        /// </summary>
        private void WizardShortcutHeroNo_Click(object sender, RoutedEventArgs e) =>
            WizardShortcutHeroEdit_Click(sender, e);

        /// <summary>
        /// Answering yes moves on the same way as pressing Next, with btnNext passed as the sender.
        /// </summary>
        private void WizardShortcutHeroYes_Click(object sender, RoutedEventArgs e) =>
            Next_Click(btnNext, new RoutedEventArgs());

        // ================================================================================
        // WIZARD PROGRESS (left panel: "3 of 5" + bar segments)
        // ================================================================================

        private void UpdateWizardProgressDisplay()
        {
            // currentPageIndex is zero-based, so index 2 of five pages shows "3 of 5".
            if (txtWizardStepCount != null && pages != null && pages.Length > 0)
                txtWizardStepCount.Text = $"{currentPageIndex + 1} of {pages.Length}";

            // Same blue as primary buttons (#3099F5). Inactive: dark gray (never sky chip tones).
            var activeSeg = new SolidColorBrush(Color.FromRgb(0x30, 0x99, 0xF5));
            var inactiveSeg = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3A));
            // There are five segments, whatever the value of pages.Length. Missing segments are
            // skipped.
            Border[] segs = { WizardProg1, WizardProg2, WizardProg3, WizardProg4, WizardProg5 };
            for (int i = 0; i < segs.Length; i++)
            {
                if (segs[i] == null) continue;
                // Every segment up to and including the current page is filled. At index 2,
                // segments one to three are blue and four and five are gray.
                segs[i].Background = i <= currentPageIndex ? activeSeg : inactiveSeg;
            }
        }

        private void InitializeMicLevelBars()
        {
            if (MicLevelBarsHost == null) return;
            MicLevelBarsHost.Children.Clear();
            var inactiveBar = Color.FromRgb(0x2E, 0x2E, 0x2E);
            // Each bar is stored in _micLevelBorders by index as well as added to the host. That
            // array therefore needs at least MicLevelBarCount slots.
            for (int i = 0; i < MicLevelBarCount; i++)
            {
                var bar = new Border
                {
                    MinHeight = 8,
                    Height = 8,
                    Margin = new Thickness(2, 0, 2, 0),
                    Background = new SolidColorBrush(inactiveBar),
                    CornerRadius = new CornerRadius(4),
                    VerticalAlignment = VerticalAlignment.Bottom,
                };
                _micLevelBorders[i] = bar;
                MicLevelBarsHost.Children.Add(bar);
            }
        }

        // ================================================================================
        // WIZARD LANGUAGE PICKER
        // ================================================================================

        private void BuildWizardLangCatalogIfNeeded()
        {
            // The catalog is filled only once, so calling this again from later page visits is
            // cheap and adds no duplicates.
            if (_wizardLangCatalog.Count > 0) return;
            // "auto" has no flag; RebuildWizardActiveChips trims the leading space this leaves in
            // its chip text.
            _wizardLangCatalog.Add(new WizardLanguageOption("auto", "Auto Detect", ""));
            // Within each base language, catalog order matters: DetectWindowsLanguages falls back
            // to the first listed variant, which is en-US for English.
            _wizardLangCatalog.Add(new WizardLanguageOption("en-US", "English (US)", "🇺🇸"));
            _wizardLangCatalog.Add(new WizardLanguageOption("en-GB", "English (UK)", FlagEmojiFor("GB")));
            _wizardLangCatalog.Add(new WizardLanguageOption("en-AU", "English (Australia)", FlagEmojiFor("AU")));
            _wizardLangCatalog.Add(new WizardLanguageOption("en-CA", "English (Canada)", FlagEmojiFor("CA")));
            _wizardLangCatalog.Add(new WizardLanguageOption("en-IN", "English (India)", FlagEmojiFor("IN")));
            _wizardLangCatalog.Add(new WizardLanguageOption("fr-FR", "French (France)", "🇫🇷"));
            _wizardLangCatalog.Add(new WizardLanguageOption("fr-CA", "French (Canada)", FlagEmojiFor("CA")));
            _wizardLangCatalog.Add(new WizardLanguageOption("de-DE", "German", "🇩🇪"));
            _wizardLangCatalog.Add(new WizardLanguageOption("ja-JP", "Japanese", "🇯🇵"));
            _wizardLangCatalog.Add(new WizardLanguageOption("es-ES", "Spanish (Spain)", "🇪🇸"));
            _wizardLangCatalog.Add(new WizardLanguageOption("es-MX", "Spanish (Mexico)", FlagEmojiFor("MX")));
            _wizardLangCatalog.Add(new WizardLanguageOption("hi-IN", "Hindi (India)", "🇮🇳"));
            _wizardLangCatalog.Add(new WizardLanguageOption("gu-IN", "Gujarati", FlagEmojiFor("IN")));
            _wizardLangCatalog.Add(new WizardLanguageOption("mr-IN", "Marathi", FlagEmojiFor("IN")));
            _wizardLangCatalog.Add(new WizardLanguageOption("ta-IN", "Tamil", FlagEmojiFor("IN")));
            _wizardLangCatalog.Add(new WizardLanguageOption("bn-IN", "Bengali", FlagEmojiFor("IN")));
            _wizardLangCatalog.Add(new WizardLanguageOption("ur-PK", "Urdu", FlagEmojiFor("PK")));
            _wizardLangCatalog.Add(new WizardLanguageOption("ar-SA", "Arabic", "🇸🇦"));
            _wizardLangCatalog.Add(new WizardLanguageOption("zh-CN", "Chinese (Simplified)", "🇨🇳"));
            _wizardLangCatalog.Add(new WizardLanguageOption("pt-BR", "Portuguese (Brazil)", "🇧🇷"));
            _wizardLangCatalog.Add(new WizardLanguageOption("pt-PT", "Portuguese (Portugal)", FlagEmojiFor("PT")));
            _wizardLangCatalog.Add(new WizardLanguageOption("it-IT", "Italian", FlagEmojiFor("IT")));
            _wizardLangCatalog.Add(new WizardLanguageOption("nl-NL", "Dutch", FlagEmojiFor("NL")));
            _wizardLangCatalog.Add(new WizardLanguageOption("ko-KR", "Korean", FlagEmojiFor("KR")));
            _wizardLangCatalog.Add(new WizardLanguageOption("ru-RU", "Russian", FlagEmojiFor("RU")));
            _wizardLangCatalog.Add(new WizardLanguageOption("pl-PL", "Polish", FlagEmojiFor("PL")));
            _wizardLangCatalog.Add(new WizardLanguageOption("tr-TR", "Turkish", FlagEmojiFor("TR")));
        }

        private static string FlagEmojiFor(string region)
        {
            // The method expects two uppercase ASCII letters. Any other length returns an empty
            // flag.
            if (region.Length != 2) return "";
            // Each letter is mapped to its Unicode regional indicator symbol, starting from
            // U+1F1E6 for A. For example, "GB" gives U+1F1EC followed by U+1F1E7, which renders as
            // a flag.
            return char.ConvertFromUtf32(0x1F1E6 + region[0] - 'A') + char.ConvertFromUtf32(0x1F1E6 + region[1] - 'A');
        }

        private void InitializeWizardLanguagesPage()
        {
            BuildWizardLangCatalogIfNeeded();
            // Detection replaces the list each time the page is set up, so earlier picks are
            // discarded.
            _wizardActiveLanguages.Clear();
            _wizardActiveLanguages.AddRange(DetectWindowsLanguages());
            if (_wizardActiveLanguages.Count == 0)
                _wizardActiveLanguages.Add(_wizardLangCatalog.First(l => l.Code == "auto"));

            if (lstWizardLanguages != null)
                lstWizardLanguages.ItemsSource = _wizardFilteredPickList;
            ApplyWizardLanguageFilter();
            RebuildWizardActiveChips();
        }

        // Display language is not the same as dictation language, and a region setting can
        // misleadingly broadcast as the primary preference, so read both signals directly.
        private static string ReadWindowsCountry()
        {
            try
            {
                using var geo = Registry.CurrentUser.OpenSubKey(@"Control Panel\International\Geo");
                // The Geo Name value is used only when it is exactly two letters, after trimming
                // and upper-casing. Anything else falls through to the culture's region.
                string name = (geo?.GetValue("Name") as string ?? "").Trim().ToUpperInvariant();
                if (name.Length == 2) return name;
            }
            catch { }
            // Any exception, such as a culture that RegionInfo rejects, yields an empty country.
            try { return new System.Globalization.RegionInfo(System.Globalization.CultureInfo.CurrentCulture.Name).TwoLetterISORegionName.ToUpperInvariant(); }
            catch { return ""; }
        }

        private static List<string> ReadWindowsLanguageTags()
        {
            var tags = new List<string>();
            try
            {
                using var profile = Registry.CurrentUser.OpenSubKey(@"Control Panel\International\User Profile");
                // The user-profile language list is added first, ahead of the UI and format
                // cultures. This gives it first turn in DetectWindowsLanguages' loop.
                if (profile?.GetValue("Languages") is string[] langs)
                    tags.AddRange(langs.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()));
            }
            catch { }
            try { tags.Add(System.Globalization.CultureInfo.CurrentUICulture.Name); } catch { }
            try { tags.Add(System.Globalization.CultureInfo.CurrentCulture.Name); } catch { }
            // Blank tags are dropped and repeats are removed case-insensitively. A culture that
            // already appears in the profile list adds nothing.
            return tags.Where(t => !string.IsNullOrEmpty(t)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private List<WizardLanguageOption> DetectWindowsLanguages()
        {
            var active = new List<WizardLanguageOption>();
            try
            {
                string country = ReadWindowsCountry();
                var tags = ReadWindowsLanguageTags();

                foreach (var tag in tags)
                {
                    // At most three languages are detected.
                    if (active.Count >= 3) break;
                    string baseLang = tag.Split('-')[0].ToLowerInvariant();
                    // Candidates are catalog codes starting with the base language and a hyphen,
                    // so "auto" never matches. A tag like "zh-Hans-CN" still uses base "zh".
                    var candidates = _wizardLangCatalog.Where(l => l.Code.StartsWith(baseLang + "-", StringComparison.OrdinalIgnoreCase)).ToList();
                    if (candidates.Count == 0) continue;
                    // Only one variant per base language is kept. A later "en-GB" tag is skipped
                    // once any English variant has been chosen.
                    if (active.Any(p => p.Code.StartsWith(baseLang + "-", StringComparison.OrdinalIgnoreCase))) continue;

                    // The region from the Geo setting wins over the tag's own region. For example,
                    // with tags "en-IN" and "fr-FR" and country CA, en-CA and fr-CA are chosen.
                    // Next comes an exact tag match, then the first catalog variant.
                    var match = candidates.FirstOrDefault(l => l.Code.EndsWith("-" + country, StringComparison.OrdinalIgnoreCase))
                                ?? candidates.FirstOrDefault(l => l.Code.Equals(tag, StringComparison.OrdinalIgnoreCase))
                                ?? candidates[0];
                    active.Add(match);
                }
                ExceptionLogger.Log($"[LANG-DETECT] prefs={string.Join(",", tags)} geo={country} -> {(active.Count > 0 ? string.Join(",", active.Select(p => p.Code)) : "auto")}", null, MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[LANG-DETECT] failed, using Auto Detect", ex, MessageDisplayLevel.Info);
                // On any failure the partial result is discarded. The empty list makes
                // InitializeWizardLanguagesPage fall back to Auto Detect.
                active.Clear();
            }
            return active;
        }

        private void ApplyWizardLanguageFilter()
        {
            string q = txtWizardLanguageSearch?.Text?.Trim() ?? "";
            _wizardFilteredPickList.Clear();
            // An empty query lists the whole catalog. Otherwise a case-insensitive substring of
            // the name or code matches, so "in" finds "English (India)", "Hindi (India)" and every
            // "-IN" code.
            foreach (var l in _wizardLangCatalog.Where(l =>
                         string.IsNullOrEmpty(q) || l.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                         l.Code.Contains(q, StringComparison.OrdinalIgnoreCase)))
            {
                _wizardFilteredPickList.Add(l);
            }
        }

        private void txtWizardLanguageSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) =>
            ApplyWizardLanguageFilter();

        private void lstWizardLanguages_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicking with no selection, or on something that is not a language option, does
            // nothing.
            if (lstWizardLanguages?.SelectedItem is not WizardLanguageOption opt) return;
            TryAddWizardActiveLanguage(opt);
        }

        private void TryAddWizardActiveLanguage(WizardLanguageOption opt)
        {
            // A code already chosen is ignored. Once 12 languages are chosen, further picks are
            // refused, including Auto Detect.
            if (_wizardActiveLanguages.Any(a => a.Code == opt.Code)) return;
            if (_wizardActiveLanguages.Count >= 12) return;

            if (opt.Code == "auto")
            {
                // Auto Detect is exclusive: picking it replaces every chosen language.
                _wizardActiveLanguages.Clear();
                _wizardActiveLanguages.Add(opt);
            }
            else
            {
                // Picking a specific language removes Auto Detect, so "auto" never sits beside
                // other codes.
                _wizardActiveLanguages.RemoveAll(a => a.Code == "auto");
                _wizardActiveLanguages.Add(opt);
            }

            RebuildWizardActiveChips();
        }

        /// <summary>Shows the chosen languages as chips (flag and name) above the search box.</summary>
        private void RebuildWizardActiveChips()
        {
            // The whole host is rebuilt from _wizardActiveLanguages each time, so chip order
            // follows the list order.
            WizardActiveLanguagesHost.Children.Clear();
            foreach (var lang in _wizardActiveLanguages)
            {
                WizardActiveLanguagesHost.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 8, 8),
                    Background = new SolidColorBrush(Color.FromArgb(0x63, 0xD8, 0xE8, 0xFF)),
                    Child = new TextBlock { Text = (lang.Flag + " " + lang.DisplayName).Trim(), Foreground = Brushes.White, FontFamily = WizardPoppinsFont },
                });
            }
        }

        /// <summary>
        /// Transcription reads the chosen languages through the realtime prompt's English spelling:
        /// the first chosen variant that setting offers (en-US, en-GB, en-CA, en-AU), else auto.
        /// </summary>
        private void PersistWizardLanguageSelections()
        {
            // Only the first chosen code found in RealtimeSttOptions.SpellingOptions is kept. For
            // example, [fr-FR, en-GB, en-US] saves en-GB if that code is offered. A list with no
            // offered code saves SpellingAuto.
            string spelling = _wizardActiveLanguages.Select(l => l.Code).FirstOrDefault(c => RealtimeSttOptions.SpellingOptions.Contains(c))
                              ?? RealtimeSttOptions.SpellingAuto;
            clsHelper.defaultRealtimeSttEnglishSpelling = spelling;
            // The value is kept in memory on clsHelper and also saved under
            // "SystemPrompt"/"RealtimeSttEnglishSpelling". The full language list is only written
            // to the log.
            clsHelper.SaveValue("SystemPrompt", "RealtimeSttEnglishSpelling", spelling);
            ExceptionLogger.Log($"[LANG-SAVE] {string.Join(",", _wizardActiveLanguages.Select(l => l.Code))} -> English spelling {spelling}", null, MessageDisplayLevel.Info);
        }

        /// <summary>
        /// The resource is looked up on every access, with the same Segoe UI fallback the shortcut
        /// chips use.
        /// </summary>
        private System.Windows.Media.FontFamily WizardPoppinsFont =>
            TryFindResource("PoppinsRegular") as System.Windows.Media.FontFamily ?? new System.Windows.Media.FontFamily("Segoe UI");

    }
}
