/*
 * Turns a hotkey definition (modifier flags, a key list and a side preference) into every concrete
 * set of physical keys that should trigger it, plus helpers to normalize and print key sets.
 * BuildExpectedCombos folds any modifier keys found in the key list into the flags and keeps the
 * rest as a base set. It then calls Expand once per active modifier, multiplying the variants by
 * one or two side choices. NormalizeCombo merges left and right modifiers so registered combos can
 * be compared with each other, while NormalizeForMatch keeps them distinct. RegisteredHotkeys is a
 * shared concurrent store whose values have the same shape as BuildExpectedCombos' arguments.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Timers;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms.Design;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

using FendaNo.Helper;
using static FendaNo.clsHelper;


namespace FendaNo;

public partial class frmRecord
{
    public static partial class HotKeyManager
    {
        /// <summary>
        /// Builds all possible combination variants based on ModifierKeys and ModSide.
        /// </summary>
        public static List<HashSet<Key>> BuildExpectedCombos(ModifierKeys mods, List<Key> keys, ModSide side)
        {
            var staticKeys = new HashSet<Key>();

            // Key.None entries are skipped. Modifier keys listed directly are merged into the
            // local copy of mods, so Ctrl given as a key behaves the same as Ctrl given as a flag.
            foreach (var k in keys.Where(k => k != Key.None))
            {
                switch (k)
                {
                    case Key.LeftCtrl:
                    case Key.RightCtrl:
                        mods |= ModifierKeys.Control;
                        break;
                    case Key.LeftAlt:
                    case Key.RightAlt:
                        mods |= ModifierKeys.Alt;
                        break;
                    case Key.LeftShift:
                    case Key.RightShift:
                        mods |= ModifierKeys.Shift;
                        break;
                    case Key.LWin:
                    case Key.RWin:
                        mods |= ModifierKeys.Windows;
                        break;
                    default:
                        staticKeys.Add(k);
                        break;
                }
            }

            // Starting from one base set lets each Expand multiply the count. For Ctrl+Shift+A
            // with no side flags: {A} becomes {A,LeftCtrl} and {A,RightCtrl}, then four sets after
            // Shift.
            var variants = new List<HashSet<Key>> { staticKeys };

            if (mods.HasFlag(ModifierKeys.Control))
            {
                // The left flag is checked first, so if both CtrlLeft and CtrlRight are set, only
                // LeftCtrl is used. With neither flag set, both sides are accepted.
                var options = side.HasFlag(ModSide.CtrlLeft) ? new[] { Key.LeftCtrl } :
                              side.HasFlag(ModSide.CtrlRight) ? new[] { Key.RightCtrl } :
                              new[] { Key.LeftCtrl, Key.RightCtrl };
                variants = Expand(variants, options);
            }
            if (mods.HasFlag(ModifierKeys.Alt))
            {
                var options = side.HasFlag(ModSide.AltLeft) ? new[] { Key.LeftAlt } :
                              side.HasFlag(ModSide.AltRight) ? new[] { Key.RightAlt } :
                              new[] { Key.LeftAlt, Key.RightAlt };
                variants = Expand(variants, options);
            }
            if (mods.HasFlag(ModifierKeys.Shift))
            {
                var options = side.HasFlag(ModSide.ShiftLeft) ? new[] { Key.LeftShift } :
                              side.HasFlag(ModSide.ShiftRight) ? new[] { Key.RightShift } :
                              new[] { Key.LeftShift, Key.RightShift };
                variants = Expand(variants, options);
            }
            if (mods.HasFlag(ModifierKeys.Windows))
            {
                var options = side.HasFlag(ModSide.WinLeft) ? new[] { Key.LWin } :
                              side.HasFlag(ModSide.WinRight) ? new[] { Key.RWin } :
                              new[] { Key.LWin, Key.RWin };
                variants = Expand(variants, options);
            }

            return variants;
        }

        /// <summary>
        /// Builds the product of the current variants and the options. Each variant is emitted once
        /// per option, in variant-major order.
        /// </summary>
        private static List<HashSet<Key>> Expand(List<HashSet<Key>> variants, Key[] options)
        {
            // The capacity is the exact result size, for example 2 variants × 2 options = 4.
            var result = new List<HashSet<Key>>(variants.Count * options.Length);
            foreach (var v in variants)
            {
                foreach (var opt in options)
                {
                    // The copy keeps siblings apart: adding opt to a shared set would leak one
                    // side's key into the other variants.
                    var newSet = new HashSet<Key>(v);
                    newSet.Add(opt);
                    result.Add(newSet);
                }
            }
            return result;
        }

        public static Key NormalizeKey(Key key)
        {
            // Right-side modifiers map to their left counterpart and all other keys pass through
            // unchanged, so {RightCtrl, A} and {LeftCtrl, A} normalize to the same set.
            return key switch
            {
                Key.LWin or Key.RWin => Key.LWin,
                Key.LeftCtrl or Key.RightCtrl => Key.LeftCtrl,
                Key.LeftAlt or Key.RightAlt => Key.LeftAlt,
                Key.LeftShift or Key.RightShift => Key.LeftShift,
                _ => key
            };
        }

        /// <summary>
        /// For comparing pressed keys against the combo list: every key keeps its full identity — left vs right modifiers
        /// are deliberately NOT collapsed. Use NormalizeCombo only when *comparing two registered combos* against each other.
        /// </summary>
        public static Key NormalizeMatchKey(Key key) => key;

        public static HashSet<Key> NormalizeCombo(IEnumerable<Key> combo)
        {
            // Building a set also merges duplicates, so {LeftCtrl, RightCtrl} becomes just
            // {LeftCtrl}.
            return combo.Select(NormalizeKey).ToHashSet();
        }

        public static HashSet<Key> NormalizeForMatch(IEnumerable<Key> combo)
        {
            // NormalizeMatchKey returns each key unchanged, so this only copies the keys into a
            // set and drops repeats.
            return combo.Select(NormalizeMatchKey).ToHashSet();
        }

        public static string ComboToString(IEnumerable<Key> combo)
        {
            // Sorting by enum name makes the text independent of set order, for example
            // {LeftShift, A} gives "A + LeftShift".
            return string.Join(" + ", combo.OrderBy(k => k.ToString()));
        }

        public static ConcurrentDictionary<string, (ModifierKeys Mods, List<Key> Keys, ModSide Side)> RegisteredHotkeys = new();
    }
}
