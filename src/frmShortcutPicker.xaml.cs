/*
 * Lets the user record two global recording hotkeys, one for quick recording and one for
 * hands-free start/stop, by pressing keys into two capture text boxes. The current values are
 * seeded from clsHelper.GlobalHotkeys and GlobalHotkeySides, and each key press overwrites
 * whichever slot _activeTarget points at. That target is switched by the boxes' GotFocus handlers
 * and the Edit buttons. On Save, the pair is checked in turn for emptiness, reserved or invalid
 * combinations, clashes with each other and clashes with every other registered hotkey. Only then
 * is each hotkey persisted, its display text updated and it registered with
 * frmRecord.HotKeyManager.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Linq;

namespace FendaNo
{
    public partial class frmShortcutPicker : Window
    {
        /// <summary>
        /// Selects which of the two hotkey slots key presses write into; its default value is
        /// QuickRecording.
        /// </summary>
        private enum CaptureTarget
        {
            QuickRecording,
            HandsFreeRecording
        }

        /// <summary>
        /// The working copy of the quick recording hotkey, split into modifier flags and a single
        /// main key (Key.None when only modifiers were pressed).
        /// </summary>
        private ModifierKeys _quickMods;
        private Key _quickKey;

        private ModifierKeys _handsFreeMods;
        private Key _handsFreeKey;

        /// <summary>
        /// Records which physical side (left or right) of each held modifier was used, so that left
        /// and right variants can be told apart when comparing and saving.
        /// </summary>
        private clsHelper.ModSide _quickSide;
        private clsHelper.ModSide _handsFreeSide;

        /// <summary>
        /// Set by focus and Edit button handlers; read by SetCurrentTargetHotkey to route captured
        /// keys.
        /// </summary>
        private CaptureTarget _activeTarget;

        /// <summary>
        /// Set on every edit but never cleared; it is only read by the key-up handler.
        /// </summary>
        private bool _isDirty;

        /// <summary>
        /// Win32 virtual-key codes for the left and right Windows keys, passed to GetAsyncKeyState.
        /// </summary>
        private const int VK_LWIN = 0x5B;
        private const int VK_RWIN = 0x5C;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// The open flag is set before seeding and is cleared by the Closed handler. Other code can
        /// consult it while the dialog is showing.
        /// </summary>
        public frmShortcutPicker()
        {
            InitializeComponent();
            clsHelper.isShortcutPickerOpen = true;
            SeedFromExistingHotkeys();
            this.Closed += (_, __) => clsHelper.isShortcutPickerOpen = false;
            // Focusing the quick box on load also fires its GotFocus handler, which makes
            // QuickRecording the active target.
            this.Loaded += (_, __) => txtQuickShortcutCapture.Focus();
            // Both activating this dialog and clicking inside it push the recording overlay back
            // on top, so the overlay stays above the picker.
            this.Activated += (_, __) => ReassertOverlayTopmost();
            this.PreviewMouseDown += (_, __) => ReassertOverlayTopmost();
        }

        /// <summary>
        /// Looks up the first open frmRecord, if any, and queues SetWindowAlwaysOnTop on its
        /// dispatcher at Background priority. The call therefore runs after the current activation
        /// or mouse input has been processed, not during it.
        /// </summary>
        private static void ReassertOverlayTopmost()
        {
            var overlay = Application.Current.Windows.OfType<frmRecord>().FirstOrDefault();
            overlay?.Dispatcher.BeginInvoke(new Action(() => overlay.SetWindowAlwaysOnTop()),
                                            System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Copies the saved modifiers, key and side for both slots out of the global tables. A slot
        /// that has no entry keeps its default values, and a missing side entry becomes
        /// ModSide.None. The boxes are refreshed at the end, whatever happened above.
        /// </summary>
        private void SeedFromExistingHotkeys()
        {
            try
            {
                if (clsHelper.GlobalHotkeys.TryGetValue("QuickRecording", out var quick))
                {
                    _quickMods = quick.Item1;
                    _quickKey = quick.Item2;
                    _quickSide = clsHelper.GlobalHotkeySides.TryGetValue("QuickRecording", out var qSide) ? qSide : clsHelper.ModSide.None;
                }
                if (clsHelper.GlobalHotkeys.TryGetValue("StartStopRecord", out var handsFree))
                {
                    _handsFreeMods = handsFree.Item1;
                    _handsFreeKey = handsFree.Item2;
                    _handsFreeSide = clsHelper.GlobalHotkeySides.TryGetValue("StartStopRecord", out var hfSide) ? hfSide : clsHelper.ModSide.None;
                }
            }
            catch
            {
                // The fallback assigns only modifiers and keys; the side fields keep whatever they
                // held before the exception.
                _quickMods = ModifierKeys.Control | ModifierKeys.Shift;
                _quickKey = Key.None;
                _handsFreeMods = ModifierKeys.Control;
                _handsFreeKey = Key.Space;
            }

            UpdateShortcutText();
        }

        /// <summary>
        /// Folds each left/right modifier pair onto its left member so comparisons ignore the side,
        /// e.g. RightCtrl and LeftCtrl both compare as LeftCtrl. All other keys pass through
        /// unchanged.
        /// </summary>
        private static Key NormalizeKey(Key key)
        {
            switch (key)
            {
                case Key.LWin:
                case Key.RWin:
                    return Key.LWin;
                case Key.LeftAlt:
                case Key.RightAlt:
                    return Key.LeftAlt;
                case Key.LeftCtrl:
                case Key.RightCtrl:
                    return Key.LeftCtrl;
                case Key.LeftShift:
                case Key.RightShift:
                    return Key.LeftShift;
                default:
                    return key;
            }
        }

        /// <summary>
        /// Callers pass an already normalized key, so only the left members normally reach this.
        /// The right members are listed as well so the check holds for raw keys too.
        /// </summary>
        private static bool IsModifierKey(Key key)
        {
            return key == Key.LeftAlt || key == Key.RightAlt ||
                   key == Key.LeftCtrl || key == Key.RightCtrl ||
                   key == Key.LeftShift || key == Key.RightShift ||
                   key == Key.LWin || key == Key.RWin;
        }

        /// <summary>
        /// GetAsyncKeyState sets the high bit (0x8000) of its result while the key is physically
        /// down. Either Windows key counts.
        /// </summary>
        private static bool IsWindowsKeyDown()
        {
            return (GetAsyncKeyState(VK_LWIN) & 0x8000) != 0 ||
                   (GetAsyncKeyState(VK_RWIN) & 0x8000) != 0;
        }

        /// <summary>
        /// Marking the event handled stops the text box from inserting the typed character, so the
        /// box only ever shows the text set by UpdateShortcutText.
        /// </summary>
        private void ShortcutCapture_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = true;

            // When Alt is involved, WPF reports Key.System and puts the real key in SystemKey.
            var keyPressed = e.Key == Key.System ? e.SystemKey : e.Key;
            keyPressed = NormalizeKey(keyPressed);

            // Backspace or Delete clears the active slot rather than being recorded as a hotkey.
            if (keyPressed == Key.Back || keyPressed == Key.Delete)
            {
                SetCurrentTargetHotkey(ModifierKeys.None, Key.None, clsHelper.ModSide.None);
                _isDirty = true;
                UpdateShortcutText();
                return;
            }

            // The combination is rebuilt from live keyboard state on each key down, so pressing
            // Ctrl, then Shift, then K shows Ctrl, then Ctrl+Shift, and finally Ctrl+Shift+K.
            var currentMods = Keyboard.Modifiers;
            if (IsWindowsKeyDown())
                currentMods |= ModifierKeys.Windows;
            // A modifier pressed on its own yields Key.None, leaving a modifier-only combination
            // until a real key arrives.
            var currentKey = IsModifierKey(keyPressed) ? Key.None : keyPressed;

            var side = clsHelper.ModSide.None;
            // When Ctrl and Alt are both reported and the right Alt key is physically down, side
            // detection is skipped entirely and the side stays None.
            bool bothAltSideDown = ((currentMods & ModifierKeys.Alt) == ModifierKeys.Alt)
                && ((currentMods & ModifierKeys.Control) == ModifierKeys.Control)
                && Keyboard.IsKeyDown(Key.RightAlt);

            if (!bothAltSideDown)
            {
                // For each active modifier, a side is recorded only when exactly one of its two
                // keys is down. If both sides are held, that modifier gets no side flag, which
                // leaves it side-neutral.
                if ((currentMods & ModifierKeys.Control) == ModifierKeys.Control)
                {
                    bool leftCtrl = Keyboard.IsKeyDown(Key.LeftCtrl);
                    bool rightCtrl = Keyboard.IsKeyDown(Key.RightCtrl);
                    if (leftCtrl && !rightCtrl) side |= clsHelper.ModSide.CtrlLeft;
                    else if (rightCtrl && !leftCtrl) side |= clsHelper.ModSide.CtrlRight;
                }
                if ((currentMods & ModifierKeys.Alt) == ModifierKeys.Alt)
                {
                    bool leftAlt = Keyboard.IsKeyDown(Key.LeftAlt);
                    bool rightAlt = Keyboard.IsKeyDown(Key.RightAlt);
                    if (leftAlt && !rightAlt) side |= clsHelper.ModSide.AltLeft;
                    else if (rightAlt && !leftAlt) side |= clsHelper.ModSide.AltRight;
                }
                if ((currentMods & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    bool leftShift = Keyboard.IsKeyDown(Key.LeftShift);
                    bool rightShift = Keyboard.IsKeyDown(Key.RightShift);
                    if (leftShift && !rightShift) side |= clsHelper.ModSide.ShiftLeft;
                    else if (rightShift && !leftShift) side |= clsHelper.ModSide.ShiftRight;
                }
                // The Windows keys are read through GetAsyncKeyState, like IsWindowsKeyDown,
                // rather than through WPF's Keyboard.IsKeyDown.
                if ((currentMods & ModifierKeys.Windows) == ModifierKeys.Windows)
                {
                    bool leftWin = (GetAsyncKeyState(VK_LWIN) & 0x8000) != 0;
                    bool rightWin = (GetAsyncKeyState(VK_RWIN) & 0x8000) != 0;
                    if (leftWin && !rightWin) side |= clsHelper.ModSide.WinLeft;
                    else if (rightWin && !leftWin) side |= clsHelper.ModSide.WinRight;
                }
            }

            SetCurrentTargetHotkey(currentMods, currentKey, side);
            _isDirty = true;
            UpdateShortcutText();
        }

        /// <summary>
        /// Releasing keys does not change the captured combination; the last key-down state stays
        /// in the slot, and this only re-renders the text.
        /// </summary>
        private void ShortcutCapture_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            e.Handled = true;

            if (_isDirty)
            {
                UpdateShortcutText();
            }
        }

        /// <summary>
        /// Focusing a box makes it the capture target; clearing the selection stops its text from
        /// showing as selected.
        /// </summary>
        private void txtQuickShortcutCapture_GotFocus(object sender, RoutedEventArgs e)
        {
            _activeTarget = CaptureTarget.QuickRecording;
            txtQuickShortcutCapture.SelectionLength = 0;
        }

        private void txtHandsFreeShortcutCapture_GotFocus(object sender, RoutedEventArgs e)
        {
            _activeTarget = CaptureTarget.HandsFreeRecording;
            txtHandsFreeShortcutCapture.SelectionLength = 0;
        }

        private void ShortcutCapture_LostFocus(object sender, RoutedEventArgs e)
        {
            txtQuickShortcutCapture.SelectionLength = 0;
            txtHandsFreeShortcutCapture.SelectionLength = 0;
        }

        /// <summary>
        /// Both boxes are always redrawn together from the stored fields. "Press keys" is shown
        /// when BuildHotkeyText returns blank, as it does for a cleared slot.
        /// </summary>
        private void UpdateShortcutText()
        {
            var quickText = clsHelper.BuildHotkeyText(_quickMods, _quickKey, _quickSide);
            if (string.IsNullOrWhiteSpace(quickText))
                quickText = "Press keys";
            txtQuickShortcutCapture.Text = quickText;

            var handsFreeText = clsHelper.BuildHotkeyText(_handsFreeMods, _handsFreeKey, _handsFreeSide);
            if (string.IsNullOrWhiteSpace(handsFreeText))
                handsFreeText = "Press keys";
            txtHandsFreeShortcutCapture.Text = handsFreeText;
        }

        /// <summary>
        /// Any target other than QuickRecording writes into the hands-free slot.
        /// </summary>
        private void SetCurrentTargetHotkey(ModifierKeys mods, Key key, clsHelper.ModSide side = clsHelper.ModSide.None)
        {
            if (_activeTarget == CaptureTarget.QuickRecording)
            {
                _quickMods = mods;
                _quickKey = key;
                _quickSide = side;
            }
            else
            {
                _handsFreeMods = mods;
                _handsFreeKey = key;
                _handsFreeSide = side;
            }
        }

        /// <summary>
        /// The checks run in a fixed order and stop at the first failure. Each failure shows a
        /// warning with the same trailing argument and focuses the box at fault. Nothing is saved
        /// unless every check passes.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // A slot is only treated as empty when it has neither modifiers nor a key; a
            // modifier-only combination gets past this check.
            if (_quickMods == ModifierKeys.None && _quickKey == Key.None)
            {
                clsHelper.ShowMessage("Please set quick recording shortcut.", clsHelper.MessageDisplayLevel.Warning, 5);
                txtQuickShortcutCapture.Focus();
                return;
            }

            if (_handsFreeMods == ModifierKeys.None && _handsFreeKey == Key.None)
            {
                clsHelper.ShowMessage("Please set hands-free recording shortcut.", clsHelper.MessageDisplayLevel.Warning, 5);
                txtHandsFreeShortcutCapture.Focus();
                return;
            }

            if (IsReservedOrInvalidHotkey(_quickMods, _quickKey, out var quickError))
            {
                clsHelper.ShowMessage(quickError, clsHelper.MessageDisplayLevel.Warning, 5);
                txtQuickShortcutCapture.Focus();
                return;
            }

            if (IsReservedOrInvalidHotkey(_handsFreeMods, _handsFreeKey, out var handsFreeError))
            {
                clsHelper.ShowMessage(handsFreeError, clsHelper.MessageDisplayLevel.Warning, 5);
                txtHandsFreeShortcutCapture.Focus();
                return;
            }

            // The two shortcuts count as identical when their modifiers match, their normalized
            // keys match and SidesOverlap reports an overlap between their sides.
            if (_quickMods == _handsFreeMods && NormalizeKey(_quickKey) == NormalizeKey(_handsFreeKey) &&
                clsHelper.SidesOverlap(_quickSide, _handsFreeSide))
            {
                clsHelper.ShowMessage("Quick recording and hands-free shortcuts cannot be the same.", clsHelper.MessageDisplayLevel.Warning, 5);
                txtHandsFreeShortcutCapture.Focus();
                return;
            }

            // The two entries being edited are excluded so their old stored values do not count as
            // conflicts with their new ones.
            var excludeNames = new HashSet<string>(StringComparer.Ordinal) { "QuickRecording", "StartStopRecord" };
            if (HasHotkeyConflict(_quickMods, _quickKey, _quickSide, excludeNames, out var quickConflict))
            {
                clsHelper.ShowMessage(
                    $"This hotkey ({clsHelper.BuildHotkeyText(_quickMods, _quickKey, _quickSide)}) is already assigned to \"{quickConflict}\".",
                    clsHelper.MessageDisplayLevel.Warning, 5);
                txtQuickShortcutCapture.Focus();
                return;
            }
            if (HasHotkeyConflict(_handsFreeMods, _handsFreeKey, _handsFreeSide, excludeNames, out var handsFreeConflict))
            {
                clsHelper.ShowMessage(
                    $"This hotkey ({clsHelper.BuildHotkeyText(_handsFreeMods, _handsFreeKey, _handsFreeSide)}) is already assigned to \"{handsFreeConflict}\".",
                    clsHelper.MessageDisplayLevel.Warning, 5);
                txtHandsFreeShortcutCapture.Focus();
                return;
            }

            // For each slot, the order is: persist it with its side, refresh the display string in
            // clsHelper, then register it. RegisterHotKey receives only the modifiers and a
            // one-key array; the side is not passed to it.
            clsHelper.SaveHotkeyToIni("QuickRecording", _quickMods, _quickKey, _quickSide);
            clsHelper.hotkeyQuickRecording = clsHelper.BuildHotkeyText(_quickMods, _quickKey, _quickSide);
            frmRecord.HotKeyManager.RegisterHotKey("QuickRecording", _quickMods, new[] { _quickKey });

            clsHelper.SaveHotkeyToIni("StartStopRecord", _handsFreeMods, _handsFreeKey, _handsFreeSide);
            clsHelper.hotkeyStartRecord = clsHelper.BuildHotkeyText(_handsFreeMods, _handsFreeKey, _handsFreeSide);
            frmRecord.HotKeyManager.RegisterHotKey("StartStopRecord", _handsFreeMods, new[] { _handsFreeKey });

            // Any open settings windows re-read both hotkeys from clsHelper so their displays
            // match what was just saved.
            foreach (var window in Application.Current.Windows.OfType<frmSetting>())
            {
                window.SyncStartStopHotkeyFromHelper();
                window.SyncQuickRecordingHotkeyFromHelper();
            }

            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Returns true with a message in error for the first rule the combination breaks,
        /// otherwise false with error left null.
        /// </summary>
        private static bool IsReservedOrInvalidHotkey(ModifierKeys mods, Key key, out string error)
        {
            error = null;

            // Win only works together with Ctrl or Alt.
            if (((mods & ModifierKeys.Windows) == ModifierKeys.Windows || key == Key.LWin || key == Key.RWin)
                && (mods & (ModifierKeys.Control | ModifierKeys.Alt)) == 0)
            {
                error = "The Windows key can only be used together with Ctrl or Alt.";
                return true;
            }

            // Modifier count = boolean flags; non-modifier key counts as +1.
            int modifierCount = (mods.HasFlag(ModifierKeys.Control) ? 1 : 0)
                              + (mods.HasFlag(ModifierKeys.Alt) ? 1 : 0)
                              + (mods.HasFlag(ModifierKeys.Shift) ? 1 : 0)
                              + (mods.HasFlag(ModifierKeys.Windows) ? 1 : 0)
                              + (key != Key.None ? 1 : 0);
            if (modifierCount > 3)
            {
                error = "A hotkey can use at most 3 keys.";
                return true;
            }

            // Exact (modifiers, key) pairs refused as hotkeys. Matching compares the full modifier
            // set, so Ctrl+Shift+C is not caught by the Ctrl+C entry.
            var reserved = new HashSet<(ModifierKeys mods, Key key)>
            {
                (ModifierKeys.Control, Key.C), (ModifierKeys.Control, Key.V), (ModifierKeys.Control, Key.X),
                (ModifierKeys.Control, Key.Z), (ModifierKeys.Control, Key.Y), (ModifierKeys.Control, Key.A),
                (ModifierKeys.Control, Key.S), (ModifierKeys.Control, Key.P), (ModifierKeys.Control, Key.F),
                (ModifierKeys.Control, Key.N), (ModifierKeys.Control, Key.O),
                (ModifierKeys.Alt, Key.Tab), (ModifierKeys.Alt, Key.F4),
                (ModifierKeys.Control | ModifierKeys.Alt, Key.Delete),
                (ModifierKeys.Control | ModifierKeys.Shift, Key.Escape),
                (ModifierKeys.Windows, Key.L), (ModifierKeys.Windows, Key.E), (ModifierKeys.Windows, Key.R),
                (ModifierKeys.Control, Key.T),
                (ModifierKeys.Windows, Key.D),
                (ModifierKeys.Control | ModifierKeys.Windows, Key.D),
                (ModifierKeys.Control | ModifierKeys.Windows, Key.Left),
                (ModifierKeys.Control | ModifierKeys.Windows, Key.Right),
                (ModifierKeys.Control | ModifierKeys.Windows, Key.F4),
                (ModifierKeys.Control | ModifierKeys.Shift, Key.T),
                (ModifierKeys.Control, Key.R),
                (ModifierKeys.None, Key.F1), (ModifierKeys.None, Key.F2), (ModifierKeys.None, Key.F3), (ModifierKeys.None, Key.F4),
                (ModifierKeys.None, Key.F5), (ModifierKeys.None, Key.F6), (ModifierKeys.None, Key.F7), (ModifierKeys.None, Key.F8),
                (ModifierKeys.None, Key.F9), (ModifierKeys.None, Key.F10), (ModifierKeys.None, Key.F11), (ModifierKeys.None, Key.F12)
            };

            // Pairs exempted from both checks below; only the entries with ModifierKeys.None
            // affect the no-modifier rule.
            var allowedWithoutModifiers = new HashSet<(ModifierKeys mods, Key key)>
            {
                (ModifierKeys.Control, Key.H),
                (ModifierKeys.Control, Key.Tab),
                (ModifierKeys.Control | ModifierKeys.Shift, Key.Tab),
                (ModifierKeys.None, Key.Escape),
                (ModifierKeys.Control | ModifierKeys.Shift, Key.N),
                (ModifierKeys.None, Key.LWin), (ModifierKeys.None, Key.RWin),
                (ModifierKeys.None, Key.Space),
                (ModifierKeys.Control, Key.Space),
            };

            // A bare key is rejected unless its exact pair is listed above: Space alone passes,
            // while K alone fails.
            if (mods == ModifierKeys.None && key != Key.None && !allowedWithoutModifiers.Contains((mods, key)))
            {
                error = "Single keys cannot be used as hotkeys without a modifier.";
                return true;
            }
            // A pair present in both sets is allowed.
            if (reserved.Contains((mods, key)) && !allowedWithoutModifiers.Contains((mods, key)))
            {
                error = $"This hotkey ({clsHelper.BuildHotkeyText(mods, key)}) is reserved by the system.";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scans every registered hotkey except the excluded names and returns the name of the
        /// first one that shares the same modifiers and normalized key and whose side overlaps. A
        /// missing side entry counts as ModSide.None.
        /// </summary>
        private static bool HasHotkeyConflict(ModifierKeys mods, Key key, clsHelper.ModSide side, HashSet<string> excludeNames, out string conflictName)
        {
            conflictName = null;
            foreach (var kvp in clsHelper.GlobalHotkeys)
            {
                if (excludeNames.Contains(kvp.Key))
                    continue;

                var otherSide = clsHelper.GlobalHotkeySides.TryGetValue(kvp.Key, out var s) ? s : clsHelper.ModSide.None;
                if (kvp.Value.Item1 == mods && NormalizeKey(kvp.Value.Item2) == NormalizeKey(key) && clsHelper.SidesOverlap(otherSide, side))
                {
                    conflictName = kvp.Key;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Cancel and the close button both end the dialog with a false result, leaving the stored
        /// hotkeys and registrations untouched.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Clears the quick slot and sets it as the target before focusing. The boxes then show
        /// "Press keys" until new keys are pressed, and the cleared slot would fail Save's empty
        /// check if left as is.
        /// </summary>
        private void EditQuickKeyButton_Click(object sender, RoutedEventArgs e)
        {
            _activeTarget = CaptureTarget.QuickRecording;
            _quickMods = ModifierKeys.None;
            _quickKey = Key.None;
            _quickSide = clsHelper.ModSide.None;
            _isDirty = true;
            UpdateShortcutText();
            txtQuickShortcutCapture.Focus();
        }

        /// <summary>
        /// Hands-free counterpart of the quick Edit button; it clears the hands-free slot and makes
        /// it the target.
        /// </summary>
        private void EditHandsFreeKeyButton_Click(object sender, RoutedEventArgs e)
        {
            _activeTarget = CaptureTarget.HandsFreeRecording;
            _handsFreeMods = ModifierKeys.None;
            _handsFreeKey = Key.None;
            _handsFreeSide = clsHelper.ModSide.None;
            _isDirty = true;
            UpdateShortcutText();
            txtHandsFreeShortcutCapture.Focus();
        }
    }
}
