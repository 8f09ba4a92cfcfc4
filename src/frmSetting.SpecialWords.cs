/*
 * Keeps the settings window's personal dictionary. It reads the comma-separated
 * clsHelper.defaultSpecialWords into a sorted list with case-insensitive duplicates removed, shows
 * the words as removable tags in batches, and filters them as the user types. After each add,
 * remove or clear, it writes the whole list back through APIHelper.SaveSpecialWords. allWords,
 * filteredWords and currentIndex are shared: every reload or search rebuilds filteredWords and
 * resets currentIndex to 0 before LoadNextBatchAsync adds tags. A failed save reloads from
 * defaultSpecialWords, which this code sets only after a successful save. The same class part also
 * renders debug logs, animates the confirmation overlays and switches the Transcribe/Translate
 * mode.
 */
using NAudio.CoreAudioApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using FendaNo.Helper;
using static FendaNo.frmSetting;
using Color = System.Windows.Media.Color;
using FontFamily = System.Windows.Media.FontFamily;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for frmSetting.xaml
    /// </summary>
    public partial class frmSetting : Window
    {
        // The dictionary words (sorted), the ones the search matches, and how many of those are shown.
        private List<string> allWords = new List<string>();
        private string[] filteredWords = Array.Empty<string>();
        /// <summary>
        /// Serves both as the count of tags already added from filteredWords and as the index of
        /// the next entry to render.
        /// </summary>
        private int currentIndex = 0;

        /// <summary>
        /// Maps a duration to a colour string: null gives grey, and the thresholds are tested in
        /// order. For example, 450 fails &lt; 300 and matches &lt; 1000, which gives "#FFB74D",
        /// while 1000 or more falls through to red.
        /// </summary>
        private static string DurColor(long? ms) => ms switch
        {
            null       => "#BDBDBD",
            < 300      => "#81C784",
            < 1000     => "#FFB74D",
            _          => "#FF8A8A"
        };

        /// <summary>
        /// Only the exact, case-sensitive strings "recv" and "sent" get their own colour; null or
        /// any other direction gets "#777777".
        /// </summary>
        private static string DirColor(string? d) => d == "recv" ? "#4FC3F7"
                                                     : d == "sent" ? "#81C784"
                                                     : "#777777";

        /// <summary>
        /// Writes a header, then one line per snapshot entry. The key is left-aligned and padded to
        /// 16 characters, and longer keys are not cut.
        /// </summary>
        private void AppendConfig(FlowDocument doc)
        {
            AddLine(doc, CRun("=== CURRENT APP CONFIG ===", "#8B8BFF"));
            foreach (var kv in ApiDebugStore.GetConfigSnapshot())
                AddLine(doc, CRun($"{kv.Key,-16}: ", "#777777"), CRun(kv.Value, "#E0E0E0"));
        }

        /// <summary>
        /// Lists the API calls in reverse order of storage, so the last stored entry prints first.
        /// With three logs, i=2 prints "#1" and i=0 prints "#3".
        /// </summary>
        private void AppendApi(FlowDocument doc)
        {
            var logs = ApiDebugStore.GetLogs();
            AddLine(doc, CRun($"=== API CALLS (last {logs.Count}) ===", "#8B8BFF"));
            // With an empty list the header reads "last 0", and the placeholder line ends the
            // section.
            if (logs.Count == 0)
            {
                AddLine(doc, CRun("No API calls recorded yet.", "#777777"));
                return;
            }
            for (int i = logs.Count - 1; i >= 0; i--)
            {
                var l = logs[i];
                // Uses the numeric status when one is present; otherwise it falls back to OK or
                // ERR from the Ok flag.
                string status = l.Status?.ToString() ?? (l.Ok ? "OK" : "ERR");
                AddLine(doc,
                    CRun($"#{logs.Count - i}  ", "#777777"),
                    CRun($"{l.Method,-6}", MethodColor(l.Method)),
                    CRun($" {l.Url}  ", "#E0E0E0"),
                    CRun($"[{status} {(l.Ok ? "✓" : "✗")}]", StatusColor(l.Status, l.Ok)),
                    CRun($"  {l.DurationMs?.ToString() ?? "—"}ms", DurColor(l.DurationMs)),
                    CRun($"  {FmtTime(l.Timestamp)}", "#777777"));
                // Adds error, request and response lines, indented under their call, only when
                // each value is non-empty.
                if (!string.IsNullOrEmpty(l.Error))
                    AddLine(doc, CRun($"      err: {l.Error}", "#FF8A8A"));
                if (!string.IsNullOrEmpty(l.RequestBodySummary))
                    AddLine(doc, CRun($"      req: {l.RequestBodySummary}", "#8A8A8A"));
                if (!string.IsNullOrEmpty(l.ResponseBodySummary))
                    AddLine(doc, CRun($"      res: {l.ResponseBodySummary}", "#8A8A8A"));
            }
        }

        /// <summary>
        /// Renders WebSocket sessions with the same reverse numbering as AppendApi. Each session
        /// gets a title, a timing and close line, an optional error and then its events in stored
        /// order.
        /// </summary>
        private void AppendWs(FlowDocument doc)
        {
            var sessions = WsDebugStore.GetLogs();
            AddLine(doc, CRun($"=== WEBSOCKET SESSIONS (last {sessions.Count}) ===", "#8B8BFF"));
            if (sessions.Count == 0)
            {
                AddLine(doc, CRun("No WebSocket sessions recorded yet.", "#777777"));
                return;
            }
            for (int s = sessions.Count - 1; s >= 0; s--)
            {
                var ss = sessions[s];
                // Null is treated as false here only to choose text and colour; the null case is
                // checked separately first and shown as "—" in grey.
                bool okVal = ss.Ok ?? false;
                AddLine(doc,
                    CRun($"Session {sessions.Count - s}  ", "#E0E0E0"),
                    CRun(ss.Url, "#777777"));
                AddLine(doc,
                    CRun($"   start {FmtTime(ss.Timestamp)}  dur {ss.DurationMs?.ToString() ?? "—"}ms  close={ss.CloseCode?.ToString() ?? "—"} {ss.CloseReason}  ", "#777777"),
                    CRun("outcome=" + (ss.Ok == null ? "—" : (okVal ? "ok" : "fail")), ss.Ok == null ? "#BDBDBD" : (okVal ? "#81C784" : "#FF8A8A")));
                if (!string.IsNullOrEmpty(ss.Error))
                    AddLine(doc, CRun($"   error: {ss.Error}", "#FF8A8A"));
                foreach (var e in ss.Events)
                    AddLine(doc,
                        CRun($"   [{FmtTime(e.Timestamp)}] ", "#777777"),
                        CRun($"{e.Direction,-4} ", DirColor(e.Direction)),
                        CRun($"{e.Type}  ", "#E0E0E0"),
                        CRun($"{e.PayloadSummary ?? ""}", "#8A8A8A"));
            }
        }

        private void HighlightSelectedLogButton(object sender)
        {
        }

        /// <summary>
        /// Parses defaultSpecialWords on a thread-pool thread, then continues on the UI thread to
        /// replace the state and redraw. For example, " b, a ,,A" splits into "b","a","","A", loses
        /// the empty entry, keeps the first of a/A and sorts to "a","b". Because this method is
        /// async void, callers cannot await it, and errors are caught here.
        /// </summary>
        private async void LoadSpecialWords()
        {
            try
            {
                ExceptionLogger.Log($"LoadSpecialWords() called");

                var list = await Task.Run(() =>
                    clsHelper.defaultSpecialWords
                        .Split(',', StringSplitOptions.None)
                        .Select(w => w.Trim())
                        .Where(w => !string.IsNullOrEmpty(w))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(w => w, StringComparer.OrdinalIgnoreCase)
                        .ToList()
                );

                // The steps run in order: the new list, the full filtered copy, an empty panel and
                // index 0. This lets the first batch start from word 0. The search box text is not
                // applied, so the full list is shown.
                allWords = list;
                filteredWords = allWords.ToArray();
                WordTagPanel.Children.Clear();
                currentIndex = 0;
                await LoadNextBatchAsync();

                ExceptionLogger.Log("Special dictionary loaded successfully");
            }
            catch (Exception ex)
            {
                // A load failure is shown at Debug level and logged as an error; the previous
                // allWords stays in place.
                clsHelper.ShowMessage("Error while loading words: " + ex.Message, clsHelper.MessageDisplayLevel.Debug);
                ExceptionLogger.Log("Error in LoadSpecialWords", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }


        /// <summary>
        /// Adds the next slice of filteredWords as tags and hides the load-more button once nothing
        /// is left. For example, with 45 words and a BatchSize of 20, three calls add 20, 20 and 5,
        /// and the button is hidden after the third.
        /// </summary>
        private async Task LoadNextBatchAsync()
        {
            int remaining = filteredWords.Length - currentIndex;
            if (remaining <= 0)
            {
                btnLoadMore.Visibility = Visibility.Collapsed;
                return;
            }

            int nextCount = Math.Min(BatchSize, remaining);
            for (int i = currentIndex; i < currentIndex + nextCount; i++)
                WordTagPanel.Children.Add(CreateWordTag(filteredWords[i]));

            currentIndex += nextCount;

            btnLoadMore.Visibility = currentIndex < filteredWords.Length ? Visibility.Visible : Visibility.Collapsed;

            // Yields so the dispatcher can process the newly added tags before the awaiting caller
            // continues.
            await Task.Yield();
        }

        /// <summary>
        /// The button is disabled while the batch is added and enabled again once
        /// LoadNextBatchAsync returns.
        /// </summary>
        private async void btnLoadMore_Click(object sender, RoutedEventArgs e)
        {
            btnLoadMore.IsEnabled = false;
            await LoadNextBatchAsync();
            btnLoadMore.IsEnabled = true;
        }

        /// <summary>
        /// When the view is within 10 px of the bottom, this only re-checks whether more words
        /// remain to show the button; it never loads words itself.
        /// </summary>
        private void WordScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 10)
            {
                btnLoadMore.Visibility = (currentIndex < filteredWords.Length)
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Rebuilds the tag panel from a case-insensitive substring filter of allWords each time
        /// the text changes. For example, "ap" keeps "Apple" and "grape". An empty or all-space
        /// input restores the full list.
        /// </summary>
        private async void txtSearchSpecialWord_TextChanged(object sender, TextChangedEventArgs e)
        {
            currentIndex = 0;

            string input = txtSearchSpecialWord.Text.Trim();

            filteredWords = string.IsNullOrEmpty(input) ? allWords.ToArray() : [.. allWords.Where(w => w.IndexOf(input, StringComparison.OrdinalIgnoreCase) >= 0)];

            WordTagPanel.Children.Clear();
            await LoadNextBatchAsync();

            // Show “+ Add” when the text is non‑empty AND no exact match exists
            bool exactMatchExists = filteredWords.Any(w => w.Equals(input, StringComparison.OrdinalIgnoreCase));
            // filteredWords holds every word that contains the input, so it includes any exact
            // match. "+ Add" appears only for new, non-blank text.
            btnAddFromSearch.Visibility = (!string.IsNullOrWhiteSpace(input) && !exactMatchExists) ? Visibility.Visible : Visibility.Collapsed;

            btnClearSearch.Visibility = string.IsNullOrEmpty(input) ? Visibility.Collapsed : Visibility.Visible;
        }

        // Context AddWord
        private async void btnAddFromSearch_Click(object sender, RoutedEventArgs e)
        {
            string newWord = txtSearchSpecialWord.Text.Trim();
            if (string.IsNullOrWhiteSpace(newWord)) return;

            var splitWords = newWord.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                    .Select(w => w.Trim())
                                    .Where(w => !string.IsNullOrEmpty(w))
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .ToArray();
            bool anyNew = false;
            foreach (var word in splitWords)
            {
                if (!allWords.Contains(word, StringComparer.OrdinalIgnoreCase))
                {
                    InsertWordAlphabetically(word);
                    anyNew = true;
                }
            }
            
            // Clearing the search box fires TextChanged, which redraws the panel from allWords.
            // The server save then happens only if a word was actually added.
            txtSearchSpecialWord.Clear();
            txtAddSpecialWord.Clear();
            if (anyNew) await SaveWordsToAPI();
        }

        /// <summary>
        /// Setting Text to empty fires TextChanged, which rebuilds the panel with the full list;
        /// every tag Border is then made visible.
        /// </summary>
        private void btnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            txtSearchSpecialWord.Text = "";
            foreach (Border child in WordTagPanel.Children.OfType<Border>())
                child.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Takes the input from the add box, or from the search box when the add box is empty. It
        /// splits on commas and saves only when at least one new word was added.
        /// </summary>
        private async void btnSaveSpecialDictionary_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log($"\n[SETTINGS-FLOW] ▶ Adding word(s) to special dictionary");

            // The tracking call is not awaited, so it runs alongside the save.
            frmRecord.Mixpanel?.TrackPersonalDictionaryUsedAsync("save");

            string newWord = txtAddSpecialWord.Text.Trim();

            if (string.IsNullOrEmpty(newWord))
                newWord = txtSearchSpecialWord.Text.Trim(); 

            if (string.IsNullOrEmpty(newWord)) return;

            var splitWords = newWord.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                                    .Select(w => w.Trim())
                                    .Where(w => !string.IsNullOrEmpty(w))
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .ToArray();

            bool anyNew = false;
            foreach (var word in splitWords)
            {
                if (!allWords.Contains(word, StringComparer.OrdinalIgnoreCase))
                {
                    InsertWordAlphabetically(word);
                    anyNew = true;
                }
            }
            // Only the add box is cleared here; clearing the search box after an Enter key press
            // is left to txtAddSpecialWord_KeyDown.
            txtAddSpecialWord.Clear();
            if (anyNew) await SaveWordsToAPI();
        }

        /// <summary>
        /// Sends the full dictionary as one CSV string and returns true only when the response
        /// Result is "OK". Any other result, a null response or an exception ends at the shared
        /// failure path below.
        /// </summary>
        private async Task<bool> SaveWordsToAPI()
        {
            try
            {
                ExceptionLogger.Log($"Personal Dictionary saved process started...");

                // Deduplicates and sorts again, so the saved CSV stays ordered and unique even
                // after tags were removed or added.
                allWords = allWords
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(w => w, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Joining with commas round-trips through LoadSpecialWords because every word
                // added in this class part was first split on commas.
                string wordsCSV = string.Join(",", allWords);

                var response = await APIHelper.SaveSpecialWords(wordsCSV);
                if (response?.Result == "OK")
                {
                    // The saved CSV becomes the new baseline that LoadSpecialWords restores from
                    // after a later failure.
                    clsHelper.defaultSpecialWords = wordsCSV;
                    DictionaryStore.RefreshInBackground();

                    clsHelper.ShowMessage("Personal Dictionary successfully saved.", clsHelper.MessageDisplayLevel.Debug);
                    ExceptionLogger.Log("Personal Dictionary successfully saved");

                    return true;
                }
                else
                    ExceptionLogger.Log($"Failed to save words. Try again!", null, clsHelper.MessageDisplayLevel.Error);

            }
            catch (Exception ex)
            {
                ExceptionLogger.Log($"An unexpected error occurred while saving the words.", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "SaveWordsToAPI", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "An unexpected error occurred while saving the words..");
            }

            // On failure the unsaved edits are dropped by reloading the last saved list.
            // LoadSpecialWords is not awaited, so false returns before that reload finishes.
            clsHelper.ShowMessage("Couldn't save your dictionary. Check your connection and try again.", clsHelper.MessageDisplayLevel.Error);
            LoadSpecialWords();
            return false;
        }

        /// <summary>
        /// Inserts one word into allWords and the panel in case-insensitive alphabetical order,
        /// skipping blank words and duplicates that differ only in case.
        /// </summary>
        private void InsertWordAlphabetically(string word)
        {
            word = word?.Trim();
            if (string.IsNullOrWhiteSpace(word)) return;

            if (allWords.Any(w => string.Equals(w, word, StringComparison.OrdinalIgnoreCase)))
                return; // dốc độ nhanh

            // Finds the first word that sorts after the new one. For ["apple","cherry"] and
            // "banana" this gives 1; for "zebra" it gives -1, which appends.
            int insertIndex = allWords.FindIndex(w => string.Compare(w, word, StringComparison.OrdinalIgnoreCase) > 0);

            if (insertIndex >= 0)
                allWords.Insert(insertIndex, word);
            else
                allWords.Add(word);

            Border tag = CreateWordTag(word);

            // The panel uses the same index as the list when it has that many children; otherwise
            // the tag goes at the end.
            if (insertIndex >= 0 && insertIndex < WordTagPanel.Children.Count)
                WordTagPanel.Children.Insert(insertIndex, tag);
            else
                WordTagPanel.Children.Add(tag);
        }

        /// <summary>
        /// Builds one rounded tag holding the word and a delete button. FindResource throws if
        /// "PoppinsRegular" or "FixButtonStyle" is not found.
        /// </summary>
        private Border CreateWordTag(string word)
        {
            Border tagBorder = new()
            {
                Background = new SolidColorBrush(Color.FromRgb(38,41,42)),
                CornerRadius = new CornerRadius(17),
                Margin = new Thickness(8, 0, 0, 8),
                Padding = new Thickness(15, 5, 6, 5),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };

            StackPanel sp = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };

            TextBlock txtWord = new()
            {
                Text = word,
                FontSize = 14,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontFamily = (FontFamily)Application.Current.FindResource("PoppinsRegular"),
                Foreground = Brushes.White
            };

            Button btnDelete = new Button
            {
                Content = "✕",
                FontSize = 10,
                FontFamily = (FontFamily)Application.Current.FindResource("PoppinsRegular"),
                FontWeight = FontWeights.Bold,
                Width = 20,
                Height = 20,
                Background = new SolidColorBrush(Color.FromRgb(64, 64, 64)),
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                ToolTip = "Remove",
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = (Style)System.Windows.Application.Current.FindResource("FixButtonStyle")
            };

            // The handler captures this tag's word and Border. It removes both, then saves the
            // whole remaining list; on a failed save the list reloads with the word restored.
            btnDelete.Click += async (s, e) =>
            {
                allWords.Remove(word);
                WordTagPanel.Children.Remove(tagBorder);
                await SaveWordsToAPI();
            };

            // Clicking the word opens the list of spellings dictation mishears it as; the tags show
            // no spellings, so nothing here needs redrawing when that list changes.
            txtWord.MouseLeftButtonUp += (s, e) => Control.DictionaryHearsWindow.ShowFor(this, word, () => { });

            sp.Children.Add(txtWord);
            sp.Children.Add(btnDelete);
            tagBorder.Child = sp;

            return tagBorder;
        }

        /// <summary>
        /// The confirmation overlay opens only when there is at least one word to delete.
        /// </summary>
        private void imgSpecialWordsDelete_Click(object sender, RoutedEventArgs e)
        {
            if (allWords.Count <= 0) return; // not allow to delete if there have no single word
            PlayShowAnimation(ConfirmationOverlay, ScaleTransform, TranslateTransform); // Calling the animation as Popup.
        }

        /// <summary>
        /// Hides the overlay and waits 150 ms to match the hide animation, then empties the panel
        /// and the list and saves an empty CSV.
        /// </summary>
        private async void ConfirmDelete_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log($"Started to delete the personal dictionary words..");

            frmRecord.Mixpanel?.TrackPersonalDictionaryUsedAsync("delete");

            PlayHideAnimation(ConfirmationOverlay, ScaleTransform, TranslateTransform); // Calling the animation as Popup.
            await Task.Delay(150);

            WordTagPanel.Children.Clear();
            allWords.Clear();

            // SaveWordsToAPI has already shown its error and started a reload on failure, so this
            // only skips the success message.
            if (!await SaveWordsToAPI())
                return;

            clsHelper.ShowMessage("All personal words dictonary deleted successfully.", clsHelper.MessageDisplayLevel.Info);
            ExceptionLogger.Log($"All personal words dictonary deleted successfully");
        }

        private void CancelDelete_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log($"All personal words dictonary deleted cancelled..");
            PlayHideAnimation(ConfirmationOverlay, ScaleTransform, TranslateTransform); // to close the pupup window
        }
        /// <summary>
        /// A mouse-down whose source is outside ConfirmationPanel hides both the dictionary overlay
        /// and the prompt-rules overlay.
        /// </summary>
        private void ConfirmationOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject? clickedElement = e.OriginalSource as DependencyObject;

            if (!IsClickInsideConfirmationPanel(clickedElement))
            {
                PlayHideAnimation(ConfirmationOverlay, ScaleTransform, TranslateTransform); // personal words dictionary
                PlayHideAnimation(PromptConfirmationOverlay, PromptScaleTransform, PromptTranslateTransform); // Special promp rules
            }
        }

        /// <summary>
        /// Opens the <see cref="ConfirmationOverlay"/>, making it visible and playing an animation that includes scaling and fading effects.
        /// </summary>
        /// <param name="overlay">The <see cref="Border"/> representing the overlay to be shown.</param>
        /// <param name="scale">The <see cref="ScaleTransform"/> used to animate the scaling of the overlay.</param>
        /// <param name="translate">The <see cref="TranslateTransform"/> used to animate the vertical translation of the overlay.</param>
        private void PlayShowAnimation(Border overlay, ScaleTransform scale, TranslateTransform translate)
        {
            // The overlay becomes visible at opacity 0 before the storyboard starts, so the
            // fade-in begins from transparent.
            overlay.Visibility = Visibility.Visible;
            overlay.Opacity = 0;

            // All four animations run together for 150 ms: scale grows from 0.7 to 1 and the panel
            // rises 50 px with ease-out, while opacity goes 0 to 1 linearly.
            Storyboard storyboard = new();
            Duration duration = new(TimeSpan.FromMilliseconds(150));
            QuadraticEase easeOut = new() { EasingMode = EasingMode.EaseOut };

            storyboard.Children.Add(CreateAnimation(scale, ScaleTransform.ScaleXProperty, 0.7, 1.0, duration, easeOut));
            storyboard.Children.Add(CreateAnimation(scale, ScaleTransform.ScaleYProperty, 0.7, 1.0, duration, easeOut));
            storyboard.Children.Add(CreateAnimation(translate, TranslateTransform.YProperty, 50, 0, duration, easeOut));
            storyboard.Children.Add(CreateAnimation(overlay, OpacityProperty, 0, 1, duration, null));

            storyboard.Begin();
        }
        /// <summary>
        /// Mirrors the show animation: the overlay shrinks to 0.8, drops 40 px and fades out over
        /// 150 ms.
        /// </summary>
        private void PlayHideAnimation(Border overlay, ScaleTransform scale, TranslateTransform translate)
        {
            Storyboard storyboard = new();
            Duration duration = new(TimeSpan.FromMilliseconds(150));
            QuadraticEase easeIn = new() { EasingMode = EasingMode.EaseIn };

            storyboard.Children.Add(CreateAnimation(scale, ScaleTransform.ScaleXProperty, 1.0, 0.8, duration, easeIn));
            storyboard.Children.Add(CreateAnimation(scale, ScaleTransform.ScaleYProperty, 1.0, 0.8, duration, easeIn));
            storyboard.Children.Add(CreateAnimation(translate, TranslateTransform.YProperty, 0, 40, duration, easeIn));
            storyboard.Children.Add(CreateAnimation(overlay, OpacityProperty, 1, 0, duration, null));

            // The overlay collapses only when the storyboard finishes, so the fade stays visible
            // until then.
            storyboard.Completed += (s, e) =>
            {
                overlay.Visibility = Visibility.Collapsed;
            };

            storyboard.Begin();
        }
        /// <summary>
        /// Creates a from/to double animation bound directly to the given object and property; the
        /// easing is applied only when one is passed.
        /// </summary>
        private DoubleAnimation CreateAnimation(DependencyObject target, DependencyProperty property, double from, double to, Duration duration, IEasingFunction? easing)
        {
            DoubleAnimation anim = new(from, to, duration);
            if (easing != null) anim.EasingFunction = easing;
            Storyboard.SetTarget(anim, target);
            Storyboard.SetTargetProperty(anim, new PropertyPath(property));
            return anim;
        }
        /// <summary>
        /// Walks up the visual tree from the click source to the root. A null source, or reaching
        /// the root without meeting ConfirmationPanel, returns false.
        /// </summary>
        private bool IsClickInsideConfirmationPanel(DependencyObject clickedElement)
        {
            while (clickedElement != null)
            {
                if (clickedElement == ConfirmationPanel)
                    return true;

                clickedElement = VisualTreeHelper.GetParent(clickedElement);
            }
            return false;
        }

        /// <summary>
        /// Enter runs the save handler, then clears the search box. This order works because the
        /// handler reads both text boxes before its first await.
        /// </summary>
        private void txtAddSpecialWord_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                btnSaveSpecialDictionary_Click(sender, e);
                txtSearchSpecialWord.Text = string.Empty;
            }
        }

        /// <summary>
        /// Clicks on a card border go to the same handler as its button.
        /// </summary>
        private void brdrTranscriber_Click(object sender, MouseButtonEventArgs e)
        {
            btnTranscriber_Click(sender, e);
        }
        private void brdrTranslator_Click(object sender, MouseButtonEventArgs e)
        {
            btnTranslator_Click(sender, e);
        }

        /// <summary>
        /// These literals must match the strings that ApplyTranscribeTranslatorUI accepts, or the
        /// click changes nothing.
        /// </summary>
        private void btnTranscriber_Click(object sender, RoutedEventArgs e) => SelectTranscribeTranslator("Transcribe");
        private void btnTranslator_Click(object sender, RoutedEventArgs e) => SelectTranscribeTranslator("Translate");

        /// <summary>
        /// Applies the chosen mode and saves it to the server, as the setup wizard does.
        /// </summary>
        private async void SelectTranscribeTranslator(string mode)
        {
            // The UI and defaultAPIToggle change before the server call, so they keep the new mode
            // even if the update throws.
            ApplyTranscribeTranslatorUI(mode);
            try
            {
                // Prompt settings reload only when the update returns a non-null result.
                if (await APIHelper.UpdateAudioTranscribeAPIToUse(clsHelper.defaultAPIToggle) != null)
                    await clsHelper.LoadPromptSettings();
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error occurred while save user preferenece Transcibe/Translate." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Error occurred while save user preferenece Transcibe/Translate.", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Sets defaultAPIToggle and marks the chosen card; any other mode changes nothing.
        /// </summary>
        private void ApplyTranscribeTranslatorUI(string mode)
        {
            // Any string other than the two modes returns early, which leaves the toggle and cards
            // unchanged.
            if (mode != "Transcribe" && mode != "Translate")
                return;
            clsHelper.defaultAPIToggle = mode;
            bool transcribe = mode == "Transcribe";
            // The selected card gets the shared gradient brush, and the other gets a new dark grey
            // brush.
            Brush selected = (Brush)FindResource("GoogleGradientBrush");
            Brush plain = new SolidColorBrush(Color.FromRgb(46, 46, 46));
            brdrTranscriber.BorderBrush = transcribe ? selected : plain;
            brdrTranslator.BorderBrush = transcribe ? plain : selected;
            // Loads the image variant for each card from application pack resources, so exactly
            // one card shows the "Blue" image for the chosen mode.
            imgTranscriber.Source = new BitmapImage(new Uri(transcribe ? "pack://application:,,,/Resources/BlueTranscribe.png" : "pack://application:,,,/Resources/Transcriber.png"));
            imgTranslator.Source = new BitmapImage(new Uri(transcribe ? "pack://application:,,,/Resources/Translator.png" : "pack://application:,,,/Resources/BlueTranslator.png"));
        }
    }
}
