/*
 * Records global hotkeys typed into the settings window's hotkey boxes, and saves the window's
 * other options. Each box's key-down handler passes its box, its action name and the clsHelper
 * string field holding that action's text to CaptureHotkey. CaptureHotkey adds the Windows-key
 * state read from the OS and hands off to ApplyHotkeyCapture. That method refuses Windows without
 * Ctrl or Alt, chords over three keys, bare single keys, and reserved or already-assigned
 * combinations. On success it shows the text, updates clsHelper.GlobalHotkeys and
 * GlobalHotkeySides, re-registers the hotkey through frmRecord.HotKeyManager and writes the INI,
 * while a refusal calls RestoreOldHotkey to go back to the snapshot BeginHotkeyChord takes on
 * focus and after each full modifier release. The remaining handlers copy checkbox, slider and
 * toggle values into clsHelper fields and store them with SaveValue or through APIHelper.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FendaNo.Helper;
using static Google.Apis.Requests.BatchRequest;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace FendaNo
{
    public partial class frmSetting : Window
    {
        /// <summary>
        /// Win32 virtual-key codes for the left and right Windows keys, passed to GetAsyncKeyState.
        /// </summary>
        private const int VK_LWIN = 0x5B;
        private const int VK_RWIN = 0x5C;

        /// <summary>
        /// Reads the live OS key state; the high bit (0x8000) of the result is set while the key is
        /// down, which is how IsWindowsKeyPressed uses it.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        // Widest chord seen since all keys were last released.
        private int _captureMaxChordWidth;
        // A lone Windows key waits here for Ctrl or Alt; the warning shows once every key is up.
        private string _pendingHotkeyWarning;
        /// <summary>
        /// Box and action name the pending Windows warning belongs to, so the key-up handler
        /// restores that box when it finally shows the warning; all three pending fields are set
        /// and cleared together.
        /// </summary>
        private TextBox _pendingHotkeyTextBox;
        private string _pendingHotkeyName;

        /// <summary>
        /// Each hotkey box pairs with a fixed action name, the key into GlobalHotkeys,
        /// GlobalHotkeySides and the INI, and passes by ref the clsHelper field that keeps that
        /// action's display text.
        /// </summary>
        private void txtHotkeyStartRecord_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureHotkey(e, txtHotkeyStartRecord, "StartStopRecord", ref clsHelper.hotkeyStartRecord);
        private void txtHotkeyPauseRecord_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureHotkey(e, txtHotkeyPauseRecord, "PauseRecord", ref clsHelper.hotkeyPauseRecord);
        private void txtHotkeyRestartRecord_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureHotkey(e, txtHotkeyRestartRecord, "RestartRecord", ref clsHelper.hotkeyRestartRecord);
        private void txtHotkeyCopyResult_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureHotkey(e, txtHotkeyCopyResult, "CopyRefineResult", ref clsHelper.hotkeyCopyResult);
        private void txtHotkeyCopyOrgText_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureHotkey(e, txtHotkeyCopyOrgText, "CopyOriginalText", ref clsHelper.hotkeyCopyOrgText);
        private void txtHotkeyCancelAction_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureHotkey(e, txtHotkeyCancelAction, "CancelAction", ref clsHelper.hotkeyCancelAction);
        private void txtHotkeyQuickRecording_PreviewKeyDown(object sender, KeyEventArgs e) => CaptureHotkey(e, txtHotkeyQuickRecording, "QuickRecording", ref clsHelper.hotkeyQuickRecording);

        /// <summary>
        /// Each clear button passes CancelHotkey the same box, name and field that its key-down
        /// handler uses.
        /// </summary>
        private void btnStartRecordCancel_Click(object sender, RoutedEventArgs e) => CancelHotkey(txtHotkeyStartRecord, "StartStopRecord", ref clsHelper.hotkeyStartRecord);
        private void btnPauseRecordCancel_Click(object sender, RoutedEventArgs e) => CancelHotkey(txtHotkeyPauseRecord, "PauseRecord", ref clsHelper.hotkeyPauseRecord);
        private void btnPauseRestartRecord_Click(object sender, RoutedEventArgs e) => CancelHotkey(txtHotkeyRestartRecord, "RestartRecord", ref clsHelper.hotkeyRestartRecord);
        private void btnCopyResultCancel_Click(object sender, RoutedEventArgs e) => CancelHotkey(txtHotkeyCopyResult, "CopyRefineResult", ref clsHelper.hotkeyCopyResult);
        private void btnCopyOrgTextCancel_Click(object sender, RoutedEventArgs e) => CancelHotkey(txtHotkeyCopyOrgText, "CopyOriginalText", ref clsHelper.hotkeyCopyOrgText);
        private void btnCancelActionCancel_Click(object sender, RoutedEventArgs e) => CancelHotkey(txtHotkeyCancelAction, "CancelAction", ref clsHelper.hotkeyCancelAction);
        private void btnQuickRecording_Click(object sender, RoutedEventArgs e) => CancelHotkey(txtHotkeyQuickRecording, "QuickRecording", ref clsHelper.hotkeyQuickRecording);

        /// <summary>
        /// Every key pressed in a hotkey box goes to the capture, none into the text. Alt chords
        /// arrive as Key.System, and the Windows key is read from the OS.
        /// </summary>
        private void CaptureHotkey(KeyEventArgs e, TextBox targetTextBox, string hotkeyName, ref string hotkeyVariable)
        {
            // Marking the event handled keeps the key out of the box's text and stops its normal
            // handling.
            e.Handled = true;
            // Keyboard.Modifiers supplies Ctrl, Alt and Shift; the Windows flag is ORed in
            // whenever GetAsyncKeyState reports either Windows key down.
            ModifierKeys mods = Keyboard.Modifiers | (IsWindowsKeyPressed() ? ModifierKeys.Windows : ModifierKeys.None);
            // Keyboard.IsKeyDown is passed as the key-state probe that ApplyHotkeyCapture uses for
            // its right-Alt test and its left/right side checks.
            ApplyHotkeyCapture(targetTextBox, hotkeyName, ref hotkeyVariable,
                e.Key == Key.System ? e.SystemKey : e.Key, e.IsRepeat, mods, Keyboard.IsKeyDown);
        }

        /// <summary>
        /// Once every key is up the chord is over: a Windows key left without Ctrl or Alt shows
        /// its warning and the old hotkey comes back, and the hotkeys as they now stand become
        /// the ones a refused chord restores.
        /// </summary>
        private void HotkeyTextBox_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            e.Handled = true;
            // While any modifier or Windows key is still held the chord continues, so releasing
            // Ctrl from a held Ctrl+Shift leaves the capture state untouched.
            if (Keyboard.Modifiers != ModifierKeys.None || IsWindowsKeyPressed())
                return;
            // A Windows key held with no Ctrl or Alt, then released, ends here: the deferred
            // warning appears now and the box reverts to the backup.
            if (_pendingHotkeyWarning != null)
            {
                clsHelper.ShowMessage(_pendingHotkeyWarning, clsHelper.MessageDisplayLevel.Warning, 5);
                RestoreOldHotkey(_pendingHotkeyTextBox, _pendingHotkeyName);
                ClearPendingHotkeyWarning();
            }
            // Resets the chord width and takes a new backup, so the hotkeys accepted during the
            // chord just ended are what the next refused chord restores.
            BeginHotkeyChord();
        }

        /// <summary>
        /// Focusing a box starts a chord with a fresh backup of the current hotkeys.
        /// </summary>
        private void HotkeyTextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => BeginHotkeyChord();

        /// <summary>
        /// Leaving the box drops a pending Windows warning without showing it; the event that
        /// parked the warning changed no hotkey.
        /// </summary>
        private void HotkeyTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => ClearPendingHotkeyWarning();

        private void BeginHotkeyChord()
        {
            // Zero width lets the first key of the next chord through the repeat filter in
            // ApplyHotkeyCapture.
            _captureMaxChordWidth = 0;
            // Copies the entries into a new dictionary; the values are tuples, so later writes to
            // GlobalHotkeys leave the backup as it was at chord start. Sides are not part of the
            // backup.
            clsHelper.PreviousHotkeysBackup = new Dictionary<string, (ModifierKeys Mods, Key Key, int WParamId)>(clsHelper.GlobalHotkeys);
        }

        private void ClearPendingHotkeyWarning()
        {
            _pendingHotkeyWarning = null;
            _pendingHotkeyTextBox = null;
            _pendingHotkeyName = null;
        }

        private void ApplyHotkeyCapture(
    TextBox targetTextBox,
    string hotkeyName,
    ref string hotkeyVariable,
    Key pressedKey,
    bool isRepeat,
    ModifierKeys mods,
    Func<Key, bool> isKeyDown)
        {
            // Read-only keeps the box from taking typed input; its text is set by the code below.
            targetTextBox.IsReadOnly = true;

            // Chord width is the number of held modifier flags plus one when the pressed key is
            // not itself a modifier; with Ctrl+Shift held and K pressed it is 2 + 1 = 3.
            var newWidth = CountModifiers(mods) + (IsModifierKey(frmRecord.HotKeyManager.NormalizeKey(pressedKey)) ? 0 : 1);
            // Auto-repeat events are dropped unless they make the chord wider than at any point
            // since the last full release. Holding Ctrl+K therefore does not re-run the checks on
            // every repeat, and after letting go of one key of a three-key chord, the repeats of
            // the remaining keys do not replace it with a shorter one.
            if (isRepeat && newWidth <= _captureMaxChordWidth)
                return;
            if (newWidth > _captureMaxChordWidth)
                _captureMaxChordWidth = newWidth;

            // From here on the pressed key is in the normalized form that the conflict check also
            // applies to stored keys.
            pressedKey = frmRecord.HotKeyManager.NormalizeKey(pressedKey);
            bool isModifier = IsModifierKey(pressedKey);

            // Windows key is active (pressed explicitly or type HOTKEY_WIN) but no real modifier (Ctrl/Alt)
            bool winHotkeyIsActive = ((mods & ModifierKeys.Windows) == ModifierKeys.Windows)
                                     || pressedKey == Key.LWin || pressedKey == Key.RWin;
            // Only Ctrl or Alt count as a real modifier for the Windows rule; Shift does not.
            bool hasModifier = (mods & (ModifierKeys.Control | ModifierKeys.Alt)) != 0;

            if (winHotkeyIsActive && !hasModifier)
            {
                // A modifier press, the Windows key itself or Shift alongside it, may still be
                // followed by Ctrl or Alt, so the warning is only parked. If Ctrl or Alt comes
                // next this branch is skipped; otherwise the key-up handler shows the warning once
                // the modifiers are released.
                if (isModifier)
                {
                    // Windows pressed first; the combo is not yet complete → wait, recorder shows a hint
                    _pendingHotkeyWarning = "The Windows key can only be used together with Ctrl or Alt.";
                    _pendingHotkeyTextBox = targetTextBox;
                    _pendingHotkeyName = hotkeyName;
                    // do NOT show the message now and do NOT restore — wait for the next keypress
                    return;
                }

                // Non-modifier key directly after Windows = invalid combo
                clsHelper.ShowMessage(
                    "The Windows key can only be used together with Ctrl or Alt.",
                    clsHelper.MessageDisplayLevel.Warning, 5);

                // A non-modifier with Windows and no Ctrl or Alt, such as Win+K, is refused at
                // once and the box reverts to the backup.
                RestoreOldHotkey(targetTextBox, hotkeyName);
                return;
            }

            // Ctrl and Alt flags together with the right Alt physically down form the
            // double-modifier case: the pressed key stays as the key part even if it is a
            // modifier, and no left/right sides are recorded.
            bool isDoubleModifier =
                (mods & ModifierKeys.Alt) == ModifierKeys.Alt &&
                (mods & ModifierKeys.Control) == ModifierKeys.Control &&
                isKeyDown(Key.RightAlt);

            (ModifierKeys Modifier, Key Key) newHotkey;

            if (isDoubleModifier)
            {
                newHotkey = (mods, pressedKey);
            }
            else if (isModifier)
            {
                // A modifier press is folded into the flags with no main key, so holding Ctrl and
                // pressing Shift gives (Control|Shift, None) and a modifier-only chord is stored
                // as is.
                newHotkey = (mods | ConvertToModifier(pressedKey), Key.None);
            }
            else
            {
                newHotkey = (mods, pressedKey);
            }

            // Normalizes whichever branch result was chosen, including Key.None from the
            // modifier-only branch.
            newHotkey = (newHotkey.Modifier, frmRecord.HotKeyManager.NormalizeKey(newHotkey.Key));

            // A side is recorded per modifier only when exactly one of its two keys is down. With
            // left Ctrl held for Ctrl+F7 the result is CtrlLeft; with both Ctrl keys down, or
            // neither, Ctrl adds nothing.
            clsHelper.ModSide currentSide = clsHelper.ModSide.None;

            if (!isDoubleModifier)
            {
                if ((newHotkey.Modifier & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    bool ctrlLeft = isKeyDown(Key.LeftCtrl);
                    bool ctrlRight = isKeyDown(Key.RightCtrl);
                    if (ctrlLeft && !ctrlRight) currentSide |= clsHelper.ModSide.CtrlLeft;
                    else if (ctrlRight && !ctrlLeft) currentSide |= clsHelper.ModSide.CtrlRight;
                }
                if ((newHotkey.Modifier & ModifierKeys.Alt) == ModifierKeys.Alt)
                {
                    bool altLeft = isKeyDown(Key.LeftAlt);
                    bool altRight = isKeyDown(Key.RightAlt);
                    if (altLeft && !altRight) currentSide |= clsHelper.ModSide.AltLeft;
                    else if (altRight && !altLeft) currentSide |= clsHelper.ModSide.AltRight;
                }
                if ((newHotkey.Modifier & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    bool shiftLeft = isKeyDown(Key.LeftShift);
                    bool shiftRight = isKeyDown(Key.RightShift);
                    if (shiftLeft && !shiftRight) currentSide |= clsHelper.ModSide.ShiftLeft;
                    else if (shiftRight && !shiftLeft) currentSide |= clsHelper.ModSide.ShiftRight;
                }
                if ((newHotkey.Modifier & ModifierKeys.Windows) == ModifierKeys.Windows)
                {
                    bool winLeft = isKeyDown(Key.LWin);
                    bool winRight = isKeyDown(Key.RWin);
                    if (winLeft && !winRight) currentSide |= clsHelper.ModSide.WinLeft;
                    else if (winRight && !winLeft) currentSide |= clsHelper.ModSide.WinRight;
                }
            }

            // The side flags go into the text, which is what the box shows, what the ref field
            // keeps and what the messages below quote.
            string newHotkeyText = clsHelper.BuildHotkeyText(newHotkey.Modifier, newHotkey.Key, currentSide);

            // keyCount counts each modifier flag plus the main key, so Ctrl+Shift+Alt+K is 4 and
            // is refused below, while Ctrl+Shift+K is 3 and passes.
            int keyCount = (newHotkey.Modifier.HasFlag(ModifierKeys.Control) ? 1 : 0)
                         + (newHotkey.Modifier.HasFlag(ModifierKeys.Shift) ? 1 : 0)
                         + (newHotkey.Modifier.HasFlag(ModifierKeys.Alt) ? 1 : 0)
                         + (newHotkey.Modifier.HasFlag(ModifierKeys.Windows) ? 1 : 0)
                         + (newHotkey.Key != Key.None ? 1 : 0);

            if (keyCount > 3)
            {
                clsHelper.ShowMessage("A hotkey can use at most 3 keys.", clsHelper.MessageDisplayLevel.Warning, 5);
                RestoreOldHotkey(targetTextBox, hotkeyName);
                return;
            }

            // Matches are exact on the whole flag set: (Control, C) blocks Ctrl+C but not
            // Ctrl+Shift+C. The set is rebuilt on every captured key.
            var reservedCombos = new HashSet<(ModifierKeys, Key)>
            {
                (ModifierKeys.Control, Key.C),
                (ModifierKeys.Control, Key.V),
                (ModifierKeys.Control, Key.X),
                (ModifierKeys.Control, Key.Z),
                (ModifierKeys.Control, Key.Y),
                (ModifierKeys.Control, Key.A),
                (ModifierKeys.Control, Key.S),
                (ModifierKeys.Control, Key.P),
                (ModifierKeys.Control, Key.F),
                (ModifierKeys.Control, Key.N),
                (ModifierKeys.Control, Key.O),
                (ModifierKeys.Alt, Key.Tab),
                (ModifierKeys.Alt, Key.F4),
                (ModifierKeys.Alt | ModifierKeys.Control, Key.Delete),
                (ModifierKeys.Control | ModifierKeys.Shift, Key.Escape),
                (ModifierKeys.Windows, Key.L),
                (ModifierKeys.Windows, Key.E),
                (ModifierKeys.Windows, Key.R),
                (ModifierKeys.Control, Key.T),
                (ModifierKeys.Windows, Key.D),
                (ModifierKeys.Windows | ModifierKeys.Control, Key.D),
                (ModifierKeys.Windows | ModifierKeys.Control, Key.Left),
                (ModifierKeys.Windows | ModifierKeys.Control, Key.Right),
                (ModifierKeys.Windows | ModifierKeys.Control, Key.F4),
                (ModifierKeys.Control | ModifierKeys.Shift, Key.T),
                (ModifierKeys.Control, Key.R),
                (ModifierKeys.None, Key.F1),
                (ModifierKeys.None, Key.F2),
                (ModifierKeys.None, Key.F3),
                (ModifierKeys.None, Key.F4),
                (ModifierKeys.None, Key.F5),
                (ModifierKeys.None, Key.F6),
                (ModifierKeys.None, Key.F7),
                (ModifierKeys.None, Key.F8),
                (ModifierKeys.None, Key.F9),
                (ModifierKeys.None, Key.F10),
                (ModifierKeys.None, Key.F11),
                (ModifierKeys.None, Key.F12)
            };

            // Combinations in this set pass both the single-key test and the reserved test below,
            // for example bare Escape or bare Space.
            var allowedReservedCombos = new HashSet<(ModifierKeys, Key)>
            {
                (ModifierKeys.Control, Key.H),
                (ModifierKeys.Control, Key.Tab),
                (ModifierKeys.Control | ModifierKeys.Shift, Key.Tab),
                (ModifierKeys.None, Key.Escape),
                (ModifierKeys.Control | ModifierKeys.Shift, Key.N),
                (ModifierKeys.None, Key.LWin),
                (ModifierKeys.None, Key.RWin),
                (ModifierKeys.None, Key.Space),
                (ModifierKeys.Control, Key.Space)
            };

            // Runs before the reserved test, so a bare F1 to F12 gets this message rather than the
            // reserved one; a modifier-only chord has Key.None and never reaches this branch.
            if (newHotkey.Modifier == ModifierKeys.None && newHotkey.Key != Key.None &&
                !allowedReservedCombos.Contains(newHotkey))
            {
                clsHelper.ShowMessage("Single keys cannot be used as hotkeys without a modifier.", clsHelper.MessageDisplayLevel.Warning, 5);
                RestoreOldHotkey(targetTextBox, hotkeyName);
                return;
            }

            // Only combinations with a modifier get this far, for example Alt+F4 or Win+L.
            if (reservedCombos.Contains(newHotkey) && !allowedReservedCombos.Contains(newHotkey))
            {
                clsHelper.ShowMessage($"This hotkey ({newHotkeyText}) is reserved by the system.", clsHelper.MessageDisplayLevel.Warning, 5);
                RestoreOldHotkey(targetTextBox, hotkeyName);
                return;
            }

            // Another action conflicts when its modifier flags and normalized key equal the new
            // ones and clsHelper.SidesOverlap accepts the two side sets. The action being edited
            // is skipped by name, so entering its own current hotkey again is accepted.
            bool conflictFound = clsHelper.GlobalHotkeys.Any(kvp =>
            {
                string existingHotkeyName = kvp.Key;
                ModifierKeys existingMod = kvp.Value.Mods;
                Key existingKey = frmRecord.HotKeyManager.NormalizeKey(kvp.Value.Key);

                // Ignore the hotkey that is currently being edited/set
                if (existingHotkeyName == hotkeyName)
                    return false;

                // An action with no stored side is compared as ModSide.None.
                clsHelper.ModSide existingSide = clsHelper.GlobalHotkeySides.TryGetValue(existingHotkeyName, out var s) ? s : clsHelper.ModSide.None;

                // Conflict only when combination AND physical sides overlap.
                // Different sides (LCtrl+F7 vs RCtrl+F7) are distinct slots.
                return existingMod == newHotkey.Modifier &&
                       existingKey == newHotkey.Key &&
                       clsHelper.SidesOverlap(existingSide, currentSide);
            });

            if (conflictFound)
            {
                // The same match is repeated to find the action name for the message.
                var conflicting = clsHelper.GlobalHotkeys.FirstOrDefault(kvp =>
                {
                    clsHelper.ModSide s = clsHelper.GlobalHotkeySides.TryGetValue(kvp.Key, out var x) ? x : clsHelper.ModSide.None;
                    return kvp.Value.Mods == newHotkey.Modifier &&
                           frmRecord.HotKeyManager.NormalizeKey(kvp.Value.Key) == newHotkey.Key &&
                           clsHelper.SidesOverlap(s, currentSide);
                });
                // FirstOrDefault returns a default pair with a null key when nothing matches,
                // which is what the fallback wording covers.
                string funcName = conflicting.Key ?? "another function";

                clsHelper.ShowMessage($"This hotkey ({newHotkeyText}) is already assigned to \"{funcName}\".", clsHelper.MessageDisplayLevel.Warning, 5);
                RestoreOldHotkey(targetTextBox, hotkeyName);
                return;
            }

            // === FINAL: Save captured side of modifier(s) per action for Left/Right distinction === //
            ClearPendingHotkeyWarning();
            // From here the capture is accepted: the ref field and the box take the new text, and
            // the INI write below runs whether or not the action has an entry in GlobalHotkeys.
            hotkeyVariable = newHotkeyText;
            targetTextBox.Text = hotkeyVariable;

            // Only actions already in GlobalHotkeys are re-registered, and their WParamId is
            // carried over so the registration id stays the same.
            if (clsHelper.GlobalHotkeys.ContainsKey(hotkeyName))
            {
                clsHelper.GlobalHotkeySides[hotkeyName] = currentSide;
                frmRecord.HotKeyManager.RegisterHotKey(hotkeyName, newHotkey.Modifier, newHotkey.Key);
                clsHelper.GlobalHotkeys[hotkeyName] = (newHotkey.Modifier, newHotkey.Key, clsHelper.GlobalHotkeys[hotkeyName].WParamId);
            }

            // === Save to INI ASAP === //
            clsHelper.SaveHotkeyToIni(hotkeyName, newHotkey.Modifier, newHotkey.Key, currentSide);
            // Tracking is started without awaiting and is skipped when frmRecord.Mixpanel is null;
            // a failure of the returned task is not observed here.
            _ = frmRecord.Mixpanel?.TrackHotkeyRegisteredAsync(hotkeyName, newHotkeyText);
        }

        /// <summary>
        /// Returns true when GetAsyncKeyState sets the high bit for either Windows key at the
        /// moment of the call, independent of WPF's own keyboard state.
        /// </summary>
        private static bool IsWindowsKeyPressed()
        {
            return (GetAsyncKeyState(VK_LWIN) & 0x8000) != 0
                || (GetAsyncKeyState(VK_RWIN) & 0x8000) != 0;
        }
        /// <summary>
        /// Maps either side of Ctrl, Alt, Shift or Windows to its flag; any other key maps to
        /// ModifierKeys.None.
        /// </summary>
        private ModifierKeys ConvertToModifier(Key key)
        {
            return key == Key.LeftCtrl || key == Key.RightCtrl ? ModifierKeys.Control :
                   key == Key.LeftAlt || key == Key.RightAlt ? ModifierKeys.Alt :
                   key == Key.LeftShift || key == Key.RightShift ? ModifierKeys.Shift :
                   key == Key.LWin || key == Key.RWin ? ModifierKeys.Windows :
                   ModifierKeys.None;
        }

        /// <summary>
        /// Reverts the box text, the registration and the GlobalHotkeys entry to the chord-start
        /// backup. The side used for the text comes from GlobalHotkeySides, which the backup does
        /// not hold.
        /// </summary>
        private void RestoreOldHotkey(TextBox targetTextBox, string hotkeyName)
        {
            if (clsHelper.PreviousHotkeysBackup != null && clsHelper.PreviousHotkeysBackup.ContainsKey(hotkeyName))
            {
                var oldMapping = clsHelper.PreviousHotkeysBackup[hotkeyName];
                string oldText = clsHelper.BuildHotkeyText(oldMapping.Mods, oldMapping.Key, clsHelper.GlobalHotkeySides.TryGetValue(hotkeyName, out var oldSide) ? oldSide : clsHelper.ModSide.None);
                targetTextBox.Text = oldText;

                // The backup mapping is re-registered only for actions still present in
                // GlobalHotkeys.
                if (clsHelper.GlobalHotkeys.ContainsKey(hotkeyName))
                {
                    frmRecord.HotKeyManager.RegisterHotKey(hotkeyName, oldMapping.Mods, oldMapping.Key);
                    clsHelper.GlobalHotkeys[hotkeyName] = oldMapping;
                }
            }
            else
            {
                // Fallback scenario if backup is not available, using the original hotkey
                var originalHotkey = clsHelper.GlobalHotkeys.FirstOrDefault(kvp => kvp.Key == hotkeyName).Value;
                // Without a backup entry the text is built from the current GlobalHotkeys value;
                // an unknown name yields the default tuple, ModifierKeys.None with Key.None.
                targetTextBox.Text = clsHelper.BuildHotkeyText(originalHotkey.Mods, originalHotkey.Key);
                targetTextBox.Focus();
            }
        }

        /// <summary>
        /// Covers the left and right variants of Ctrl, Alt, Shift and Windows; ApplyHotkeyCapture
        /// calls it on normalized keys.
        /// </summary>
        public static bool IsModifierKey(Key key)
        {
            return key == Key.LeftCtrl || key == Key.RightCtrl ||
                   key == Key.LeftAlt || key == Key.RightAlt ||
                   key == Key.LeftShift || key == Key.RightShift ||
                   key == Key.LWin || key == Key.RWin;
        }

        /// <summary>
        /// Counts the set flags among Control, Shift, Alt and Windows, so Control|Shift gives 2;
        /// the result feeds the chord width.
        /// </summary>
        private int CountModifiers(ModifierKeys mods)
        {
            int count = 0;
            if ((mods & ModifierKeys.Control) != 0) count++;
            if ((mods & ModifierKeys.Shift) != 0) count++;
            if ((mods & ModifierKeys.Alt) != 0) count++;
            if ((mods & ModifierKeys.Windows) != 0) count++;
            return count;
        }

        /// <summary>
        /// Converts the WPF key to its Win32 virtual-key code and tests two numeric ranges.
        /// </summary>
        private bool IsSymbolKey(Key key)
        {
            int vk = KeyInterop.VirtualKeyFromKey(key);
            return (vk >= 186 && vk <= 192) || (vk >= 219 && vk <= 222);
        }

        /// <summary>
        /// Empties the box text and the ref field, resets the side, and registers the action with
        /// no modifiers and a Key.None array.
        /// </summary>
        private void CancelHotkey(TextBox targetTextBox, string hotkeyName, ref string hotkeyVariable)
        {
            targetTextBox.Text = "";
            hotkeyVariable = "";

            // remove from memory
            if (clsHelper.GlobalHotkeys.TryGetValue(hotkeyName, out var currentMapping))
            {
                // The mapping is cleared to None/None but the registration id is kept.
                clsHelper.GlobalHotkeys[hotkeyName] = (ModifierKeys.None, Key.None, currentMapping.WParamId);
            }

            // The side entry is written even for a name that has no entry in GlobalHotkeys.
            clsHelper.GlobalHotkeySides[hotkeyName] = clsHelper.ModSide.None;
            frmRecord.HotKeyManager.RegisterHotKey(hotkeyName, ModifierKeys.None, new Key[] { Key.None });

            // Focus is queued at Input priority so it is applied after the button click has been
            // processed, returning the keyboard to the cleared box.
            targetTextBox.Dispatcher.BeginInvoke(new Action(() =>
            {
                targetTextBox.Focus();
            }), DispatcherPriority.Input);
        }


        private void chkPlaySound_Checked(object sender, RoutedEventArgs e)
        {
            // Returns while _isInitializing is set, so nothing is shown, hidden or saved then.
            if (_isInitializing)
                return;

            // GetValueOrDefault treats an indeterminate (null) state as off; the volume controls
            // are visible only while sound is on.
            clsHelper.defaultRecordStartSound = chkPlaySound.IsChecked.GetValueOrDefault();
            if (clsHelper.defaultRecordStartSound)
            {
                volumeSlider.Visibility = Visibility.Visible;
                VolumePercentage.Visibility = Visibility.Visible;
            }
            else
            {
                volumeSlider.Visibility = Visibility.Collapsed;
                VolumePercentage.Visibility = Visibility.Collapsed;
            }
            clsHelper.SaveValue("OtherSettings", "PlaySound", clsHelper.defaultRecordStartSound);
        }

        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isInitializing)
                return;

            // Slider moves with sound off change nothing; with sound on, the volume is applied
            // live but not saved here.
            if (!chkPlaySound.IsChecked.GetValueOrDefault())
                return;
            clsHelper.defaultAudioVolume = (int)e.NewValue;
            AudioManager.AudioVolume = (int)e.NewValue;
        }

        private void VolumeSlider_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Play a sample sound when the user releases the slider.
            AudioManager.Play("start");
            // Saving happens on the left-button release, after the sample sound is started.
            clsHelper.SaveValue("OtherSettings", "AudioVolume", clsHelper.defaultAudioVolume);
        }

        private void chkDesktopPin_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;

            // Mirrors the checkbox into clsHelper and stores it under OtherSettings, as the next
            // two handlers also do.
            clsHelper.defaultPinToRight = chkDesktopPin.IsChecked.GetValueOrDefault();
            clsHelper.SaveValue("OtherSettings", "DesktopPin", clsHelper.defaultPinToRight);
        }

        private void chkAutoCopy_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;
            // The AutoCopy checkbox is stored in defaultAutoPaste.
            clsHelper.defaultAutoPaste = chkAutoCopy.IsChecked.GetValueOrDefault();
            clsHelper.SaveValue("OtherSettings", "AutoCopy", clsHelper.defaultAutoPaste);
        }

        private void chkShowAlertWindow_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;
            clsHelper.defaultShowAlertWindow = chkShowAlertWindow.IsChecked.GetValueOrDefault();
            clsHelper.SaveValue("OtherSettings", "ShowAlertWindow", clsHelper.defaultShowAlertWindow);
        }

        private void chkWindowStartup_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;
            try
            {
                if (chkWindowStartup.IsChecked.GetValueOrDefault())
                {
                    clsHelper.defaultRunOnStartup = true;
                    App.AddApplicationToStartup();

                    // Windows may silently disable the new shell:startup entry when the app runs 
                    // from the extracted temp folder — roll back and inform the user.
                    if (!App.IsAutostartEffectivelyEnabled())
                    {
                        // Unchecking here keeps the box, the field and the value saved below all
                        // at false.
                        chkWindowStartup.IsChecked = false;
                        clsHelper.defaultRunOnStartup = false;
                        clsHelper.ShowMessage(
                            "Windows blocked adding FendaNo to startup. Check Task Manager > Startup apps.",
                            clsHelper.MessageDisplayLevel.Warning, 5);
                    }
                }
                else
                {
                    App.RemoveApplicationFromStartup();
                    clsHelper.defaultRunOnStartup = false;
                }

                // Saves the final state, including a rollback; an exception skips this save and
                // leaves the field as it was set before the failure.
                clsHelper.SaveValue("OtherSettings", "WindowStartup", clsHelper.defaultRunOnStartup);
            }
            catch (Exception ex)
            {
                // Failures are shown at Debug level, then logged both locally and with the user
                // and device details.
                clsHelper.ShowMessage("An unexpected error occure while setting up WindowsStartup" + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("An unexpected error occure while setting up WindowsStartup.", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, nameof(chkWindowStartup_Checked), (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An unexpected error occure while setting up WindowsStartup..");
            }
        }

        /// <summary>
        /// Developer Mode decides whether the stored realtime settings or their defaults are used,
        /// and shows the Developer Mode page.
        /// </summary>
        private void tglDeveloperMode_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;
            // IsChecked == true treats the null state as off.
            clsHelper.defaulttglDeveloperMode = tglDevleopermode.IsChecked == true;
            clsHelper.SaveValue("OtherSettings", "DeveloperMode", clsHelper.defaulttglDeveloperMode);
            RealtimeSettingsLog.RecordDevMode(clsHelper.defaulttglDeveloperMode);
            // The Developer Mode page and the tail-delay row with its separator share a single
            // visibility.
            brdrDeveloperMode.Visibility = grdWsTailDelay.Visibility = brdrWsTailDelaySeparator.Visibility =
                clsHelper.defaulttglDeveloperMode ? Visibility.Visible : Visibility.Collapsed;
            // The log refresh runs last, after the new mode has been saved and recorded.
            RefreshRealtimeSettingsLog();
        }

        private void tglSpellingGrammar_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;

        }
        private async void tglCustomPrompttToUse_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;
            // An async void handler cannot pass exceptions to its caller, so failures are caught
            // and logged here.
            try
            {
                // Sends the value already held in defaultCustomPromptToUseCheck, as a string under
                // CustomPromptToUse; the toggle's own state is not read here and the response is
                // not used.
                var allResponseJson = await APIHelper.SaveUserConfig(Convert.ToString(clsHelper.defaultCustomPromptToUseCheck), "CustomPromptToUse");
                clsHelper.CurrentSettingPrmptLog();
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An error occurred while attempting to save the custom prompt" + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("An error occurred while attempting to save the custom prompt", ex, clsHelper.MessageDisplayLevel.Debug);
            }
        }
        private async void tblExpressmode_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;

            var toggleButtonSender = sender as System.Windows.Controls.Primitives.ToggleButton;
            if (toggleButtonSender == null) return;

            // The field is set before the save and the catch does not change it back, so a failed
            // save leaves the in-memory value at the new state.
            clsHelper.defaultExpressMode = toggleButtonSender.IsChecked.GetValueOrDefault();

            try
            {
                // Save express mode as-is (True/False)
                await APIHelper.SaveExpressMode(clsHelper.defaultExpressMode, "Windows");
                clsHelper.CurrentSettingPrmptLog();
                // After a successful save the settings log is rebuilt and its JSON coloring is
                // reapplied from clsHelper.logText.
                ApplyPromptJsonColoring(clsHelper.logText);
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An error occurred while attempting to save the Express Mode configuration: " + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("An error occurred while attempting to save the Express Mode configuration", ex, clsHelper.MessageDisplayLevel.Debug);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, nameof(tblExpressmode_Click), (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An error occurred while attempting to save the Express Mode configuration..");
            }
        }
    }
}
