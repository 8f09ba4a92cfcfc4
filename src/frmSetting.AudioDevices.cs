/*
 * Builds and persists the audio-device part of the settings window: microphone and speaker lists,
 * plus the initial values of the other controls. SetupUI copies the clsHelper defaults into the
 * controls. LoadSystemAudioAsync and LoadSpeakerConfigAsync enumerate Windows endpoints through
 * NAudio on a worker thread, then bind the combo boxes on the UI thread. Both loads detach their
 * SelectionChanged handler while they make their own selection, so only a user's pick reaches the
 * user handlers that call SaveValue. The speaker lists are kept index-aligned with
 * clsHelper._speakerDevices, and the combo's selected value is a position in them.
 */
using NAudio.CoreAudioApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using FendaNo.Helper;
using FendaNo.Model;
using static FendaNo.clsHelper;
using ComboBoxItem = FendaNo.Model.ComboBoxItem;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for frmSetting.xaml
    /// </summary>
    public partial class frmSetting : Window
    {
        // One entry per speaker in clsHelper._speakerDevices, at the same index.
        private readonly List<string> _speakerDeviceIds = new List<string>();
        private readonly List<string> _speakerDeviceNames = new List<string>();
        /// <summary>
        /// A false entry makes both speaker-selection paths hand AudioManager a null speaker, even
        /// though the device stays selectable in the combo.
        /// </summary>
        private readonly List<bool> _speakerDeviceIsActive = new List<bool>();
        // Set while the microphone list is swapped for one with a fresh label.
        private bool _suppressMicSelectionSave;

        /// <summary>
        /// Copies every saved default into its control and reads nothing back, so it must run after
        /// the clsHelper defaults are loaded. It also writes some defaults itself: the mode flags,
        /// and the volume clamped to 0–100.
        /// </summary>
        private void SetupUI()
        {
            ExceptionLogger.Log("SetupUI START");
            txtAppVersion.Text = $"Ver.{defaultAppVersion} (27-Nov-26)";
            txtSystemPrompt.Text = defaultSystemPrompt;
            txtWisperRecordingTime.Text = defaultWhisperTemperature.ToString();
            txtGPTRecordingTime.Text = defaultChatCompTemperature.ToString();
            lblWhisperTemp.Text = Convert.ToString(defaultWhisperTemperature);
            lblChatTemp.Text = Convert.ToString(defaultChatCompTemperature);
            if (defaultUserToggle == "System")
            {
                rbContentSystem.IsChecked = true;
            }
            else
            {
                rbContentUser.IsChecked = true;
            }

            btnAPIToggle.Content = defaultwhisperModel;
            tglDevleopermode.IsChecked = defaulttglDeveloperMode;
            ApplyPlanBadge();
            // Splits at the first space only, so a stored "first middle last" gives "first" and
            // "middle last"; a null or blank name leaves both boxes empty.
            string[] nameParts = (defaultUserName ?? string.Empty)
                .Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            txtFirstName.Text = nameParts.Length > 0 ? nameParts[0] : string.Empty;
            txtLastName.Text = nameParts.Length > 1 ? nameParts[1] : string.Empty;
            txtAccountEmail.Text = defaultUserEmail;
            // Only a recognised mode string raises its flag; any other value leaves all three
            // checkboxes and flags as they were, and the flags are applied to the checkboxes again
            // further down.
            string mode = clsHelper.defaultMode;
            switch (mode)
            {
                case "FullOn":
                    chkFullOn.IsChecked = true;
                    defaultFullOn = true;
                    break;
                case "PartiallyOn":
                    chkPartiallyOn.IsChecked = true;
                    defaultPartiallyOn = true;
                    break;
                case "Off":
                    chkOff.IsChecked = true;
                    defaultOff = true;
                    break;
            }
            ExceptionLogger.Log($"DeveloperMode Setup: Mode={clsHelper.defaultMode}, WhisperTemp={defaultWhisperTemperature}, ChatTemp={defaultChatCompTemperature}, DeveloperToggle={defaulttglDeveloperMode}");

            // ----- Hotkey array -----
            // Assign textboxes to hotkey settings
            txtHotkeyStartRecord.Text = hotkeyStartRecord;
            txtHotkeyPauseRecord.Text = hotkeyPauseRecord;
            txtHotkeyRestartRecord.Text = hotkeyRestartRecord;
            txtHotkeyCopyResult.Text = hotkeyCopyResult;
            txtHotkeyCopyOrgText.Text = hotkeyCopyOrgText;
            txtHotkeyCancelAction.Text = hotkeyCancelAction;
            txtHotkeyQuickRecording.Text = hotkeyQuickRecording;
            /* Hook up PreviewKeyUp events for each hotkey box
               This allows pressing a key combination → immediately displays in textbox */
            foreach (var txt in new[]
            {
                        txtHotkeyStartRecord,
                        txtHotkeyPauseRecord,
                        txtHotkeyRestartRecord,
                        txtHotkeyCopyResult,
                        txtHotkeyCopyOrgText,
                        txtHotkeyCancelAction,
                        txtHotkeyQuickRecording
                    })
            {
                /* Attach KeyUp handler for regular keys */
                txt.PreviewKeyUp -= HotkeyTextBox_PreviewKeyUp;
                // Removing before adding keeps each handler attached once even if SetupUI runs
                // more than once on the same window.
                txt.PreviewKeyUp += HotkeyTextBox_PreviewKeyUp;

                /* Attach GotKeyboardFocus & LostKeyboardFocus */
                txt.GotKeyboardFocus -= HotkeyTextBox_GotKeyboardFocus;
                txt.GotKeyboardFocus += HotkeyTextBox_GotKeyboardFocus;

                txt.LostKeyboardFocus -= HotkeyTextBox_LostKeyboardFocus;
                txt.LostKeyboardFocus += HotkeyTextBox_LostKeyboardFocus;
            }

            // Focus the first one so user can start pressing keys immediately
            txtHotkeyStartRecord.Focus();
            // ----- Play Sound (Default Setting) -----
            // Set checkbox and volume controls
            chkPlaySound.IsChecked = defaultRecordStartSound;
            if (defaultRecordStartSound)
            {
                volumeSlider.Visibility = Visibility.Visible;
                VolumePercentage.Visibility = Visibility.Visible;
            }
            else
            {
                volumeSlider.Visibility = Visibility.Collapsed;
                VolumePercentage.Visibility = Visibility.Collapsed;
            }
            // The clamped value is written back to the shared default, so a stored 150 becomes 100
            // for the rest of the session, not only on the slider.
            defaultAudioVolume = Math.Clamp(defaultAudioVolume, 0, 100);
            volumeSlider.Value = defaultAudioVolume;

            // ----- ShowOnTheRight -----
            chkDesktopPin.IsChecked = defaultPinToRight;

            // ----- Auto Paste -----
            chkAutoCopy.IsChecked  = defaultAutoPaste;

            // ----- Show Alert Window -----
            chkShowAlertWindow.IsChecked  = defaultShowAlertWindow;

            // ----- Run the Startup -----
            chkWindowStartup.IsChecked = defaultRunOnStartup && App.IsAutostartEffectivelyEnabled();

            // ----- Input Audio Devices -----
            // Select the saved device from the combo box
            cboAudioDevice.SelectedValue = defaultAudioDevice;

            // ----- Output Audio Device -----
            if (_speakerDeviceIds.Count == 0)
            {
                cboSpeakerConfig.SelectedValue = defaultSpeakerDeviceId;
            }
            else
            {
                // Once the speaker list is loaded, the combo's values are list positions, so the
                // saved id is turned into its index. An id that is not found gives -1, the same
                // value LoadSpeakerConfigAsync uses for System Default.
                int index = _speakerDeviceIds.FindIndex(id => id == defaultSpeakerDeviceId);
                cboSpeakerConfig.SelectedValue = index;
            }
    

            // ----- Time for Clear Recording -----
            txtRecordingTime.Text = defaultClearRecoringTimer.ToString();
            // ----- Informational Text (Label) Below -----
            lblClearTimerRecording.Text = "If you start recording and click the three-dot menu icon within the first "
                + defaultClearRecoringTimer.ToString() + " seconds, "
                + "the recording will clear and the expand menu will open automatically.";
            // ----- Time for Quick Recording Timer -----
            txtQuickRecordingTime.Text = defaultQuickRecoringTimer.ToString();
            // ----- Informational Text (Label) Below -----
            lblQuickRecordingTimer.Text = "Use this timer to delay the start of recording. " +
                "Holding the hotkey for up to " + defaultQuickRecoringTimer.ToString() + " seconds will initiate recording automatically after the configured interval.";

            // ----- Time for Alert Message (Auto Close) -----
            ShowAlertAutoClose();

            // ----- Time for Recording Message (Auto Close) -----
            if (defaultAutoCloseRecordingWindow == 0)
                lblAutoCloseRecordingTitle.Text = "You choose to close the recording message window manually!";
            else
                lblAutoCloseRecordingTitle.Text = "Auto close the recording message window after " + defaultAutoCloseRecordingWindow.ToString() + " seconds.";
            txtRecordingAutoClose.Text = defaultAutoCloseRecordingWindow.ToString();
            // ----- Expressmode Toggle -----
            tglExpressmode.IsChecked = defaultExpressMode;
            // Re-applies the three mode flags, including any not set by the switch above, so the
            // checkboxes end up matching whatever the flags currently hold.
            chkFullOn.IsChecked = defaultFullOn;
            chkPartiallyOn.IsChecked = defaultPartiallyOn;
            chkOff.IsChecked = defaultOff;
            // ----- Show Spelling Suggestions -----
            tglShowSpellingSuggestions.IsChecked = defaultShowSpellingSuggestions;
            // ----- Speech-2-Text Post Processing -----
            grdWsTailDelay.Visibility = brdrWsTailDelaySeparator.Visibility = defaulttglDeveloperMode ? Visibility.Visible : Visibility.Collapsed;
            LoadAudioProcessingOptionsUi();

            lblProfileName.Text = defaultUserName;
            lblProfileMail.Text = defaultUserEmail;
            lblSidebarProfileName.Text = $"Hi, {defaultUserShortName}";
            lblSidebarProfileMail.Text = defaultUserEmail;
            ExceptionLogger.Log($"Profile Setup: UserName={defaultUserName}, Email={defaultUserEmail}");
            // The developer section is shown only when the prompt-level flag allows it, and its
            // inner border also needs the developer toggle; neither is hidden here when the flags
            // are false.
            if (defaultSystemPrmptDeveloperMode)
            {
                grdDeveloperMode.Visibility = Visibility.Visible;
                if (defaulttglDeveloperMode)
                {
                    brdrDeveloperMode.Visibility = Visibility.Visible;
                }
            }
            ExceptionLogger.Log("SetupUI END");
        }

        /// <summary>
        /// A value of 0 means the alert window is closed by hand, so the label switches wording
        /// instead of showing "after 0 seconds".
        /// </summary>
        private void ShowAlertAutoClose()
        {
            if (defaultAutoCloseAlertWindow == 0)
                lblAutoCloseAlertWindow.Text = "You choose to close the alert message window manually!";
            else
                lblAutoCloseAlertWindow.Text = "Auto close the alert message window after " + defaultAutoCloseAlertWindow.ToString() + " seconds.";
            txtAlertAutoClose.Text = defaultAutoCloseAlertWindow.ToString();
        }

        /// <summary>
        /// The alert window's auto-close time changes by one second, never below 0 (close by
        /// hand), and is saved under OtherSettings/AutoCloseAlertWindows.
        /// </summary>
        private void Increase_AlertAutoClose_Click(object sender, RoutedEventArgs e) => SetAlertAutoClose(defaultAutoCloseAlertWindow + 1);

        /// <summary>
        /// From 0 this stays at 0 and still saves, because Math.Max(0, -1) is 0.
        /// </summary>
        private void Decrease_AlertAutoClose_Click(object sender, RoutedEventArgs e) => SetAlertAutoClose(Math.Max(0, defaultAutoCloseAlertWindow - 1));

        /// <summary>
        /// Updates the shared default, the stored setting and the label together, so the three
        /// never drift apart.
        /// </summary>
        private void SetAlertAutoClose(int seconds)
        {
            defaultAutoCloseAlertWindow = seconds;
            SaveValue("OtherSettings", "AutoCloseAlertWindows", seconds);
            ShowAlertAutoClose();
        }

        /// <summary>
        /// Reads the current Windows recording (capture) default and all active microphone device names.
        /// </summary>
        private async Task LoadSystemAudioAsync()
        {
            try
            {
                ExceptionLogger.Log("========== LoadSystemAudio START ==========");

                // Detached so that binding ItemsSource and setting SelectedItem below do not run
                // the save handler; the finally block reattaches it even after an exception.
                cboAudioDevice.SelectionChanged -= cboAudioDevice_SelectionChanged;

                string savedName = defaulAudioDeviceName;
                int savedId = defaultAudioDevice;
                var enumerationTimer = Stopwatch.StartNew();

                // Enumeration runs on a worker thread, and the await returns to the UI thread
                // before any control is touched.
                var (deviceNames, defaultDeviceName) = await Task.Run(EnumerateCaptureEndpoints);

                enumerationTimer.Stop();
                ExceptionLogger.Log($"Windows microphone enumeration completed in {enumerationTimer.ElapsedMilliseconds} ms ({deviceNames.Count} devices)");

                List<ComboBoxItem> comboItems = new List<ComboBoxItem>();
                // The pseudo-entry with Id -100 is always first, so the list is never empty and
                // comboItems[0] is the System Default fallback.
                comboItems.Add(new ComboBoxItem(-100, "System Default")
                {
                    DisplayName = BuildSystemDefaultMicLabel(defaultDeviceName)
                });

                for (int i = 0; i < deviceNames.Count; i++)
                {
                    // Real devices get their 0-based position in this enumeration as Id. That
                    // number can point at a different device after hardware changes, which is why
                    // the name is saved and matched as well.
                    comboItems.Add(new ComboBoxItem(i, deviceNames[i]));
                }

                // Diagnostics only — logged off the UI thread; missing diagnostics must never block mic loading.
                _ = Task.Run(() =>
                {
                    ExceptionLogger.Log("Listing all detected audio devices:");
                    int index = 1;
                    foreach (var item in comboItems)
                    {
                        ExceptionLogger.Log($"Device {index}: Name = {item.Name}, Id = {item.Id}");
                        index++;
                    }
                });

                // ----- BIND dropdown -----
                cboAudioDevice.ItemsSource = comboItems;
                // DisplayName is shown while Id is the selected value, so the System Default label
                // can change without changing what is selected.
                cboAudioDevice.DisplayMemberPath = "DisplayName";
                cboAudioDevice.SelectedValuePath = "Id";
                cboAudioDevice.HorizontalContentAlignment = HorizontalAlignment.Left;

                // If still zero (very unlikely), no more selection needed
                if (comboItems.Count == 0)
                {
                    return;
                }

                // A saved pick is either a non-blank name or a non-negative id; -100 alone, with
                // no name, does not count.
                bool hadSavedPick = !string.IsNullOrWhiteSpace(savedName) || savedId >= 0;
                ComboBoxItem? selectedItem = null;
                string? legacySavedName = null;
                // An id saved with no name is looked up by id in the dictionary that
                // GetWeaveInSetting returns (run on a worker thread) to recover a name; if the id
                // is missing, legacySavedName stays null.
                if (string.IsNullOrWhiteSpace(savedName) && savedId >= 0)
                {
                    var weaveInSnapshot = await Task.Run(() => GetWeaveInSetting());
                    weaveInSnapshot.Item1.TryGetValue(savedId, out legacySavedName);
                }

                // An explicit System Default pick wins over every name match below.
                if (savedName == "System Default" || savedId == -100)
                {
                    selectedItem = comboItems.FirstOrDefault(item => item.Id == -100);
                }

                // Matching order: saved name, then the recovered legacy name, then the current
                // Windows default mic by name, then the System Default entry. Every name step
                // skips the Id -100 entry.
                if (selectedItem == null && !string.IsNullOrWhiteSpace(savedName))
                {
                    selectedItem = comboItems.FirstOrDefault(item => item.Id != -100 && DeviceNamesMatch(item.Name, savedName));
                }

                // Legacy VKCapture-era index IDs should not override a saved device by name.
                if (selectedItem == null && !string.IsNullOrWhiteSpace(legacySavedName))
                {
                    selectedItem = comboItems.FirstOrDefault(item => item.Id != -100 && DeviceNamesMatch(item.Name, legacySavedName));
                }

                if (selectedItem == null && !string.IsNullOrWhiteSpace(defaultDeviceName))
                {
                    selectedItem = comboItems.FirstOrDefault(item => item.Id != -100 && DeviceNamesMatch(item.Name, defaultDeviceName));
                }

                // Only reached when nothing matched; comboItems[0] is the System Default entry.
                if (selectedItem == null)
                {
                    selectedItem = comboItems[0];
                }

                cboAudioDevice.SelectedItem = selectedItem;
                // The shared id is always updated to the visible selection, even when the saved
                // name is kept below.
                defaultAudioDevice = selectedItem.Id;

                // When a saved device is absent and a fallback was chosen, this is false. The
                // saved name is then neither overwritten nor re-saved, so the user's device can
                // match again once it reappears.
                bool userPickedThisDevice =
                    !string.IsNullOrWhiteSpace(savedName) &&
                    (string.Equals(savedName, selectedItem.Name, StringComparison.OrdinalIgnoreCase) ||
                     DeviceNamesMatch(selectedItem.Name, savedName));

                // An id saved without a name gets the chosen device's name written back, which
                // turns an id-only setting into a name-based one.
                bool shouldRebindDefault = string.IsNullOrWhiteSpace(savedName) && savedId >= 0;
                if (userPickedThisDevice || !hadSavedPick || shouldRebindDefault)
                {
                    defaulAudioDeviceName = selectedItem.Name;
                }

                // Persists only on first use or on that id-only rebinding; a normal matching load
                // writes nothing.
                if (!hadSavedPick || shouldRebindDefault)
                {
                    SaveValue("OtherSettings", "DefaultAudioDevice", selectedItem.Id);
                    SaveValue("OtherSettings", "DefaultAudioDeviceName", selectedItem.Name);
                }

                ExceptionLogger.Log($"Selected device: {selectedItem.Name} (ID={selectedItem.Id})");

                ExceptionLogger.Log("========== LoadSystemAudio END ==========");
            }
            catch (Exception ex)
            {
                // Any failure is shown at Debug level and logged. The finally block still
                // reattaches the handler, so later user picks keep saving.
                clsHelper.ShowMessage("An unexpected error occurred while loading the audio device list from system." + ex.Message, MessageDisplayLevel.Debug, 5);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, nameof(LoadSystemAudioAsync),
                     (ex.InnerException?.ToString() ?? ex.Message) + "\n" + "StackTrace:" + "\n" + ex.StackTrace,
                     "An unexpected error occurred while loading the audio device list from system.");
            }
            finally
            {
                // Reattached on every path, including the early return for an empty list.
                cboAudioDevice.SelectionChanged += cboAudioDevice_SelectionChanged;
            }
        }

        // Background thread: only the Windows API calls — no WPF objects — so it is safe off the UI thread.
        private static (List<string> deviceNames, string defaultDeviceName) EnumerateCaptureEndpoints()
        {
            // Opens a fresh COM enumerator per call and returns plain strings, so no NAudio object
            // outlives this method.
            using var enumerator = new MMDeviceEnumerator();
            string defaultDeviceName;
            // Uses the Communications role for capture, which can differ from the Multimedia
            // default; a missing default gives an empty name.
            using (var defaultMic = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, NAudio.CoreAudioApi.Role.Communications))
            {
                defaultDeviceName = defaultMic?.FriendlyName ?? "";
            }

            var deviceNames = new List<string>();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                // Each endpoint is disposed right after its name is read, since only the name is
                // kept.
                using (device)
                {
                    deviceNames.Add(device.FriendlyName);
                }
            }

            return (deviceNames, defaultDeviceName);
        }

        // Gives a label such as "System Default (Microphone Array (Realtek(R) Audio))" when a system default endpoint exists.
        private static string BuildSystemDefaultMicLabel(string defaultDeviceName)
        {
            return !string.IsNullOrWhiteSpace(defaultDeviceName)
                ? $"System Default ({defaultDeviceName})"
                : "System Default";
        }

        /// <summary>
        /// Windows reports the default capture endpoint lazily from its (possibly stale) property
        /// cache, so the "System Default (...)" label can read the value left before a USB
        /// microphone was attached even after the window reopens. Called before the combo drop-down
        /// renders, this re-reads the selected endpoint's fresh FriendlyName off the UI thread and
        /// only replaces the label string — never the item's Name or Id — so a manually chosen
        /// microphone stays selected when its real recording endpoint is the one System Default points at.
        /// </summary>
        private async Task RefreshSystemDefaultMicLabelAsync()
        {
            try
            {
                // The query runs again on a worker thread on every drop-down opening, so changes
                // since the window loaded are seen.
                string freshDeviceName = await Task.Run(() =>
                {
                    using var enumerator = new MMDeviceEnumerator();
                    using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, NAudio.CoreAudioApi.Role.Communications);
                    return defaultDevice?.FriendlyName ?? "";
                });

                // Returns quietly if the list was never bound, for example when the initial load
                // failed before binding.
                if (cboAudioDevice.ItemsSource is not List<ComboBoxItem> items)
                    return;

                int sysDefaultIndex = items.FindIndex(item => item.Id == -100);
                if (sysDefaultIndex < 0)
                    return;

                string newLabel = BuildSystemDefaultMicLabel(freshDeviceName);
                // An unchanged label means no rebinding at all, so most openings leave the combo
                // untouched.
                if (newLabel == items[sysDefaultIndex].DisplayName)
                    return;

                // Only reassign the ItemsSource when the label itself is stale — the common case is a
                // no-op, so the dropdown's current selection is left untouched otherwise.
                var updatedSysDefault = new ComboBoxItem(-100, "System Default") { DisplayName = newLabel };
                // If System Default was selected, the selection moves to the replacement object,
                // because the old instance will no longer be in the list; otherwise the existing
                // device item is kept.
                object? keepSelection = cboAudioDevice.SelectedItem == items[sysDefaultIndex]
                    ? updatedSysDefault
                    : cboAudioDevice.SelectedItem;

                // A new list is bound instead of editing the old one, since assigning the same
                // list instance again would not make the combo re-read its items.
                var updatedItems = new List<ComboBoxItem>(items);
                updatedItems[sysDefaultIndex] = updatedSysDefault;

                // Rebinding and reselecting raise SelectionChanged while the handler is attached;
                // the flag stops that from saving a pick the user did not make.
                _suppressMicSelectionSave = true;
                try
                {
                    cboAudioDevice.ItemsSource = updatedItems;
                    cboAudioDevice.SelectedItem = keepSelection;
                }
                finally
                {
                    _suppressMicSelectionSave = false;
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("RefreshSystemDefaultMicLabelAsync failed", ex, clsHelper.MessageDisplayLevel.Debug);
            }
        }

        /// <summary>
        /// Saves the microphone the user picked; the loads above detach this handler while they
        /// select on their own.
        /// </summary>
        private void cboAudioDevice_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // _isInitializing is the flag LoadSpeakerConfigAsync sets, and a null or non-item
            // selection, seen while ItemsSource is being replaced, is ignored.
            if (_isInitializing || _suppressMicSelectionSave || cboAudioDevice.SelectedItem is not ComboBoxItem item)
                return;
            defaultAudioDevice = item.Id;
            defaulAudioDeviceName = item.Name;
            SaveValue("OtherSettings", "DefaultAudioDevice", item.Id);
            SaveValue("OtherSettings", "DefaultAudioDeviceName", item.Name);
        }

        /// <summary>
        /// Saves the speaker the user picked. The selected value is the position in
        /// _speakerDeviceIds, or -1 for System Default, as in LoadSpeakerConfigAsync.
        /// </summary>
        private void cboSpeakerConfig_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null or non-int selected value, as during rebinding, is ignored.
            if (_isInitializing || cboSpeakerConfig.SelectedValue is not int index)
                return;
            bool systemDefault = index < 0;
            defaultSpeakerDeviceId = systemDefault ? "System Default" : _speakerDeviceIds[index];
            defaultSpeakerDeviceName = systemDefault ? "System Default" : _speakerDeviceNames[index];
            SaveValue("OtherSettings", "DefaultSpeakerDevice", defaultSpeakerDeviceId);
            SaveValue("OtherSettings", "DefaultSpeakerDeviceName", defaultSpeakerDeviceName);
            // The shared device list is indexed by the same position; an inactive device or System
            // Default leaves AudioManager with null.
            AudioManager.SelectedSpeaker = !systemDefault && _speakerDeviceIsActive[index] ? clsHelper._speakerDevices[index] : null;
        }

        private void cboAudioDevice_DropDownOpened(object sender, EventArgs e)
        {
            // Fire-and-forget: the drop-down opens at once, and the label may update a moment
            // later; errors are logged inside the called method.
            _ = RefreshSystemDefaultMicLabelAsync();
        }

        // Renamed/resampled endpoints can report a slightly different FriendlyName across Windows
        // queries, so the saved pick and a freshly enumerated name are matched fuzzily (exact, or
        // equal once punctuation/spacing/case is stripped, or one is a prefix of the other) rather
        // than a strict string equality that reports "saved device is unplugged" on a minor suffix.
        private static bool DeviceNamesMatch(string a, string b)
        {
            // Blank names never match, so an empty saved name cannot select a device.
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                return false;

            if (string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;

            // Keeps only letters and digits in lower case, so "USB Mic (2)" becomes "usbmic2".
            string normalizedA = new string(a.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            string normalizedB = new string(b.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
            if (normalizedA.Length == 0 || normalizedB.Length == 0)
                return false;

            // Substring checks make "usbmic2" and "usbmic" match. A short saved name can match
            // several devices, and the first one in the list wins.
            return normalizedA == normalizedB ||
                   normalizedA.StartsWith(normalizedB) ||
                   normalizedB.StartsWith(normalizedA) ||
                   normalizedA.Contains(normalizedB) ||
                   normalizedB.Contains(normalizedA);
        }

        /// <summary>
        /// Uses the Render flow with the Multimedia role. Any failure, such as no output device,
        /// falls back to the plain "System Default" label.
        /// </summary>
        private static string BuildSystemDefaultSpeakerLabel(MMDeviceEnumerator enumerator)
        {
            try
            {
                using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
                return string.IsNullOrWhiteSpace(defaultDevice?.FriendlyName)
                    ? "System Default"
                    : $"System Default ({defaultDevice.FriendlyName})";
            }
            catch
            {
                return "System Default";
            }
        }

        /// <summary>
        /// Rebuilds the speaker list on every call: it disposes the previous devices, refills the
        /// index-aligned lists from a worker-thread snapshot, then selects and normalises the saved
        /// speaker.
        /// </summary>
        private async Task LoadSpeakerConfigAsync()
        {
            var loadTimer = Stopwatch.StartNew();
            try
            {
                _isInitializing = true;

                cboSpeakerConfig.SelectionChanged -= cboSpeakerConfig_SelectionChanged;

                // The old device objects are disposed before the shared list is cleared; a failing
                // Dispose is ignored so the rest still get released.
                foreach (var old in clsHelper._speakerDevices)
                {
                    try { old?.Dispose(); } catch { }
                }

                clsHelper._speakerDevices.Clear();
                _speakerDeviceIds.Clear();
                _speakerDeviceNames.Clear();
                _speakerDeviceIsActive.Clear();

                string savedDeviceId = clsHelper.defaultSpeakerDeviceId;

                // Background thread: WASAPI enumeration only — no WPF objects, safe off the UI thread.
                var snapshot = await Task.Run(EnumerateSpeakerDevices);

                // All four lists are filled from one snapshot, which keeps position i the same
                // device in each list.
                clsHelper._speakerDevices.AddRange(snapshot.Devices);
                _speakerDeviceIds.AddRange(snapshot.DeviceIds);
                _speakerDeviceNames.AddRange(snapshot.DeviceNames);
                _speakerDeviceIsActive.AddRange(snapshot.DeviceIsActive);

                // Prevent a transient selection event from persisting before the saved value is applied.
                cboSpeakerConfig.SelectedValue = null;
                // DisplayName is shown and Id is the selected value, so selection works by the
                // position-style ids the snapshot puts in its combo items.
                cboSpeakerConfig.ItemsSource = snapshot.ComboItems;
                cboSpeakerConfig.DisplayMemberPath = "DisplayName";
                cboSpeakerConfig.SelectedValuePath = "Id";

                // -1 stands for System Default, both for an explicit saved choice and for a saved
                // id that is no longer present.
                int selectIndex = -1;

                if (savedDeviceId == "System Default")
                {
                    selectIndex = -1;
                }
                else
                {
                    // Ids are compared exactly, so a device only matches if Windows reports the
                    // same endpoint id.
                    selectIndex = _speakerDeviceIds.FindIndex(id => id == savedDeviceId);
                    if (selectIndex < 0)
                        selectIndex = -1;
                }

                // The handler is detached and _isInitializing is set here, so this selection does
                // not go through the user-save path.
                cboSpeakerConfig.SelectedValue = selectIndex;

                // Persist normalized speaker settings.
                if (selectIndex == -1)
                {
                    // A saved speaker that has disappeared is rewritten as System Default in
                    // storage and in the shared fields, so later loads stop searching for it.
                    if (clsHelper.defaultSpeakerDeviceId != "System Default")
                    {
                        clsHelper.SaveValue("OtherSettings", "DefaultSpeakerDevice", "System Default");
                    }

                    if (clsHelper.defaultSpeakerDeviceName != "System Default")
                    {
                        clsHelper.SaveValue("OtherSettings", "DefaultSpeakerDeviceName", "System Default");
                    }

                    clsHelper.defaultSpeakerDeviceId = "System Default";
                    clsHelper.defaultSpeakerDeviceName = "System Default";
                    AudioManager.SelectedSpeaker = null;
                }
                else
                {
                    var selectedId = _speakerDeviceIds[selectIndex];
                    var selectedName = _speakerDeviceNames[selectIndex];

                    // Each value is saved only when it differs, so a load where nothing changed
                    // writes nothing.
                    if (!string.Equals(clsHelper.defaultSpeakerDeviceId, selectedId, StringComparison.Ordinal))
                    {
                        clsHelper.SaveValue("OtherSettings", "DefaultSpeakerDevice", selectedId);
                    }

                    if (!string.Equals(clsHelper.defaultSpeakerDeviceName, selectedName, StringComparison.Ordinal))
                    {
                        clsHelper.SaveValue("OtherSettings", "DefaultSpeakerDeviceName", selectedName);
                    }

                    clsHelper.defaultSpeakerDeviceId = selectedId;
                    clsHelper.defaultSpeakerDeviceName = selectedName;
                    // An inactive saved device stays selected in the combo but gives AudioManager
                    // no speaker.
                    AudioManager.SelectedSpeaker = _speakerDeviceIsActive[selectIndex] ? clsHelper._speakerDevices[selectIndex] : null;
                }

                ExceptionLogger.Log("========== LoadSpeakerConfig END ==========");
            }
            catch (Exception ex)
            {
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel,
                    "LoadSpeakerConfig", ex.Message + "\n" + ex.StackTrace, "Failed to load speaker configuration");
            }
            finally
            {
                // Reattached and the flag cleared on every path, including after an exception, so
                // user picks are saved again afterwards.
                try { cboSpeakerConfig.SelectionChanged += cboSpeakerConfig_SelectionChanged; } catch { }

                // This flag is shared with the microphone handler, so it also stops microphone
                // saves until this load finishes.
                _isInitializing = false;
                loadTimer.Stop();
                ExceptionLogger.Log($"Speaker settings load completed in {loadTimer.ElapsedMilliseconds} ms");
            }
        }
    }
}
