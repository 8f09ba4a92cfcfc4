/*
 * Builds an owned, borderless popup in code that shows the alternative spellings stored for one
 * dictionary word as removable chips, with an input row for adding more. A static field keeps one
 * popup open at a time: ShowFor closes the previous popup, and the Closed handler clears the
 * field. Add and remove both go through SaveAsync, which disables the window while the store call
 * runs. On success it redraws the chips from DictionaryStore and calls the changed callback;
 * otherwise it shows a failure message. AddAsync runs several checks before saving, and moving a
 * spelling that another word owns needs a second Add.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FendaNo.Helper;

namespace FendaNo.Control
{
    /// <summary>
    /// Popup for teaching a dictionary word the other spellings that
    /// dictation mishears it as, so they can be corrected back to this word.
    /// </summary>
    public sealed class DictionaryHearsWindow : Window
    {
        private static readonly Brush PanelBrush = new SolidColorBrush(Color.FromRgb(38, 41, 42));
        private static readonly Brush ChipBrush = new SolidColorBrush(Color.FromRgb(64, 64, 64));
        private static readonly Brush MutedBrush = new SolidColorBrush(Color.FromRgb(184, 190, 198));

        /// <summary>
        /// The popup currently open, or null. It is shared by all instances so that ShowFor can
        /// replace it.
        /// </summary>
        private static DictionaryHearsWindow _current;

        private readonly string _word;
        private readonly Action _changed;
        private readonly WrapPanel _chips;
        private readonly TextBlock _status;
        private readonly TextBox _input;
        private readonly Button _add;

        // A spelling already present under another word: the second Add confirms.
        private string _pendingMoveKey;

        /// <summary>Shows the popup for <paramref name="word"/>, replacing any other open popup.</summary>
        public static void ShowFor(Window owner, string word, Action changed)
        {
            // Closing the old popup runs its Closed handler, which nulls this field before the new
            // popup is assigned.
            _current?.Close();
            _current = new DictionaryHearsWindow(owner, word, changed);
            _current.Show();
            // Focus is set after Show so typing goes straight into the text box.
            _current._input.Focus();
        }

        private DictionaryHearsWindow(Window owner, string word, Action changed)
        {
            _word = word;
            _changed = changed;

            _chips = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };

            _status = new TextBlock
            {
                Foreground = MutedBrush,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            };

            _input = new TextBox
            {
                FontSize = 13,
                Height = 32,
                Width = 230,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(44, 44, 44)),
                Foreground = Brushes.White,
                CaretBrush = Brushes.White,
                BorderBrush = ChipBrush
            };

            _add = new Button { Content = "Add", Width = 70, Height = 32, FontSize = 13 };

            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // WPF refuses AllowsTransparency unless WindowStyle is None, so the order above
            // matters. The transparent background lets the Border's rounded corners show.
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            SizeToContent = SizeToContent.Height;
            Width = 360;

            // FindResource throws when the key is missing, so the empty catch leaves the inherited
            // font in place.
            try
            {
                FontFamily = (FontFamily)Application.Current.FindResource("PoppinsRegular");
            }
            catch { }

            var close = new Button
            {
                Content = "\u2715",
                Width = 24,
                Height = 24,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            ApplyButtonStyle(close);
            close.Click += (s, e) => Close();
            ApplyButtonStyle(_add);
            // The returned task is discarded. Exceptions from the store call are caught inside
            // SaveAsync.
            _add.Click += (s, e) => _ = AddAsync();

            _input.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // Marking Enter handled stops it from bubbling on to other handlers after
                    // AddAsync starts.
                    e.Handled = true;
                    _ = AddAsync();
                }
            };
            // Any edit, including the Clear in SaveAsync, cancels a pending move, so the
            // confirming Add must come with no change in between.
            _input.TextChanged += (s, e) => _pendingMoveKey = null;

            var header = new DockPanel();
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
            header.Children.Add(new TextBlock
            {
                Text = word,
                Foreground = Brushes.White,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            });

            var addRow = new StackPanel { Orientation = Orientation.Horizontal };
            addRow.Children.Add(_input);
            addRow.Children.Add(_add);

            var panel = new StackPanel();
            panel.Children.Add(header);
            panel.Children.Add(new TextBlock
            {
                Text = "Spellings to correct to this word, for when dictation mishears it.",
                Foreground = MutedBrush,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });
            panel.Children.Add(_chips);
            panel.Children.Add(addRow);
            panel.Children.Add(_status);

            Content = new Border
            {
                Background = PanelBrush,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(16),
                BorderBrush = ChipBrush,
                BorderThickness = new Thickness(1),
                Child = panel
            };

            Closed += (s, e) =>
            {
                // Clears the shared reference only if it still points at this window, so an older
                // popup closing never unsets a newer one.
                if (ReferenceEquals(_current, this))
                {
                    _current = null;
                }
            };
            KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Close();
                }
            };

            // Fills the chip panel from the store before the window is first shown.
            DrawChips();
        }

        private static void ApplyButtonStyle(Button button)
        {
            button.Cursor = Cursors.Hand;
            try
            {
                button.Style = (Style)Application.Current.FindResource("FixButtonStyle");
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds every chip from the store on each call. An empty list shows a "None yet."
        /// placeholder and nothing else.
        /// </summary>
        private void DrawChips()
        {
            _chips.Children.Clear();
            IReadOnlyList<string> spellings = DictionaryStore.MisspellingsOf(_word);
            if (spellings.Count == 0)
            {
                _chips.Children.Add(new TextBlock
                {
                    Text = "None yet.",
                    Foreground = MutedBrush,
                    FontSize = 12
                });
                return;
            }
            foreach (string spelling in spellings)
            {
                var remove = new Button
                {
                    Content = "\u2715",
                    Width = 18,
                    Height = 18,
                    FontSize = 9,
                    Margin = new Thickness(6, 0, 0, 0),
                    ToolTip = "Remove"
                };
                ApplyButtonStyle(remove);
                // Each Remove button's handler keeps its own spelling to pass to RemoveAsync.
                string captured = spelling;
                remove.Click += (s, e) => _ = RemoveAsync(captured);

                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new TextBlock
                {
                    Text = spelling,
                    Foreground = Brushes.White,
                    FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center
                });
                row.Children.Add(remove);

                _chips.Children.Add(new Border
                {
                    Background = ChipBrush,
                    CornerRadius = new CornerRadius(13),
                    Padding = new Thickness(10, 3, 4, 3),
                    Margin = new Thickness(0, 0, 6, 6),
                    Child = row
                });
            }
        }

        /// <summary>
        /// Treats a thrown exception the same as a false result: it logs the exception and shows
        /// the failure text. The window stays disabled for the whole await, so no second add or
        /// remove can start meanwhile.
        /// </summary>
        private async Task SaveAsync(Func<Task<bool>> save, string failure)
        {
            IsEnabled = false;
            bool saved = false;
            try
            {
                saved = await save();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[DICT-HEARS] Save failed", ex, clsHelper.MessageDisplayLevel.Warning);
            }
            IsEnabled = true;

            if (saved)
            {
                // Clearing the input also fires TextChanged, which resets _pendingMoveKey after a
                // successful move.
                _input.Clear();
                _status.Text = "";
                DrawChips();
                _changed();
            }
            else
            {
                _status.Text = failure;
            }
            _input.Focus();
        }

        /// <summary>
        /// Checks run in a fixed order against normalized keys. Blank input returns silently. The
        /// word's own spelling gets a message. A spelling already listed clears the input without
        /// saving. A spelling that is a dictionary word is refused. A spelling heard as another
        /// word needs confirmation. Only after all of these does the save run.
        /// </summary>
        private async Task AddAsync()
        {
            string spelling = _input.Text.Trim();
            string key = DictionaryCorrections.NormalizeKey(spelling);
            if (key.Length == 0)
            {
                return;
            }
            if (key == DictionaryCorrections.NormalizeKey(_word))
            {
                _status.Text = $"\"{spelling}\" is how {_word} is written.";
                return;
            }
            // A duplicate in any letter form that NormalizeKey merges is dropped quietly rather
            // than stored twice.
            if (DictionaryStore.MisspellingsOf(_word).Any(s => DictionaryCorrections.NormalizeKey(s) == key))
            {
                _input.Clear();
                return;
            }
            // The word itself would match here, but the earlier check has already caught that case
            // with its own message.
            if (DictionaryStore.Entries.Any(e => DictionaryCorrections.NormalizeKey(e.Word) == key))
            {
                _status.Text = "\"" + spelling + "\" is a word in your dictionary, so it is never corrected.";
                return;
            }

            // Finds the first entry whose heard-as list contains the key. This can be the current
            // word only if the duplicate check above missed it.
            var owner = DictionaryStore.Entries.FirstOrDefault(
                e => e.HeardAs.Any(s => DictionaryCorrections.NormalizeKey(s) == key));
            // Example: the key already belongs to entry "great". The first Add stores the key in
            // _pendingMoveKey and warns. A second Add with the same key finds it equal and falls
            // through to save under _word.
            if (owner != null && _pendingMoveKey != key)
            {
                _pendingMoveKey = key;
                _status.Text = $"\"{spelling}\" is corrected to {owner.Word}. "
                    + $"Click Add again to correct it to {_word} instead.";
                return;
            }

            await SaveAsync(() => DictionaryStore.AddMisspellingAsync(_word, spelling),
                "Spelling not saved. Check your connection and try again.");
        }

        /// <summary>
        /// Writes back the whole list with every exact, case-sensitive match of the chip's spelling
        /// removed. The list is re-read from the store at click time, not taken from when the chips
        /// were drawn.
        /// </summary>
        private Task RemoveAsync(string spelling)
        {
            return SaveAsync(
                () => DictionaryStore.SetMisspellingsAsync(
                    _word, DictionaryStore.MisspellingsOf(_word).Where(s => s != spelling)),
                "Spelling not removed. Check your connection and try again.");
        }
    }
}
