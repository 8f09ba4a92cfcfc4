/*
 * Shows a borderless, topmost popup after a dictation that lists sound-based replacements and
 * dictionary suggestions as rows the user can keep, undo, accept, ignore or respell. ShowFor keeps
 * at most one card alive through the static _current: it closes any earlier card first, and it
 * shows nothing when the setting is off or there are no rows. Each row adds to _openRows. Its
 * buttons either call Save for an async dictionary write or call Finish directly, and Finish swaps
 * the buttons for an outcome line and lowers the count. A DispatcherTimer closes the card when
 * idle and is paused while the mouse is over it or a respelling is being typed. Only the "Fix
 * spelling" path lets the window take focus, and it remembers the previous foreground window so
 * focus can be handed back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Input;
using FendaNo.Helper;

namespace FendaNo.Control
{
    public sealed class DictionaryCheckCard : Window
    {
        /// <summary>
        /// Idle time before the card closes itself. Once no rows remain open, Finish replaces this
        /// interval with 5 or 2 seconds.
        /// </summary>
        private const int AutoCloseSeconds = 12;

        private const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Set through SetNoActivate so that clicking the card does not take focus from the window
        /// the text was dictated into.
        /// </summary>
        private const int WS_EX_NOACTIVATE = 0x08000000;
        /// <summary>
        /// Always added by SetNoActivate, which keeps the card out of the taskbar and Alt+Tab list
        /// as a tool window.
        /// </summary>
        private const int WS_EX_TOOLWINDOW = 0x80;

        private static readonly Brush CardBrush =
            new SolidColorBrush(Color.FromRgb(38, 41, 42));
        private static readonly Brush ButtonBrush =
            new SolidColorBrush(Color.FromRgb(64, 64, 64));
        private static readonly Brush MutedBrush =
            new SolidColorBrush(Color.FromRgb(184, 190, 198));

        /// <summary>
        /// Closed clears this only while it still points at the closing card, so a late close of an
        /// older card cannot null out a newer one.
        /// </summary>
        private static DictionaryCheckCard _current;

        private readonly System.Windows.Threading.DispatcherTimer _closeTimer =
            new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(AutoCloseSeconds) };
        private readonly StackPanel _rows = new StackPanel();
        /// <summary>
        /// Starts as the dictated text. Each Undo rewrites it, so a second Undo copies text that
        /// already has the first reversal in it.
        /// </summary>
        private string _text;
        /// <summary>
        /// Rows still waiting for a choice. NewRow raises it and Finish lowers it.
        /// </summary>
        private int _openRows;
        /// <summary>
        /// True while the respelling box is shown. It stops MouseLeave from restarting the close
        /// timer mid-edit.
        /// </summary>
        private bool _editing;
        /// <summary>
        /// Window that was in front when editing began. IntPtr.Zero means there is nothing to
        /// restore.
        /// </summary>
        private IntPtr _returnFocusTo = IntPtr.Zero;

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        public static void ShowFor(string finalText, IReadOnlyList<DictionaryChange> changes)
        {
            if (!clsHelper.defaultShowSpellingSuggestions)
            {
                _current?.Close();
                return;
            }

            var text = finalText ?? "";
            // Only changes of kind "sound" get a row. Other kinds of change are not shown.
            var guessed = changes.Where(c => c.Kind == "sound").ToList();
            var suggestions = DictionaryStore.Suggestions(text);
            // The earlier card is closed before the emptiness check, so a stale card never
            // outlives a newer dictation that has nothing to show.
            _current?.Close();
            if (guessed.Count == 0 && suggestions.Count == 0)
            {
                return;
            }
            _current = new DictionaryCheckCard(text, guessed, suggestions);
            _current.Show();
        }

        /// <summary>
        /// Builds the card with all fix rows first, then one row per suggestion. Nothing is shown
        /// until ShowFor calls Show.
        /// </summary>
        private DictionaryCheckCard(string text, List<DictionaryChange> guessed,
            List<DictionarySuggestion> suggestions)
        {
            _text = text;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            SizeToContent = SizeToContent.WidthAndHeight;
            MaxWidth = 460;

            var title = new TextBlock
            {
                Text = "Check spellings",
                Foreground = Brushes.White,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            var panel = new StackPanel();
            panel.Children.Add(title);
            panel.Children.Add(_rows);
            Content = new Border
            {
                Background = CardBrush,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 10, 14, 12),
                Margin = new Thickness(4),
                Child = panel
            };
            // If the font resource is missing, the exception is swallowed and the default font
            // stays.
            try { FontFamily = (FontFamily)Application.Current.FindResource("PoppinsRegular"); } catch { }

            foreach (var change in guessed)
            {
                AddFixRow(change);
            }
            foreach (var suggestion in suggestions)
            {
                // Any type other than "near" is treated as a name suggestion.
                if (suggestion.Type == "near")
                {
                    AddNearRow(suggestion);
                }
                else
                {
                    AddNameRow(suggestion);
                }
            }

            // The window handle exists only from SourceInitialized on, so the extended style can't
            // be set any earlier.
            SourceInitialized += (s, e) => SetNoActivate(true);
            // With SizeToContent the size changes whenever rows finish or the edit box appears, so
            // the card is re-anchored each time.
            SizeChanged += (s, e) => PlaceOnScreen();
            MouseEnter += (s, e) => _closeTimer.Stop();
            MouseLeave += (s, e) => { if (!_editing) { _closeTimer.Start(); } };
            _closeTimer.Tick += (s, e) => Close();
            Closed += (s, e) =>
            {
                _closeTimer.Stop();
                if (ReferenceEquals(_current, this)) { _current = null; }
                // If the card closes during a respelling, focus still goes back to the window it
                // was taken from.
                ReturnFocus();
                KeepOverlayOnTop();
            };
            // Both here and on close, the recording overlay is asked to reassert itself, so that
            // this topmost card never stays above it.
            Loaded += (s, e) => { _closeTimer.Start(); KeepOverlayOnTop(); };
        }

        private void SetNoActivate(bool noActivate)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // WS_EX_TOOLWINDOW is always ORed in and only the no-activate bit is toggled. Turning
            // it off masks it out with the complement and keeps the other bits.
            var ex = GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TOOLWINDOW;
            SetWindowLong(hwnd, GWL_EXSTYLE, noActivate ? (ex | WS_EX_NOACTIVATE) : (ex & ~WS_EX_NOACTIVATE));
        }

        private void ReturnFocus()
        {
            // The handle is cleared after use, so Finish and then Closed do not both push the same
            // window to the front.
            if (_returnFocusTo == IntPtr.Zero)
            {
                return;
            }
            SetForegroundWindow(_returnFocusTo);
            _returnFocusTo = IntPtr.Zero;
        }

        private void PlaceOnScreen()
        {
            // Before the first layout the actual sizes are 0, and placing then would anchor a
            // zero-sized card.
            if (ActualWidth <= 0 || ActualHeight <= 0) { return; }
            var cursor = System.Windows.Forms.Control.MousePosition;
            var point = new ScreenDpiHelper.POINT(cursor.X, cursor.Y);
            var scale = ScreenDpiHelper.GetScaleFactor(
                ScreenDpiHelper.MonitorFromPoint(point, 2u));
            // WorkingArea is in physical pixels, and dividing by the monitor scale converts it to
            // WPF units. For example, at scale 1.5 with a right edge of 2880 and width 400, Left =
            // 1920 - 400 - 20 = 1500. With a bottom of 1560 and height 200, Top = 1040 - 200 - 90
            // = 750. Math.Max keeps an oversized card from going past the left or top edge.
            var screen = System.Windows.Forms.Screen.FromPoint(cursor).WorkingArea;
            Left = Math.Max(screen.Left / scale, screen.Right / scale - ActualWidth - 20);
            Top = Math.Max(screen.Top / scale, screen.Bottom / scale - ActualHeight - 90);
        }

        private static void KeepOverlayOnTop()
        {
            // Queued at Background priority, so it runs after the current show or close work has
            // been processed.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                var app = Application.Current;
                if (app == null)
                {
                    return;
                }
                app.Windows.OfType<frmRecord>().FirstOrDefault()?.ReassertTopmost();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// The message TextBlock is always child 0. Finish, Save and BeginFixSpelling rely on it,
        /// treating child 1 as the button or edit panel.
        /// </summary>
        private StackPanel NewRow(string message)
        {
            _openRows++;
            var row = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
            row.Children.Add(new TextBlock
            {
                Text = message,
                Foreground = Brushes.White,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 5)
            });
            _rows.Children.Add(row);
            return row;
        }

        private static Button NewButton(string label, RoutedEventHandler onClick)
        {
            var button = new Button
            {
                Content = label,
                Foreground = Brushes.White,
                Background = ButtonBrush,
                FontSize = 12,
                Height = 28,
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(0)
            };
            // If the style resource is missing, the inline property values above are kept.
            try { button.Style = (Style)Application.Current.FindResource("FixButtonStyle"); } catch { }
            button.Click += onClick;
            return button;
        }

        private static void AddButtons(StackPanel row, params Button[] buttons)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var button in buttons)
            {
                panel.Children.Add(button);
            }
            row.Children.Add(panel);
        }

        /// <summary>
        /// Keeps the row's message and replaces everything after it with a muted outcome line, then
        /// updates the close timer.
        /// </summary>
        private void Finish(StackPanel row, string outcome)
        {
            while (row.Children.Count > 1)
            {
                row.Children.RemoveAt(1);
            }
            row.Children.Add(new TextBlock
            {
                Text = outcome,
                Foreground = MutedBrush,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            });
            _editing = false;
            ReturnFocus();
            // For example, with three rows the first two calls leave 2 and then 1, and each
            // restarts the timer at its current interval unless the pointer is on the card. The
            // third call reaches 0 and falls through.
            if (--_openRows > 0)
            {
                if (!IsMouseOver)
                {
                    _closeTimer.Start();
                }
                return;
            }
            _closeTimer.Stop();
            // Outcomes that mention the clipboard (the Undo result) stay 5 seconds so they can be
            // read. Others close after 2.
            _closeTimer.Interval = TimeSpan.FromSeconds(outcome.Contains("clipboard") ? 5 : 2);
            _closeTimer.Start();
        }

        /// <summary>
        /// A false result and a thrown exception both lead to the failure text. As an async void
        /// handler, it must catch here, because nothing awaits it.
        /// </summary>
        private async void Save(StackPanel row, Func<System.Threading.Tasks.Task<bool>> save, string outcome)
        {
            if (row.Children.Count > 1)
            {
                // Disables the buttons, or during a respelling the text box and Save button, so a
                // second click can't start another write.
                row.Children[1].IsEnabled = false;
            }
            var saved = false;
            try
            {
                saved = await save();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[DICT-CARD] Save failed", ex, clsHelper.MessageDisplayLevel.Warning);
            }
            // If the card closed while the write was pending, the row is not updated.
            if (IsLoaded)
            {
                Finish(row, saved ? outcome : "Couldn't save. Check your connection and try again in Settings.");
            }
        }

        /// <summary>
        /// Keep stores To as the correct form of From. Undo blocks this swap and ignores From, then
        /// reverses the word in _text and copies the result for pasting.
        /// </summary>
        private void AddFixRow(DictionaryChange change)
        {
            var row = NewRow($"Fixed {change.From} → {change.To}, it sounded like your word");
            AddButtons(row,
                NewButton("Keep", (s, e) => Save(row,
                    () => DictionaryStore.AddMisspellingAsync(change.To, change.From),
                    "Saved. Fixed everywhere from now on.")),
                NewButton("Undo", (s, e) =>
                {
                    DictionaryStore.AddException(change.From, change.To);
                    DictionaryStore.AddIgnored(change.From);
                    _text = DictionaryCorrections.ReplaceWord(_text, change.To, change.From);
                    try
                    {
                        ClipboardHelper.CopyText(_text);
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.Log("[DICT-CARD] Undo clipboard failed", ex, clsHelper.MessageDisplayLevel.Warning);
                    }
                    Finish(row, "Won't change it again. The original text is on your clipboard, paste it to replace.");
                }));
        }

        /// <summary>
        /// Yes stores Suggestion as the correct form of Word. No adds Word to the ignored list.
        /// </summary>
        private void AddNearRow(DictionarySuggestion suggestion)
        {
            var row = NewRow($"{suggestion.Word}: did you mean {suggestion.Suggestion}?");
            AddButtons(row,
                NewButton("Yes, always", (s, e) =>
                {
                    Track(suggestion, "accept");
                    Save(row,
                        () => DictionaryStore.AddMisspellingAsync(suggestion.Suggestion, suggestion.Word),
                        "Saved. Fixed from your next dictation.");
                }),
                NewButton("No", (s, e) =>
                {
                    Track(suggestion, "ignore");
                    DictionaryStore.AddIgnored(suggestion.Word);
                    Finish(row, "Won't ask about this again.");
                }));
        }

        /// <summary>
        /// Three choices: add the word as spelled, respell it in an inline box, or ignore it.
        /// </summary>
        private void AddNameRow(DictionarySuggestion suggestion)
        {
            var row = NewRow($"{suggestion.Word} looks like a name.");
            AddButtons(row,
                NewButton("Yes, add to dictionary", (s, e) =>
                {
                    Track(suggestion, "add");
                    Save(row, () => DictionaryStore.AddWordAsync(suggestion.Word), "Added to your dictionary.");
                }),
                NewButton("Fix spelling", (s, e) => BeginFixSpelling(row, suggestion)),
                NewButton("Ignore", (s, e) =>
                {
                    Track(suggestion, "ignore");
                    DictionaryStore.AddIgnored(suggestion.Word);
                    Finish(row, "Won't ask about this again.");
                }));
        }

        /// <summary>
        /// The call's result is not awaited, so this try only catches what is thrown while starting
        /// it. Tracking never blocks or fails a row.
        /// </summary>
        private static void Track(DictionarySuggestion suggestion, string action)
        {
            try
            {
                frmRecord.Mixpanel?.TrackSpellingSuggestionActionAsync(suggestion.Type, action, suggestion.Confidence);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[DICT-CARD] Tracking failed", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        private void BeginFixSpelling(StackPanel row, DictionarySuggestion suggestion)
        {
            var heard = suggestion.Word;
            _editing = true;
            _closeTimer.Stop();
            // Taken before Activate, which would otherwise make this card the foreground window.
            _returnFocusTo = GetForegroundWindow();
            // The no-activate style is removed so that Activate and the text box can get keyboard
            // focus.
            SetNoActivate(false);

            // Drops the row's buttons but keeps its message, so the edit panel becomes child 1 for
            // Save to disable.
            while (row.Children.Count > 1)
            {
                row.Children.RemoveAt(1);
            }
            var input = new TextBox
            {
                Text = heard,
                FontSize = 13,
                Width = 220,
                Height = 28,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(44, 44, 44)),
                Foreground = Brushes.White,
                CaretBrush = Brushes.White,
                BorderBrush = ButtonBrush
            };
            // This local function hides the Save method. That is why the write below goes through
            // this.Save.
            void Save()
            {
                var corrected = input.Text.Trim();
                // An empty entry, or one that normalizes to the same key as the heard word, is not
                // saved, and the box keeps focus for more typing.
                if (corrected.Length == 0 || DictionaryCorrections.NormalizeKey(corrected) == DictionaryCorrections.NormalizeKey(heard))
                {
                    input.Focus();
                    return;
                }
                Track(suggestion, "fix");
                this.Save(row, () => DictionaryStore.AddMisspellingAsync(corrected, heard),
                    $"Saved. {heard} becomes {corrected} from your next dictation.");
            }
            input.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // Marks Enter as handled so nothing else reacts to it after the save starts.
                    e.Handled = true;
                    Save();
                }
            };
            var editRow = new StackPanel { Orientation = Orientation.Horizontal };
            editRow.Children.Add(input);
            editRow.Children.Add(NewButton("Save", (s, e) => Save()));
            row.Children.Add(editRow);

            // Activate must come before Focus, because otherwise the box would get logical focus
            // in a window that has no keyboard focus.
            Activate();
            input.Focus();
            input.SelectAll();
        }
    }
}
