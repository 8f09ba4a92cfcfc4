/*
 * Turns global keyboard events into recording actions for the recording window. Hook handlers keep
 * the set of held keys (_currentPressed) and a snapshot of the chord. A chord held long enough is
 * treated as a long press and becomes push-to-talk quick recording, which stops on release. A
 * chord that is tapped and released is matched after an inactivity delay and sent through
 * SafeTriggerAction to HotKeyActionHandler. WebSocket quick-recording start and stop share
 * _sessionTransitionLock so they run one at a time. The file also drives the setup wizard's
 * shortcut-test glow from raw virtual-key codes and tracks network availability in a field shared
 * by three helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FendaNo.Helper;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using WpfWindow = System.Windows.Window;
using static FendaNo.clsHelper;
using System.Net.WebSockets;
using System.Net.Sockets;
using System.Threading;
using System.Net.NetworkInformation;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursor = System.Windows.Input.Cursor;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Size = System.Windows.Size;
using Timer = System.Timers.Timer;
using ToolTip = System.Windows.Controls.ToolTip;
namespace FendaNo
{
    public partial class frmRecord : WpfWindow
    {
        /// <summary>
        /// Maps side-specific Ctrl/Shift/Alt/Win virtual-key codes to one generic code.
        /// </summary>
        /// <param name="vk">
        /// Live hook virtual-key code for a Ctrl/Shift/Alt/Win key (generic or side-specific), otherwise unchanged.
        /// </param>
        private static int NormalizeWizardVk(int vk) => vk switch
        {
            16 or 160 or 161 => 16,
            17 or 162 or 163 => 17,
            18 or 164 or 165 => 18,
            VK_LWIN or VK_RWIN => VK_LWIN,
            _ => vk,
        };

        /// <summary>
        /// Keeps _wizardTestPressedVks, a set of held keys used only by the setup wizard's shortcut
        /// test, and lights the parts of the hotkey under test that are currently held.
        /// </summary>
        private void UpdateWizardShortcutTestGlowFromKeyboard(int vkCode, bool isDown)
        {
            // Left and right variants become one entry, so Left Shift (160) and Right Shift (161)
            // are both stored and looked up as 16.
            var nvk = NormalizeWizardVk(vkCode);

            if (isDown)
            {
                _wizardTestPressedVks.Add(nvk);
            }
            else
            {
                _wizardTestPressedVks.Remove(nvk);
            }

            // The diagnostic line is written only while the wizard is open, so normal typing is
            // not logged on every key.
            if (clsHelper.isSetupWizardOpen)
            {
                ExceptionLogger.Log(
                    $"[GLOW-DIAG] vk={vkCode}->{nvk} down={isDown} page={clsHelper.setupWizardCurrentPageIndex} setOpen={clsHelper.IsSettingOpen} mode={clsHelper.wizardTestHotkeyName} pressed=[{string.Join(",", _wizardTestPressedVks)}]",
                    null, MessageDisplayLevel.Info);
            }

            // The pressed set above is still updated on every page, but the glow is computed only
            // on wizard page index 2 and only while settings are closed.
            if (!clsHelper.isSetupWizardOpen || clsHelper.setupWizardCurrentPageIndex != 2 || clsHelper.IsSettingOpen)
                return;

            // A null or empty test name falls back to QuickRecording, so the test always checks
            // some hotkey.
            var hotkeyKey = string.IsNullOrEmpty(clsHelper.wizardTestHotkeyName)
                ? "QuickRecording"
                : clsHelper.wizardTestHotkeyName;

            // A name with no registered combination logs and stops here, and nothing glows.
            if (!clsHelper.GlobalHotkeys.TryGetValue(hotkeyKey, out var hotkey))
            {
                ExceptionLogger.Log($"[GLOW-DIAG] no GlobalHotkeys entry for '{hotkeyKey}'", null, MessageDisplayLevel.Info);
                return;
            }

            ExceptionLogger.Log(
                $"[GLOW-DIAG] {hotkeyKey} = Mods={hotkey.Mods}, Key={hotkey.Key}",
                null, MessageDisplayLevel.Info);

            var mods = hotkey.Mods;
            var main = hotkey.Key;

            // Which pieces of this combo are physically active right now?
            var ctrlDown = mods.HasFlag(ModifierKeys.Control) && _wizardTestPressedVks.Contains(17);
            // 0x0010 equals 16, the normalized Shift code, so it checks the same entry
            // NormalizeWizardVk stores for either Shift key.
            var shiftDown = mods.HasFlag(ModifierKeys.Shift) && _wizardTestPressedVks.Contains(0x0010);
            var altDown = mods.HasFlag(ModifierKeys.Alt) && _wizardTestPressedVks.Contains(18);
            var winDown = mods.HasFlag(ModifierKeys.Windows) && _wizardTestPressedVks.Contains(VK_LWIN);
            // Modifier-only hotkeys use Key.None, so there is no main key to be held.
            var mainDown = main != System.Windows.Input.Key.None &&
                           _wizardTestPressedVks.Contains(
                               NormalizeWizardVk(KeyInterop.VirtualKeyFromKey(main)));

            // The flags are computed on the hook thread and then applied on the UI thread at Input
            // priority. The wizard's current mode is checked again when the callback runs, because
            // the user may have switched the tested shortcut since it was queued.
            Application.Current?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                // Soft glow lives on the step-3 instruction labels.
                if (frmSetupWizard.TryGetActiveInstance(out var wiz)
                    && wiz.CurrentSetupShortcutModeNameOnOff() == hotkeyKey)
                {
                    ApplyShortcutTestChipGlow(ctrlDown, shiftDown, altDown, winDown, mainDown, main);
                }
            });
        }

        /// <summary>
        /// Shift is not included. Key.System is, because WPF reports keys pressed together with Alt
        /// as Key.System.
        /// </summary>
        private static bool IsCtrlAltWin(System.Windows.Input.Key k) =>
            k == System.Windows.Input.Key.LeftCtrl || k == System.Windows.Input.Key.RightCtrl ||
            k == System.Windows.Input.Key.LeftAlt || k == System.Windows.Input.Key.RightAlt ||
            k == System.Windows.Input.Key.LWin || k == System.Windows.Input.Key.RWin ||
            k == System.Windows.Input.Key.System;

        // Diagnostics for the Ctrl/Alt/Win keys are noisy (every hotkey with any of these keys
        // would spam the log). Only emit those per-key log lines when the relevant keys are
        // involved, OR when this is a long-press / hotkey-match event (low frequency).
        private static bool ShouldLogKeys(IEnumerable<System.Windows.Input.Key> combo, string matched = null)
        {
            // A matched hotkey name always allows logging, because matches and long presses are
            // rare events.
            if (!string.IsNullOrEmpty(matched)) return true;
            // For example, a combo of Ctrl+Space is logged and Shift+A is not. A null combo is
            // never logged.
            return combo != null && combo.Any(IsCtrlAltWin);
        }

        /// <summary>
        /// Returns true when the key is a modifier that some registered hotkey requires, or is one
        /// of that hotkey's main keys. Any single registered hotkey using the key is enough.
        /// </summary>
        private bool IsHotkeyRelevant(System.Windows.Input.Key key)
        {
            // The key is normalized through HotKeyManager first, so it is compared in the same
            // form used for main-key matching.
            key = HotKeyManager.NormalizeKey(key);
            foreach (var (_, (mods, main, _)) in HotKeyManager.RegisteredHotkeys)
            {
                // Each modifier flag is compared against both its left and right key, so Right
                // Ctrl counts for a hotkey that needs Control.
                if ((mods.HasFlag(ModifierKeys.Control) && (key == System.Windows.Input.Key.LeftCtrl || key == System.Windows.Input.Key.RightCtrl)) ||
                    (mods.HasFlag(ModifierKeys.Shift) && (key == System.Windows.Input.Key.LeftShift || key == System.Windows.Input.Key.RightShift)) ||
                    (mods.HasFlag(ModifierKeys.Alt) && (key == System.Windows.Input.Key.LeftAlt || key == System.Windows.Input.Key.RightAlt)) ||
                    (mods.HasFlag(ModifierKeys.Windows) && (key == System.Windows.Input.Key.LWin || key == System.Windows.Input.Key.RWin)))
                    return true;

                // main is a collection, so a hotkey may list more than one main key.
                if (main.Contains(key))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Ends a pending long-press wait, usually because keys were released before the long press
        /// fired. While processing, or during a normal recording, it returns at once and leaves
        /// both the timer and its token in place.
        /// </summary>
        void CancelLongPressTimer()
        {
            if (recordingState == RecordingState.Processing || _isNormalRecording)
            {
                ExceptionLogger.Log("CancelLongPressTimer: Skipping cancel because recording is processing or normal recording active", null, MessageDisplayLevel.Info);
                return;
            }

            // With no timer running there is nothing to cancel, and no release handling is queued.
            if (_longPressCts != null)
            {
                _longPressCts.Cancel();
                _longPressCts.Dispose();
                _longPressCts = null;

                // Queued on the dispatcher, so the check runs after input already in the queue.
                // HandleHotkeyRelease runs only if a long press is still waiting and every key is
                // up at that moment.
                Application.Current.Dispatcher.BeginInvoke(() =>
                {
                    // Only finalize quick recording if all keys are actually released
                    if (_waitingForRelease && _currentPressed.Count == 0)
                    {
                        HandleHotkeyRelease();
                    }
                });
            }
        }

        /// <summary>
        /// Runs when keys are released. It has two paths. After a reported long press, it acts on
        /// the captured combo and stops quick recording. Otherwise it saves the chord for
        /// WaitAndShowLastComboAsync. Both paths clear the action lock.
        /// </summary>
        private void HandleHotkeyRelease()
        {
            // With no wait pending and no quick or normal recording in progress, there is nothing
            // to stop, and the action lock is left as it is.
            if (!_waitingForRelease && quickRecordingState != QuickRecordingState.Recording &&
                recordingState != RecordingState.Recording && !_isNormalRecording)
            {
                return; // nothing to clean up
            }

            ExceptionLogger.Log($"[HandleHotkeyRelease] invoked. waitingForRelease={_waitingForRelease}, longPressReported={_longPressReported}", null, MessageDisplayLevel.Info);

            // Long-press path. The combo captured when the long press was reported is used instead
            // of the current keys, because by now most keys may already be up.
            if (_waitingForRelease && _longPressReported)
            {
                // Use reported combo (snapshot of what triggered during the long-press).
                var combo = HotKeyManager.NormalizeForMatch(_reportedLongPressCombo);
                // The snapshot is normalized before matching so it is compared in the form
                // HotKeyManager uses.
                var matchedOnRelease = HotKeyManager.MatchRegisteredHotKey(combo);
                if (ShouldLogKeys(combo, matchedOnRelease))
                    ExceptionLogger.Log($"[HandleHotkeyRelease] Reported long-press combo: {HotKeyManager.ComboToString(combo)}; Matched='{matchedOnRelease}'", null, MessageDisplayLevel.Info);

                // A QuickRecording match is not triggered again here, because the stop just below
                // ends that session. Any other matching hotkey fires once on release.
                if (matchedOnRelease != null && matchedOnRelease != "QuickRecording")
                {
                    SafeTriggerAction(matchedOnRelease, HotKeyManager.ComboToString(combo));
                }

                // The WebSocket stop is used only when the mode is WebSocketBase and the API
                // toggle is Transcribe. Every other setting uses the standard stop. The WebSocket
                // stop is not awaited, and it returns at once unless quick recording is in the
                // Recording state.
                if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                    WebSocketQuickRecordingStop();
                else
                    QuickRecordingStop();

                // Every chord buffer and the held-key set are cleared, so the next press starts a
                // fresh cycle.
                _waitingForRelease = false;
                _longPressReported = false;
                _reportedLongPressCombo.Clear();
                _lastReleasedCombo.Clear();
                _recentComboSnapshot.Clear();
                _currentPressed.Clear();
            }
            else
            {
                // Not in long-press mode, save last-chord-before-all-released for WaitAndShowLastCombo().
                _lastReleasedCombo = _recentComboSnapshot.ToList();
                // The running snapshot is emptied so the next chord builds from nothing.
                // _lastReleasedCombo keeps its own copy made by ToList.
                _recentComboSnapshot.Clear();
                if (ShouldLogKeys(_lastReleasedCombo))
                    ExceptionLogger.Log("[HandleHotkeyRelease] Last released combo snapshot saved: " + HotKeyManager.ComboToString(_lastReleasedCombo), null, MessageDisplayLevel.Info);

                // Some keys may still be held when one key is released. Recording stops only once
                // the last key is up.
                if (_currentPressed.Count == 0)
                {
                    // All keys released: stop the quick recording if one is running.
                    if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                        WebSocketQuickRecordingStop();
                    else
                        QuickRecordingStop();
                    ExceptionLogger.Log("[HandleHotkeyRelease] No keys pressed — QuickRecordingStop invoked", null, MessageDisplayLevel.Info);
                }
            }

            // Clearing the lock and the last hotkey name allows the same hotkey to fire again on
            // its next press.
            _actionLock = false;
            _lastHandledHotkey = null;
        }

        /// <summary>
        /// Clears every piece of hotkey tracking: chord buffers, flags, the action lock and both
        /// pending timers. Any exception is swallowed, so callers in the stop path can always go
        /// on.
        /// </summary>
        private void ResetHotkeyState()
        {
            try
            {
                // The log line appears only when there was state to clear.
                if (_currentPressed.Count > 0 || _waitingForRelease || _actionLock || _lastHandledHotkey != null)
                {
                    ExceptionLogger.Log("[ResetHotkeyState] Clearing hotkey internal state", null, MessageDisplayLevel.Info);
                }

                // Purge stale keys that the OS hook missed (focus change, alt-tab, missed KeyUp):
                // keep only the keys that are still physically down.
                var physicallyDown = _currentPressed.Where(k => IsPhysicallyKeyDown(k)).ToList();
                // Keys the hook marked as held but which the OS reports as up are dropped. Keys
                // really held stay, so a chord held across the reset still counts.
                _currentPressed.Clear();
                foreach (var live in physicallyDown) _currentPressed.Add(live);
                _lastReleasedCombo.Clear();
                _recentComboSnapshot.Clear();
                _longPressSnapshot.Clear();
                _reportedLongPressCombo.Clear();
                _waitingForRelease = false;
                _actionLock = false;
                _lastHandledHotkey = null;
                _longPressReported = false;
                // Cancelling both tokens stops a pending long-press detection and a pending
                // inactivity match.
                _delayCts?.Cancel(); _delayCts = null;
                _longPressCts?.Cancel(); _longPressCts = null;
            }
            catch { }
        }

        /// <summary>
        /// Starts a long-press cycle for the keys currently held. LongPressTimerAsync runs on its
        /// own and uses the token to tell whether this cycle has been replaced.
        /// </summary>
        private void RestartLongPressTimer()
        {
            // A new keypress starts a fresh long-press cycle: clear any pending wait-for-release state.
            if (_waitingForRelease)
            {
                _waitingForRelease = false;
                _longPressReported = false;
                _reportedLongPressCombo.Clear();
                ExceptionLogger.Log("RestartLongPressTimer: Cleared waiting/reported state before restart", null, MessageDisplayLevel.Info);
            }

            // The previous cycle's token is cancelled and disposed before a new one is made, so
            // only the newest timer can complete.
            _longPressCts?.Cancel();
            _longPressCts?.Dispose();
            _longPressCts = new CancellationTokenSource();

            // At most three held keys are captured as the chord this long press refers to.
            _longPressSnapshot = _currentPressed.Take(3).ToList();
            if (ShouldLogKeys(_longPressSnapshot))
                ExceptionLogger.Log("RestartLongPressTimer: Snapshot taken: " + HotKeyManager.ComboToString(_longPressSnapshot), null, MessageDisplayLevel.Info);

            var token = _longPressCts.Token;
            // Fire-and-forget. Any cancellation or result is handled inside LongPressTimerAsync.
            _ = LongPressTimerAsync(token);
        }

        /// <summary>
        /// Runs a matched hotkey through HotKeyActionHandler at most once until the lock is
        /// cleared. The lock is cleared by HandleHotkeyRelease, ResetHotkeyState, the handler's own
        /// early returns, or the catch below.
        /// </summary>
        private void SafeTriggerAction(string matchedHotkey, string comboText)
        {
            // Only a repeat of the same hotkey is suppressed. A different hotkey passes while the
            // lock is set and takes it over.
            if (_actionLock && _lastHandledHotkey == matchedHotkey)
            {
                ExceptionLogger.Log($"SafeTriggerAction: Duplicate trigger suppressed for '{matchedHotkey}'", null, MessageDisplayLevel.Info);
                return;
            }

            // The lock is set before the handler runs, so a trigger that re-enters during the
            // handler is seen as a duplicate.
            _actionLock = true;
            _lastHandledHotkey = matchedHotkey;
            ExceptionLogger.Log($"SafeTriggerAction: Lock set and invoking action handler for '{matchedHotkey}' (combo: {comboText})", null, MessageDisplayLevel.Info);
            try
            {
                HotKeyActionHandler(matchedHotkey, comboText);
            }
            catch (Exception ex)
            {
                // Safety net — without this, any exception escaping HotKeyActionHandler
                // would leave _actionLock permanently true and every subsequent hotkey would be
                // silently suppressed by the guard above.
                _actionLock = false;
                _lastHandledHotkey = null;
                ExceptionLogger.Log($"SafeTriggerAction: HotKeyActionHandler threw — cleared _actionLock so future hotkeys can fire", ex, MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Carries out a matched hotkey by its registered name. Names not listed in the switch do
        /// nothing after tracking. Paths that ignore a press clear the lock themselves, so the next
        /// press is not suppressed.
        /// </summary>
        private void HotKeyActionHandler(string matchedHotkey, string comboText)
        {
            ExceptionLogger.Log($"\n[HOTKEY-FLOW] ▶ Hotkey triggered: '{matchedHotkey}' (combo: {comboText})", null, MessageDisplayLevel.Info);

            // Track hotkey pressed in Mixpanel (fire-and-forget)
            Mixpanel?.TrackHotkeyPressedAsync(comboText ?? "");

            // During the setup wizard only QuickRecording is allowed.
            if (clsHelper.isSetupWizardOpen && matchedHotkey != "QuickRecording")
            {
                ExceptionLogger.Log($"[Wizard] Hotkey '{matchedHotkey}' blocked during onboarding — only quick recording allowed", null, MessageDisplayLevel.Info);
                _actionLock = false;
                _lastHandledHotkey = null;
                return;
            }

            // The case strings must match the names used as keys in the registered hotkeys.
            switch (matchedHotkey)
            {
                case "StartStopRecord":
                    // While a recording is being processed, this hotkey cancels the work instead
                    // of starting or stopping a recording.
                    if (IsProcessing)
                    {
                        // Hotkey pressed during Processing → escalate to Cancel.
                        HandleProcessingAsCancel(matchedHotkey);
                        _actionLock = false;
                        _lastHandledHotkey = null;
                        return;
                    }
                    // The quick-mic animation is hidden before the normal recording changes state.
                    GridQuickMicAnimation.Visibility = Visibility.Collapsed;
                    StopMicIconAnimation();

                    // Cancel any active quick session before starting a normal recording.
                    if (!_isNormalRecording)
                    {
                        // A quick session counts as active if the quick flag is set, a socket
                        // exists, or a session start task is still stored. Any one of these
                        // triggers a cancel.
                        if (clsHelper._IsQuickRecording || _ws != null || _startSessionTask != null)
                        {
                            WebSocketQuickRecordingCancel();
                        }
                    }

                    _longPressReported = false;   // clear edge before anything else
                    _isPlayPausePressed = false;   // reset play/pause state
                    // This is a toggle. If false, it becomes true and the action starts recording.
                    // If true, it becomes false and the action stops it.
                    _isNormalRecording = !_isNormalRecording;
                    clsHelper._IsQuickRecording = false;
                    quickRecordingState = QuickRecordingState.Idle;
                    NormalRecordingAction("StartStopRecord");

                    // Gates are reset after the action runs, so the state it set up is in place
                    // first.
                    ResetAllRecordingGates("StartStopRecord");
                    break;

                case "PauseRecord":
                    ExceptionLogger.Log("[HotKeyActionHandler] PauseRecord requested", null, MessageDisplayLevel.Info);
                    // Pause applies only to a normal recording. Otherwise the press is dropped and
                    // the lock cleared.
                    if (!_isNormalRecording)
                    {
                        ExceptionLogger.Log($"[Hotkey] 'PauseRecord' ignored — no normal recording active (recordingState={recordingState})", null, MessageDisplayLevel.Info);
                        _actionLock = false;
                        _lastHandledHotkey = null;
                        return;
                    }
                    // Each press flips between pause and resume.
                    _isPlayPausePressed = !_isPlayPausePressed;
                    NormalRecordingAction("PauseRecord");
                    break;

                case "RestartRecord":
                    ExceptionLogger.Log("[HotKeyActionHandler] RestartRecord requested", null, MessageDisplayLevel.Info);
                    _longPressReported = false;   // clear edge before anything else
                    _isPlayPausePressed = false;   // reset play/pause state
                    // A restart forces normal-recording mode on, whatever the mode was before.
                    _isNormalRecording = true;
                    NormalRecordingAction("RestartRecord");
                    break;

                case "CancelAction":
                    ExceptionLogger.Log("[HotKeyActionHandler] CancelAction requested", null, MessageDisplayLevel.Info);
                    _longPressReported = false;   // clear edge before anything else
                    _isNormalRecording = false;
                    _isPlayPausePressed = false;   // reset play/pause state
                    NormalRecordingAction("CancelAction");
                    // After cancelling, all hotkey tracking is reset as well, including held keys
                    // that are no longer physically down.
                    ResetHotkeyState();
                    break;

                case "CopyRefineResult":
                    ExceptionLogger.Log("[HotKeyActionHandler] CopyRefineResult requested", null, MessageDisplayLevel.Info);
                    NormalRecordingAction("CopyRefineResult");
                    break;

                case "CopyOriginalText":
                    ExceptionLogger.Log("[HotKeyActionHandler] CopyOriginalText requested", null, MessageDisplayLevel.Info);
                    NormalRecordingAction("CopyOriginalText");
                    break;

                case "CopyClipboard":
                    ExceptionLogger.Log("[HotKeyActionHandler] CopyClipboard requested", null, MessageDisplayLevel.Info);
                    NormalRecordingAction("CopyClipboard");
                    break;

                case "QuickRecording":
                    ExceptionLogger.Log("[HotKeyActionHandler] QuickRecording requested", null, MessageDisplayLevel.Info);

                    // Same escalation as StartStopRecord: a press during processing becomes a
                    // cancel.
                    if (IsProcessing)
                    {
                        // Hotkey pressed during Processing → escalate to Cancel.
                        HandleProcessingAsCancel(matchedHotkey);
                        _actionLock = false;
                        _lastHandledHotkey = null;
                        return;
                    }

                    // A normal-recording flag with recordingState Idle is treated as stale. It is
                    // cleared, and quick recording goes ahead.
                    if (_isNormalRecording)
                    {
                        // When nothing is actually recording, the gate is stale: clear it and proceed.
                        if (recordingState == RecordingState.Idle)
                        {
                            ExceptionLogger.Log("[HOTKEY-HEAL] _isNormalRecording was set while recordingState=Idle — stale gate cleared so quick recording is not blocked", null, MessageDisplayLevel.Warning);
                            _isNormalRecording = false;
                        }
                        else
                        {
                            ExceptionLogger.Log($"[Hotkey] 'QuickRecording' ignored — normal recording is active (recordingState={recordingState})", null, MessageDisplayLevel.Info);
                            _actionLock = false;
                            _lastHandledHotkey = null;
                            return;
                        }
                    }

                    // Quick recording starts only from a reported long press. A tap of the same
                    // combo reaches here through the inactivity path with _longPressReported false
                    // and is ignored. Only the lock is cleared.
                    if (!_longPressReported) { _actionLock = false; return; }

                    // This mode check matches the one used for stopping, so a session is stopped
                    // the same way it was started.
                    if (clsHelper.defaultAudioProcessingMode == "WebSocketBase" && clsHelper.defaultAPIToggle == "Transcribe")
                    {
                        WebSocketQuickRecordingStart();
                    }
                    else
                    {
                        QuickRecordingStart();
                    }
                    break;
            }
        }

        /// <summary>
        /// Debounce. Each call cancels the previous wait, so the last released chord is matched
        /// only after InactivityDelayMs with no further call.
        /// </summary>
        private void RestartInactivityTimer()
        {
            _delayCts?.Cancel();
            _delayCts = new CancellationTokenSource();
            var token = _delayCts.Token;
            // Fire-and-forget. Cancellation surfaces inside WaitAndShowLastComboAsync and is
            // caught there.
            _ = WaitAndShowLastComboAsync(token);
        }

        /// <summary>
        /// After the delay, the chord saved by HandleHotkeyRelease is matched. A match fires
        /// through SafeTriggerAction, so a repeat of the same hotkey is suppressed until the lock
        /// clears.
        /// </summary>
        private async Task WaitAndShowLastComboAsync(CancellationToken token)
        {
            try
            {
                // A cancelled token makes Task.Delay throw TaskCanceledException, which the catch
                // below absorbs.
                await Task.Delay(InactivityDelayMs, token);
                if (!token.IsCancellationRequested)
                {
                    // An empty snapshot means no chord was saved, so nothing is matched.
                    if (_lastReleasedCombo.Count > 0)
                    {
                        var normalized = HotKeyManager.NormalizeForMatch(_lastReleasedCombo);
                        var matched = HotKeyManager.MatchRegisteredHotKey(normalized);
                        ExceptionLogger.Log($"WaitAndShowLastComboAsync: Last released combo: {HotKeyManager.ComboToString(_lastReleasedCombo)}; Matched='{matched}'", null, MessageDisplayLevel.Info);

                        if (matched != null)
                        {
                            SafeTriggerAction(matched, HotKeyManager.ComboToString(_lastReleasedCombo));
                        }
                    }
                }
            }
            catch (TaskCanceledException) { }
        }
        /// <summary>
        /// Checks if either the left or right Windows key is currently pressed.
        /// </summary>
        private static bool IsWinKeyDown()
        {
            try
            {
                // The high bit (0x8000) of GetAsyncKeyState is set while the key is down, so
                // either Windows key counts. Any failure reads as not pressed.
                return (GetAsyncKeyState(VK_LWIN) & 0x8000) != 0 || (GetAsyncKeyState(VK_RWIN) & 0x8000) != 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Physical key state check via GetAsyncKeyState, independent of the hook's tracked state.
        /// </summary>
        private static bool IsPhysicallyKeyDown(System.Windows.Input.Key key)
        {
            try
            {
                // The WPF key is converted to its Win32 virtual-key code for the OS query. Any
                // failure reads as up, so ResetHotkeyState drops the key.
                int vk = KeyInterop.VirtualKeyFromKey(key);
                return (GetAsyncKeyState(vk) & 0x8000) != 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Centralised handler: pressing a cancel hotkey while the app is in Processing state
        /// escalates the action to CancelAction so the user can stop the operation in flight.
        /// Not applied while the setup wizard is open.
        /// </summary>
        #region [Normal Start - Quickkk Recording handler start/stop]
        private void HandleProcessingAsCancel(string hotkeyName)
        {
            // During the wizard this does nothing, and the callers still clear the lock and
            // return. A press during processing is then simply dropped.
            if (clsHelper.isSetupWizardOpen)
                return;

            // Normal-recording processing and quick-recording processing are checked separately.
            // When both are Processing, CancelAction is sent twice.
            if (recordingState == RecordingState.Processing)
            {
                ExceptionLogger.Log($"[Hotkey] '{hotkeyName}' pressed during Processing → treating as CancelAction", null, MessageDisplayLevel.Warning);
                NormalRecordingAction("CancelAction");
            }
            if (quickRecordingState == QuickRecordingState.Processing)
            {
                ExceptionLogger.Log($"[Hotkey] '{hotkeyName}' pressed during Processing → treating as CancelAction", null, MessageDisplayLevel.Warning);
                NormalRecordingAction("CancelAction");
            }
        }
        #endregion

        #region[QuickRecording WebSocket]        
        /// <summary>
        /// Starts a WebSocket quick recording. It is async void, so callers cannot await it.
        /// _sessionTransitionLock keeps a start from overlapping a stop. It is released once, in
        /// the finally block, on every exit path.
        /// </summary>
        private async void WebSocketQuickRecordingStart()
        {
            // Transition gate: a concurrent start/stop would corrupt state.
            // If another transition holds the gate, this press is dropped.
            if (!await _sessionTransitionLock.WaitAsync(TimeSpan.FromMilliseconds(50)))
            {
                // The gate is waited on for only 50 ms. A press arriving while a stop still holds
                // the gate is dropped, and a tooltip explains why.
                ExceptionLogger.Log("[WS-QR] START dropped — another transition in progress", null, MessageDisplayLevel.Warning);
                try { ShowTooltip("Still finishing the last recording", GridQuickRecMic, 2); } catch { }
                return;
            }
            try
            {
                // STEP 1: START RECORDING (when hotkey pressed)
                ExceptionLogger.Log("\n" +
                    "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                    "[WS-FLOW] ▶ STEP 1: START RECORDING (hotkey pressed)\n" +
                    "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━", null, MessageDisplayLevel.Info);

                // The shared start checks can refuse the start. Returning here still runs the
                // finally, which releases the gate.
                if (!QuickRecordingCommonStart())
                {
                    ExceptionLogger.Log("[WS-QR] Common start rejected", null, MessageDisplayLevel.Warning);
                    return;                   // gate releases once, top-level finally
                }

                UpdateQuickRecordingUI(QuickRecordingState.Recording);

                // The session task is stored, not awaited, so the UI shows Recording at once.
                // StartStopRecord uses this field to detect a session still starting.
                _startSessionTask = StartWebSocketSessionAsync();

                // The maximum-duration timer starts together with the session. The stop paths turn
                // it off.
                StartMaxDurationTimer();   // [WS-FLOW] hard cap from start

                // Start confirmation toast while the quick-mic animation is visible.
                if (GridQuickMicAnimation.Visibility == Visibility.Visible && ShouldShowQuickRecStartToast())
                    ShowTooltip("Recording started", GridQuickMicAnimation, 2);

                ExceptionLogger.Log("[WS-QR] ✅ Start completed", null, MessageDisplayLevel.Info);
            }
            catch (Exception exInit)
            {
                ExceptionLogger.Log("[WS-QR] ❌ START FAILED", exInit, MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId,
                        clsHelper.defaultDeviceType,
                        clsHelper.defaultDeviceModel,
                        "WebSocketQuickRecordingStart",
                        $"{exInit.InnerException?.ToString() ?? exInit.Message}\nStackTrace:\n{exInit.StackTrace}",
                        "Error during OnClosed cleanup");

                // Not awaited. The stop first waits on the transition gate, which this method
                // still holds until its finally releases it, so the cleanup runs after the start
                // has unwound.
                WebSocketQuickRecordingStop();
                return;
            }
            finally
            {
                // This release is the only one for the gate taken at the top of the method.
                _sessionTransitionLock.Release();
            }
        }


        /// <summary>
        /// Stops a WebSocket quick recording. It waits on the gate without a timeout, so a stop is
        /// never dropped the way a start can be.
        /// </summary>
        private async Task WebSocketQuickRecordingStop()
        {
            // A quick check before taking the gate. It makes repeated release events cheap and
            // avoids waiting when nothing is recording.
            if (quickRecordingState != QuickRecordingState.Recording)
            {
                return; // Already cleaned up or never started
            }

            // STEP 6: STOP RECORDING (when hotkey is released)
            ExceptionLogger.Log("\n" +
                "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n" +
                "[WS-FLOW] ⏹ STEP 6: STOP RECORDING (hotkey released)\n" +
                "━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━", null, MessageDisplayLevel.Info);

            // The wait has no timeout, so a stop can queue behind an unfinished start.
            await _sessionTransitionLock.WaitAsync();
            try
            {
                StopMaxDurationTimer();   // [WS-FLOW] cap: user stop wins
                // The state is read again under the gate, because another transition may have
                // changed it while this call waited.
                bool b = quickRecordingState == QuickRecordingState.Recording;
                if (b)
                {
                    UpdateQuickRecordingUI(QuickRecordingState.Processing);
                    // Wizard live shortcut preview — mirror Quick Recording Processing.
                    if (clsHelper.isSetupWizardOpen && clsHelper.setupWizardCurrentPageIndex == 3)
                        frmSetupWizard.SetShortcutPreviewProcessing();
                    // The stop sound plays only when the record-start sound setting is on.
                    if (clsHelper.defaultRecordStartSound)
                    {
                        AudioManager.Play("stop");
                    }
                    // The on-screen timer is stopped and cleared, and its offset set to zero, so
                    // the next recording counts from 00:00.
                    timer?.Stop();
                    stopwatch?.Stop();
                    stopwatch?.Reset();
                    elapsedOffset = TimeSpan.Zero;
                    lblTimer.Text = "00:00";
                }
                if (b)
                {
                    // Hotkey tracking is reset before the shared stop, which also resets it and
                    // then finishes the WebSocket flow.
                    ResetHotkeyState();
                    await StopRecordingCommonAsync(true);
                }
            }
            finally
            {
                _sessionTransitionLock.Release();
            }
        }

        #endregion
        #region[Common Stop]

        /// <summary>
        /// Common stop: stops the max-duration timer, resets the hotkey state and finishes
        /// the WebSocket recording. Duplicate calls are ignored while a stop is in progress.
        /// </summary>
        async Task StopRecordingCommonAsync(bool isQuickMode = false)
        {
            // Failures are logged and not rethrown, so the caller's finally still releases the
            // transition gate.
            try
            {
                ExceptionLogger.Log($"[StopCommon] Entering (isQuickMode={isQuickMode})", null, MessageDisplayLevel.Info);
                // The cap timer is stopped before the duplicate check, so even a call turned away
                // below still stops it.
                StopMaxDurationTimer();   // [WS-FLOW] cap: user stop wins
                // Prevent duplicate calls
                if (_isStopping)
                {
                    ExceptionLogger.Log("[StopCommon] Already stopping - returning", null, MessageDisplayLevel.Warning);
                    return;
                }

                // The flag is set before the awaited work, so a call arriving during
                // StopWebSocketFlow sees it.
                _isStopping = true;
                // Reset hotkey state
                ResetHotkeyState();

                // Finish WebSocket quick recording
                await StopWebSocketFlow(isQuickMode);

                ExceptionLogger.Log("[StopCommon] Completed successfully", null, MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[StopRecordingCommonAsync]❌ FAILED", ex, MessageDisplayLevel.Error);
            }
            finally
            {
                _isStopping = false;
            }
        }
        #endregion
        /// <summary>
        /// Tracks network availability changes. When the network returns, it signals
        /// _networkRestoredSignal to wake the reconnect logic.
        /// </summary>
        private void SubscribeNetworkChange()
        {
            try
            {
                // Only one handler is attached. Later calls return while one is in place.
                if (_networkChangeHandler != null) return;
                // The starting state is recorded, so the first event is compared against the real
                // current value.
                _lastKnownNetworkConnected = NetworkInterface.GetIsNetworkAvailable();
                // Only transitions are acted on. Up after down releases the signal, down after up
                // is logged, and repeats of the same state do nothing. _lastKnownNetworkConnected
                // is also written by IsNetworkUpFast and CheckNetworkConnectedAsync, so each event
                // is compared with whichever wrote last.
                _networkChangeHandler = (s, e) =>
                {
                    bool nowConnected = NetworkInterface.GetIsNetworkAvailable();
                    bool wasConnected = _lastKnownNetworkConnected;
                    _lastKnownNetworkConnected = nowConnected;
                    if (nowConnected && !wasConnected)
                    {
                        ExceptionLogger.Log("[WS-NET] Network restored — waking reconnect supervisor", null, MessageDisplayLevel.Info);
                        // Exceptions from Release are swallowed so they cannot escape the event
                        // handler.
                        try { _networkRestoredSignal.Release(); } catch { }
                    }
                    else if (!nowConnected && wasConnected)
                    {
                        ExceptionLogger.Log("[WS-NET] Network lost", null, MessageDisplayLevel.Warning);
                    }
                };
                // The handler is kept in a field so UnsubscribeNetworkChange can detach this same
                // delegate.
                NetworkChange.NetworkAddressChanged += _networkChangeHandler;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("SubscribeNetworkChange failed", ex, MessageDisplayLevel.Warning);
            }
        }

        private void UnsubscribeNetworkChange()
        {
            try
            {
                // Without an attached handler there is nothing to remove, so calling it again does
                // nothing.
                if (_networkChangeHandler == null) return;
                NetworkChange.NetworkAddressChanged -= _networkChangeHandler;
                _networkChangeHandler = null;
            }
            catch { }
        }

        /// <summary>
        /// A quick local check of whether any network interface is up, without contacting the
        /// internet.
        /// </summary>
        private bool IsNetworkUpFast()
        {
            bool up;
            // A failing check counts as connected, so an error here does not block a recording.
            try { up = NetworkInterface.GetIsNetworkAvailable(); }
            catch { up = true; }   // assume up
            // The result updates the shared last-known state that the network-change handler
            // compares against.
            _lastKnownNetworkConnected = up;
            return up;
        }

        // Full internet probe; updates the last known network state.
        private async Task<bool> CheckNetworkConnectedAsync()
        {
            bool ok;
            // Unlike IsNetworkUpFast, a failing probe counts as disconnected.
            try { ok = await InternetChecker.IsInternetWorkingAsync(); }
            catch { ok = false; }
            // The probe result replaces the last-known state, so a later network event is judged
            // against it.
            _lastKnownNetworkConnected = ok;
            return ok;
        }
    }
}
