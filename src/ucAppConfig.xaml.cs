/*
 * Builds a read-only settings and debug view as a column of dark cards inside ConfigPanel. Reload
 * clears the panel and adds three cards in fixed order: an overview of the current clsHelper
 * settings, the saved dictionary words, and the raw API snapshot from ApiDebugStore and
 * DebugLogExport. Each section composes the small static helpers Tb, KvRow, Separator and Card,
 * which turn hex strings into brushes through ucApiHistory.Brush. Nothing is cached between calls,
 * so the displayed values are only as current as the last Reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using FendaNo.Control;
using FendaNo.Helper;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for ucAppConfig.xaml
    /// </summary>
    public partial class ucAppConfig : UserControl
    {
        /// <summary>
        /// One shared monospaced font, applied only to TextBlocks built with mono set, such as the
        /// JSON boxes.
        /// </summary>
        private static readonly FontFamily Mono = new FontFamily("Consolas");

        public ucAppConfig()
        {
            InitializeComponent();
        }

        /// <summary>Rebuilds all sections so values always reflect current settings.</summary>
        public void Reload()
        {
            // Clearing first makes Reload replace the cards; without it every call would append
            // another set of three.
            ConfigPanel.Children.Clear();
            ConfigPanel.Children.Add(BuildOverview());
            ConfigPanel.Children.Add(BuildDictionary());
            ConfigPanel.Children.Add(BuildRawSnapshot());
        }

        /// <summary>
        /// Delegates entirely to DebugLogExport.ExportConfig; this control adds no state of its own
        /// to the export.
        /// </summary>
        private void ExportMail_Click(object sender, RoutedEventArgs e)
        {
            DebugLogExport.ExportConfig();
        }

        // ----------------- sections -----------------

        private FrameworkElement BuildOverview()
        {
            var dict = DictWords();
            // The language count is just 1 when any word exists and 0 otherwise, so 12 words show
            // as "1 language • 12 words" and none as "0 languages • 0 words".
            int langs = dict.Count > 0 ? 1 : 0;

            var stack = new StackPanel();
            stack.Children.Add(Title("Overview"));
            // The ID suffix appears only for a positive ID, e.g. prompt "Summarize" with ID 3
            // gives "Summarize (ID: 3)"; a blank prompt shows as "—".
            KvRow(stack, "Current Prompt", Blank(clsHelper.defaultPrompt) + (clsHelper.defaultPromptId > 0 ? $" (ID: {clsHelper.defaultPromptId})" : ""));
            KvRow(stack, "OpenAI STT Model", Blank(clsHelper.defaultwhisperModel));
            KvRow(stack, "Chat Completion Model", Blank(clsHelper.defaultPromptModel));
            KvRow(stack, "Dictionary", $"{langs} language{(langs == 1 ? "" : "s")} • {dict.Count} word{(dict.Count == 1 ? "" : "s")}");
            return Card(stack);
        }

        private FrameworkElement BuildDictionary()
        {
            var words = DictWords();
            // A null or blank language setting falls back to "en" for the heading.
            string lang = string.IsNullOrWhiteSpace(clsHelper.defaultTrnascribeLanguage) ? "en" : clsHelper.defaultTrnascribeLanguage;

            var stack = new StackPanel();
            // The lambda captures this build's word list, so the copy button yields every word as
            // of the last Reload, not only the six shown.
            stack.Children.Add(HeaderWithCopy("Dictionary Details", () => string.Join(", ", words)));
            if (words.Count == 0)
            {
                stack.Children.Add(Tb("No dictionary entries saved.", "#BDBDBD", 13, false, null, false));
            }
            else
            {
                stack.Children.Add(Tb(lang, "#FFFFFF", 13, bold: true, new Thickness(0, 8, 0, 2)));
                var shown = string.Join(", ", words.Take(6));
                // With 9 words the first six are shown followed by ", +3 more"; with 6 or fewer,
                // more is zero or negative and the plain list is shown.
                int more = words.Count - 6;
                stack.Children.Add(Tb(more > 0 ? $"{shown}, +{more} more" : shown, "#E8E8E8", 12, false, null, true));
            }
            return Card(stack);
        }

        /// <summary>
        /// Splits on commas and newlines, trims each piece and drops blanks, so "a, b,\n ,c" gives
        /// [a, b, c]; a null setting gives an empty list.
        /// </summary>
        private static List<string> DictWords() => (clsHelper.defaultSpecialWords ?? "")
            .Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim()).Where(w => w.Length > 0).ToList();

        /// <summary>Snapshot of the most recent raw API request/response per client (from ApiDebugStore),
        /// shown as JSON with a copy button for the whole snapshot.</summary>
        private FrameworkElement BuildRawSnapshot()
        {
            var stack = new StackPanel();
            // The snapshot JSON is produced when the chip is clicked, so the copied text can be
            // newer than the boxes rendered at build time.
            stack.Children.Add(HeaderWithCopy("Raw API Debug Snapshot", () => DebugLogExport.RawApiSnapshotJson()));

            var logs = ApiDebugStore.GetLogs();
            if (logs.Count == 0)
            {
                stack.Children.Add(Tb("No API calls recorded.", "#BDBDBD", 12, false, new Thickness(0, 6, 0, 0)));
            }
            else
            {
                for (int i = 0; i < logs.Count; i++)
                {
                    // Separators go only between entries, never before the first one.
                    if (i > 0) stack.Children.Add(Separator());
                    stack.Children.Add(JsonBox(DebugLogExport.ApiLogEntryJson(logs[i])));
                }
            }
            // The clients block is appended whether or not any API calls were logged.
            stack.Children.Add(Separator());
            stack.Children.Add(Tb("clients", "#888888", 11, true, new Thickness(0, 6, 0, 2)));
            stack.Children.Add(JsonBox(DebugLogExport.ApiClientsJson()));
            return Card(stack);
        }

        private FrameworkElement JsonBox(string json)
        {
            var border = new Border
            {
                Background = ucApiHistory.Brush("#1A1A1A"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 6, 0, 0)
            };
            border.Child = Tb(json, "#E8E8E8", 11, false, mono: true, wrap: true);
            return border;
        }

        private static Border Separator() => new Border
        {
            Height = 1,
            Background = ucApiHistory.Brush("#2A2A2A"),
            Margin = new Thickness(0, 10, 0, 0)
        };

        /// <summary>
        /// Null, empty and whitespace-only strings all render as an em dash.
        /// </summary>
        private static string Blank(string s) => string.IsNullOrWhiteSpace(s) ? "—" : s;

        // ----------------- builders -----------------

        private static TextBlock Title(string text) => Tb(text, "#FFFFFF", 15, bold: true, new Thickness(0, 0, 0, 8));

        private FrameworkElement HeaderWithCopy(string title, Func<string> textToCopy)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var t = Tb(title, "#FFFFFF", 15, bold: true);
            Grid.SetColumn(t, 0);
            grid.Children.Add(t);

            var icon = new Image
            {
                Width = 14,
                Height = 14,
                Source = (ImageSource)FindResource("CopyIcon"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var chip = new Border
            {
                Width = 28,
                Height = 28,
                Background = ucApiHistory.Brush("#333333"),
                CornerRadius = new CornerRadius(8),
                Cursor = Cursors.Hand,
                Child = icon
            };
            chip.MouseLeftButtonUp += (_, _) =>
            {
                // Exceptions from textToCopy, the clipboard or the toast are all swallowed, and
                // then no "Copied" toast is shown.
                try { Clipboard.SetText(textToCopy()); ucToastMessage.ShowToast("Copied", 2, clsHelper.MessageDisplayLevel.Info); }
                catch { /* clipboard may be locked momentarily */ }
            };
            Grid.SetColumn(chip, 1);
            grid.Children.Add(chip);
            return grid;
        }

        private static void KvRow(StackPanel host, string key, string value)
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            // The star column takes the remaining width for the key while the auto column sizes to
            // the value, which is right-aligned against the card edge.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var k = Tb(key, "#888888", 13);
            Grid.SetColumn(k, 0);
            row.Children.Add(k);

            var v = Tb(value, "#FFFFFF", 13, bold: true);
            v.HorizontalAlignment = HorizontalAlignment.Right;
            v.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(v, 1);
            row.Children.Add(v);

            host.Children.Add(row);
        }

        /// <summary>
        /// Only the options that differ from TextBlock defaults are applied; a null margin leaves
        /// the default margin in place.
        /// </summary>
        private static TextBlock Tb(string text, string hex, double size, bool bold = false, Thickness? margin = null, bool wrap = false, bool mono = false)
        {
            var tb = new TextBlock { Text = text, Foreground = ucApiHistory.Brush(hex), FontSize = size, VerticalAlignment = VerticalAlignment.Center };
            if (mono) tb.FontFamily = Mono;
            if (bold) tb.FontWeight = FontWeights.Bold;
            if (wrap) tb.TextWrapping = TextWrapping.Wrap;
            if (margin.HasValue) tb.Margin = margin.Value;
            return tb;
        }

        /// <summary>
        /// Every section is wrapped in the same rounded, bordered card with fixed padding and
        /// spacing.
        /// </summary>
        private static Border Card(UIElement child) => new Border
        {
            Background = ucApiHistory.Brush("#1E1E1E"),
            BorderBrush = ucApiHistory.Brush("#2A2A2A"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Margin = new Thickness(8, 5, 8, 5),
            Padding = new Thickness(14),
            Child = child
        };
    }
}
