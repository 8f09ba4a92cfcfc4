/*
 * Runs the settings window's recording-timer controls and its log viewer. Each timer keeps an
 * integer in a text box, copies it into clsHelper and saves it: the clear timer goes through
 * APIHelper.SaveUserConfig and the quick timer through clsHelper.SaveValue. The log selector hands
 * off to handlers that either show one of three reloadable history views or build a color-coded
 * FlowDocument for the shared txtLogViewer. Document builders follow a fixed order: NewLogDoc
 * resets the widest-line counter, AddLine appends paragraphs and raises it, and FinishLogDoc sizes
 * the page from it before the document is assigned to the viewer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using FendaNo.Helper;

namespace FendaNo
{
    // Recording timer handlers and the "Log" tab viewer and renderers (API / WebSocket / App config).
    public partial class frmSetting : System.Windows.Window
    {
        /// <summary>
        /// Guards the one-time subscription to RealtimeSettingsLog.ComparisonAdded made in
        /// ShowRealtimeSettingsLog, so repeated visits to that view attach the handler only once.
        /// </summary>
        private bool _rtCompareSubscribed;
        // Longest line (in characters) of the log document being built.
        private int _logMaxChars;

        /// <summary>
        /// Adds one second up to a ceiling of 120: at 120, or when the text is not an integer, the
        /// text is left unchanged, but the setting is still saved.
        /// </summary>
        private void Increase_RecordingTime_Click(object sender, RoutedEventArgs e)
        {
            if (int.TryParse(txtRecordingTime.Text, out int seconds) && seconds < 120)
                txtRecordingTime.Text = (seconds + 1).ToString();
            UpdateClearTimerSetting();
        }

        private void txtRecordingTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skipped while the window is still loading its values, so programmatic fills are not
            // rewritten.
            if (_isInitializing)
                return;
            var box = sender as TextBox;
            // Any text that is not an integer, including an empty box, becomes "0", and the caret
            // moves to the end so typing continues after it.
            if (!int.TryParse(box.Text, out _))
            {
                box.Text = "0";
                box.CaretIndex = box.Text.Length;
            }
        }

        /// <summary>
        /// Reads the clear timer from the text box, treating unparsable text as 0, and stores it in
        /// clsHelper. It then rewrites the explanation label with that number and saves the value
        /// remotely under the DiscardAudioLessFiveSec key. A null result from the save is shown as
        /// a retry warning.
        /// </summary>
        private async void UpdateClearTimerSetting()
        {
            try
            {
                // Returns quietly when either control is not available yet.
                if (txtRecordingTime == null || lblClearTimerRecording == null)
                    return;
                if (!int.TryParse(txtRecordingTime.Text, out int seconds))
                    seconds = 0;
                clsHelper.defaultClearRecoringTimer = seconds;
                lblClearTimerRecording.Text = "If you start recording and click the three-dot menu icon within the first " + seconds.ToString() + " seconds, the recording will clear and the expand menu will open automatically.";
                if (await APIHelper.SaveUserConfig(seconds.ToString(), "DiscardAudioLessFiveSec") == null)
                    clsHelper.ShowMessage("Try again later!", clsHelper.MessageDisplayLevel.Warning, 5);
            }
            catch (Exception ex)
            {
                // Any exception is shown as a debug message and logged locally. It is also sent
                // through LogData with the inner exception, or the message when there is none,
                // plus the stack trace.
                clsHelper.ShowMessage("An Unexpected error occure while set clearing the audio timer" + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("An Unexpected error occure while set clearing the audio timer", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "UpdateAudioClearTimerSetting",
                    (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace,
                    "An Unexpected error occure while set clearing the audio timer.");
            }
        }

        private void txtQuickRecordingTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Same guard as the recording-time box: skipped during initialization, and non-integer
            // text becomes "0".
            if (_isInitializing)
                return;
            var box = sender as TextBox;
            if (!int.TryParse(box.Text, out _))
            {
                box.Text = "0";
                box.CaretIndex = box.Text.Length;
            }
        }

        private void Increase_QuickRecordingTime_Click(object sender, RoutedEventArgs e)
        {
            // Same 120-second ceiling as the recording-time stepper; the setting is saved even
            // when nothing changed.
            if (int.TryParse(txtQuickRecordingTime.Text, out int seconds) && seconds < 120)
                txtQuickRecordingTime.Text = (seconds + 1).ToString();
            UpdateQuickRecordingTimer();
        }

        private void Decrease_QuickRecordingTime_Click(object sender, RoutedEventArgs e)
        {
            // Floors at 0, so 0 stays 0. Unlike the increase handler, nothing is saved when the
            // text is not an integer.
            if (int.TryParse(txtQuickRecordingTime.Text, out int seconds))
            {
                seconds = Math.Max(0, seconds - 1);
                txtQuickRecordingTime.Text = seconds.ToString();
                UpdateQuickRecordingTimer();
            }
        }

        /// <summary>
        /// Mirrors UpdateClearTimerSetting for the quick-recording delay, but saves locally through
        /// clsHelper.SaveValue under OtherSettings/QuickRecordingTimer. It runs synchronously and
        /// has no error handling of its own.
        /// </summary>
        private void UpdateQuickRecordingTimer()
        {
            if (txtQuickRecordingTime == null || lblQuickRecordingTimer == null)
                return;
            if (!int.TryParse(txtQuickRecordingTime.Text, out int seconds))
                seconds = 0;
            clsHelper.defaultQuickRecoringTimer = seconds;
            lblQuickRecordingTimer.Text = "Use this timer to delay the start of recording. Holding the hotkey for up to " + seconds.ToString() + " seconds will initiate recording automatically after the configured interval.";
            clsHelper.SaveValue("OtherSettings", "QuickRecordingTimer", clsHelper.defaultQuickRecoringTimer);
        }

        private void cboLogSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Routes by the selected item's display text, so each case string must match an item's
            // content exactly; any other text does nothing. The handlers are called with a null
            // sender.
            var selected = cboLogSelector?.SelectedItem as ComboBoxItem;
            if (selected == null) return;

            string content = selected.Content?.ToString();
            switch (content)
            {
                case "System Log":
                    BtnSystemLog_Click(null, null);
                    break;
                case "Last Log":
                    BtnLastLog_Click(null, null);
                    break;
                case "Alert Log":
                    BtnAlertLog_Click(null, null);
                    break;
                case "API History":
                    BtnApiLog_Click(null, null);
                    break;
                case "WebSocket Logs":
                    BtnWsLog_Click(null, null);
                    break;
                case "Realtime Settings":
                    ShowRealtimeSettingsLog();
                    break;
                case "App Config":
                    BtnAppConfig_Click(null, null);
                    break;
                case "Subscription JSON":
                    ShowSubscriptionJson(refresh: true);
                    break;
                case "Teams Preview":
                    // Opens the preview and then moves the selection elsewhere. Setting
                    // SelectedIndex raises this handler again, which runs the case for whichever
                    // item sits at that index.
                    frmTeamsPreview.ShowPreview();
                    // return the selector to the second-to-last item
                    cboLogSelector.SelectedIndex = cboLogSelector.Items.Count - 2;
                    break;
            }
        }

        // ── Realtime comparison sections ──

        private void AppendAudioCompareSection(FlowDocument doc)
        {
            // Writes the raw-vs-processed comparisons from RealtimeSettingsLog under a header that
            // shows their count. When there are none, it writes a hint that depends on whether
            // compare is switched on, then stops.
            List<RealtimeSettingsLog.AudioCompare> compares = RealtimeSettingsLog.GetAudioCompares();
            AddLine(doc, CRun($"── RAW vs PROCESSED AUDIO (last {compares.Count}) ──", "#8B8BFF"));
            if (compares.Count == 0)
            {
                bool on = clsHelper.defaultRealtimeCompareAudio;
                AddLine(doc, CRun(on
                    ? "   Compare is ON — make a recording; the result appears here a few seconds after the paste."
                    : "   Turn on \"Compare raw vs processed (test)\" in Audio Processing → Audio Stream to fill this section.",
                    "#777777"));
                AddLine(doc);
                return;
            }
            AddLine(doc, CRun("   A = the version sent and pasted · B = the other version, transcribed in the background. ", "#777777"),
                         CRun("red", "#FF8A8A"), CRun(" = only in A, ", "#777777"), CRun("blue", "#4FC3F7"), CRun(" = only in B. Click a file to listen.", "#777777"));
            for (int i = compares.Count - 1; i >= 0; i--) // newest first
            {
                var c = compares[i];
                int diffCount = c.WordsOnlyInSent + c.WordsOnlyInAlt;
                // Reports that B failed only when B has an error and no text; otherwise it counts
                // differing words. For example, 3 words only in A and 1 only in B gives "4 word(s)
                // differ (3 only in A, 1 only in B)".
                string verdict = c.AltError != null && string.IsNullOrEmpty(c.AltText)
                    ? "B failed: " + c.AltError
                    : (diffCount == 0 ? "same text" : $"{diffCount} word(s) differ ({c.WordsOnlyInSent} only in A, {c.WordsOnlyInAlt} only in B)");
                // The verdict is green only for zero differences with no B error, and orange
                // otherwise.
                AddLine(doc, CRun($"   Recording at {c.Time:HH:mm:ss} · {c.DurationS:F1}s · ", "#E0E0E0"),
                             CRun(verdict, diffCount == 0 && c.AltError == null ? "#81C784" : "#FFB74D"));
                // These lines go through AddInlineLine because they mix runs with a Hyperlink, so
                // their length is not counted toward the page width.
                AddInlineLine(doc, CRun($"      A {c.SentLabel,-10}", "#FF8A8A"), CRun($"rms {c.SentRms:F4}  peak {c.SentPeak:F3}  ", "#777777"), FileLink(c.SentPath));
                AddInlineLine(doc, CRun($"      B {c.AltLabel,-10}", "#4FC3F7"), CRun($"rms {c.AltRms:F4}  peak {c.AltPeak:F3}  ", "#777777"), FileLink(c.AltPath), CRun($"  ({c.AltTranscribeMs} ms{(c.AltError != null ? ", " + c.AltError : "")})", "#777777"));
                var aRuns = new List<Run> { CRun("      A text: ", "#777777") };
                var bRuns = new List<Run> { CRun("      B text: ", "#777777") };
                // At most 250 diff tokens are shown. Side 1 tokens appear only on the A line in
                // red and side 2 only on the B line in blue; any other side is shared and appears
                // grey on both. For example, hi(0) there(1) world(2) gives A "hi there" and B "hi
                // world".
                foreach (var t in (c.Diff ?? new List<RealtimeSettingsLog.DiffToken>()).Take(250))
                {
                    if (t.Side != 2) aRuns.Add(CRun(t.Word + " ", t.Side == 1 ? "#FF8A8A" : "#C8C8C8"));
                    if (t.Side != 1) bRuns.Add(CRun(t.Word + " ", t.Side == 2 ? "#4FC3F7" : "#C8C8C8"));
                }
                // A count of 1 means only the label run was added, so "(empty)" is appended in its
                // place.
                if (aRuns.Count == 1) aRuns.Add(CRun("(empty)", "#777777"));
                if (bRuns.Count == 1) bRuns.Add(CRun("(empty)", "#777777"));
                AddLine(doc, aRuns.ToArray());
                AddLine(doc, bRuns.ToArray());
                AddLine(doc);
            }
        }

        private void AppendConnectionCompareSection(FlowDocument doc)
        {
            // Writes relay connection comparisons, newest first. Each recording shows its
            // connection count and the delivered text, or a red fallback note when Delivered is
            // null.
            List<RealtimeSettingsLog.ConnectionCompare> compares = RealtimeSettingsLog.GetConnectionCompares();
            AddLine(doc, CRun($"── OPENAI CONNECTIONS (parallel / retry, last {compares.Count}) ──", "#8B8BFF"));
            if (compares.Count == 0)
            {
                AddLine(doc, CRun("   No relay connection events yet. They appear when Parallel start or Retry if slow is active and the relay supports it.", "#777777"));
                AddLine(doc);
                return;
            }
            for (int i = compares.Count - 1; i >= 0; i--) // newest first
            {
                var c = compares[i];
                AddLine(doc, CRun($"   Recording at {c.Time:HH:mm:ss} · {c.Rows.Count} connection(s) · delivered: ", "#E0E0E0"),
                             CRun(c.Delivered == null ? "(no final — file fallback)" : "\"" + c.Delivered + "\"", c.Delivered == null ? "#FF8A8A" : "#81C784"));
                foreach (var r in c.Rows)
                {
                    // The winner row is green and marked with a star. Empty runs are added when a
                    // flag is off, so every row keeps the same shape.
                    AddLine(doc, CRun($"      {r.Connection} ({r.Mode})", r.Winner ? "#81C784" : "#E0E0E0"),
                                 CRun(r.Winner ? "  ★ WINNER" : "", "#81C784"),
                                 CRun(r.LoggingOnly ? "  logging only" : "", "#777777"),
                                 CRun("  last: " + r.LastStage, "#777777"));
                    AddLine(doc, CRun("         " + r.Timeline, "#8A8A8A"));
                    // The transcript line is written only when the connection produced text.
                    if (!string.IsNullOrEmpty(r.Transcript))
                        AddLine(doc, CRun("         text: \"" + r.Transcript + "\"", "#C8C8C8"));
                }
                AddLine(doc);
            }
        }

        /// <summary>
        /// Builds a blue link that shows only the file name and puts the full path in the tooltip.
        /// </summary>
        private Hyperlink FileLink(string path)
        {
            // A null path gives a null file name, so ?? "" keeps the Run text non-null.
            var h = new Hyperlink(new Run(Path.GetFileName(path) ?? ""))
            {
                Foreground = new SolidColorBrush(Color.FromRgb(0x4F, 0xC3, 0xF7)),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = path
            };
            // The file's existence is checked at click time rather than at build time, so a file
            // removed since rendering gets a warning instead of a launch. Any launch failure is
            // logged as a warning.
            h.Click += (s, e) =>
            {
                try
                {
                    if (File.Exists(path))
                        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                    else
                        clsHelper.ShowMessage("That comparison file was cleaned up (only the last 20 recordings are kept).", clsHelper.MessageDisplayLevel.Warning, 5);
                }
                catch (Exception ex) { ExceptionLogger.Log("[AUDIO-COMPARE] Could not open file", ex, clsHelper.MessageDisplayLevel.Warning); }
            };
            return h;
        }

        /// <summary>
        /// Builds the same zero-margin paragraph as AddLine but accepts any Inline, such as a
        /// Hyperlink. It does not update _logMaxChars.
        /// </summary>
        private void AddInlineLine(FlowDocument doc, params Inline[] inlines)
        {
            var p = new Paragraph { Margin = new Thickness(0), LineHeight = 15 };
            foreach (var i in inlines) p.Inlines.Add(i);
            doc.Blocks.Add(p);
        }

        // refresh the view when a new comparison is added
        private void OnRealtimeComparisonAdded()
        {
            // ComparisonAdded may be raised off the UI thread, so the redraw is posted to the
            // dispatcher rather than building WPF elements directly; BeginInvoke also keeps the
            // raiser from blocking on the redraw.
            // Only redraw while the realtime settings document is still the one on screen.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if ((cboLogSelector?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() == "Realtime Settings"
                    && txtLogViewer != null && txtLogViewer.Visibility == Visibility.Visible
                    && (txtLogViewer.Document?.Tag as string) == "RealtimeSettings")
                    ShowRealtimeSettingsLog();
            }));
        }

        /// <summary>
        /// Rebuilds the whole realtime-settings document. Its sections come in order: header,
        /// current values, audio compares, connection compares, change history, and per-recording
        /// settings.
        /// </summary>
        private void ShowRealtimeSettingsLog()
        {
            // The handler is attached once. Because the event belongs to the RealtimeSettingsLog
            // type and not to this window, it is detached when the window closes so closed windows
            // stop receiving it.
            if (!_rtCompareSubscribed)
            {
                _rtCompareSubscribed = true;
                RealtimeSettingsLog.ComparisonAdded += OnRealtimeComparisonAdded;
                Closed += (s, e) => RealtimeSettingsLog.ComparisonAdded -= OnRealtimeComparisonAdded;
            }

            UseTextViewer();
            FlowDocument doc = NewLogDoc();
            // The tag lets OnRealtimeComparisonAdded confirm this document is still the one
            // displayed before it redraws.
            doc.Tag = "RealtimeSettings";

            AddLine(doc, CRun("=== REALTIME WEBSOCKET SETTINGS ===", "#8B8BFF"));
            AddLine(doc, CRun("Developer Mode: ", "#777777"),
                         clsHelper.defaulttglDeveloperMode ? CRun("ON — stored values are in effect", "#81C784") : CRun("OFF — defaults are in effect (stored values ignored)", "#FFB74D"));
            AddLine(doc, CRun("Changes apply from the next recording. ", "#777777"), CRun("●", "#FFB74D"), CRun(" = differs from the Android default.", "#777777"));

            AddLine(doc);
            AddLine(doc, CRun("── CURRENT VALUES ──", "#8B8BFF"));
            AddLine(doc, CRun($"   {"Setting",-36}{"Value",-14}{"Default",-14}Drives", "#777777"));
            string lastGroup = null;
            foreach (RealtimeSettingsLog.Setting s in RealtimeSettingsLog.CurrentSettings())
            {
                // A heading is written whenever the group differs from the previous row's, so rows
                // must arrive grouped to get one heading per group.
                if (s.Group != lastGroup)
                {
                    lastGroup = s.Group;
                    AddLine(doc, CRun(" " + lastGroup, "#4FC3F7"));
                }
                // The manual prompt row has no marker, no padding, no default and no wire field,
                // so a long prompt is not forced into the column widths.
                bool isPrompt = s.Name == "Manual system prompt";
                AddLine(doc,
                    CRun(!isPrompt && !s.IsDefault ? " ● " : "   ", "#FFB74D"),
                    CRun($"{s.Name,-36}", "#E0E0E0"),
                    CRun(isPrompt ? s.Value : $"{s.Value,-14}", !isPrompt && !s.IsDefault ? "#FFB74D" : "#81C784"),
                    CRun(isPrompt ? "" : $"{s.Default,-14}", "#777777"),
                    CRun(isPrompt ? "" : s.WireField, "#777777"));
            }

            AddLine(doc);
            AppendAudioCompareSection(doc);
            AppendConnectionCompareSection(doc);
            List<RealtimeSettingsLog.Entry> changes = RealtimeSettingsLog.GetChanges();
            AddLine(doc, CRun($"── CHANGE HISTORY (this run, {changes.Count}) ──", "#8B8BFF"));
            if (changes.Count == 0)
                AddLine(doc, CRun("   No setting changed since the app started.", "#777777"));
            // Each change is followed by a line holding its note; DevMode entries show their name
            // in blue.
            for (int i = changes.Count - 1; i >= 0; i--) // newest first
            {
                RealtimeSettingsLog.Entry c = changes[i];
                AddLine(doc,
                    CRun($"   [{c.Time:HH:mm:ss}] ", "#777777"),
                    CRun($"{c.Name,-36}", c.Kind == RealtimeSettingsLog.EntryKind.DevMode ? "#4FC3F7" : "#E0E0E0"),
                    CRun(c.Old, "#FF8A8A"),
                    CRun("  →  ", "#777777"),
                    CRun(c.New, "#81C784"));
                AddLine(doc, CRun("              " + c.Note, "#777777"));
            }

            AddLine(doc);
            List<RealtimeSettingsLog.Entry> sessions = RealtimeSettingsLog.GetSessions();
            AddLine(doc, CRun($"── SETTINGS USED PER RECORDING (last {sessions.Count}) ──", "#8B8BFF"));
            if (sessions.Count == 0)
                AddLine(doc, CRun("   No realtime recording yet in this run.", "#777777"));
            // Sessions are listed newest first, with one indented key/value line per setting used
            // in that recording.
            for (int i = sessions.Count - 1; i >= 0; i--)
            {
                RealtimeSettingsLog.Entry s = sessions[i];
                AddLine(doc, CRun($"   Recording at {s.Time:HH:mm:ss}", "#E0E0E0"));
                foreach (KeyValuePair<string, string> kv in s.Values)
                    AddLine(doc, CRun($"      {kv.Key,-20}", "#777777"), CRun(kv.Value, "#C8C8C8"));
            }

            FinishLogDoc(doc);
            // Enables the document's hyperlinks so the comparison file links respond to clicks.
            txtLogViewer.IsDocumentEnabled = true;
            txtLogViewer.Document = doc;
        }

        // ── Probe the subscription/teams routes and show the latest raw JSON per route. ──
        private async void ShowSubscriptionJson(bool refresh)
        {
            // Shows a "Refreshing…" render first, even when refresh is false, in which case
            // nothing more happens.
            UseTextViewer();
            RenderSubscriptionJson("Refreshing…");
            if (!refresh) return;
            // The routes are probed one after another, each awaited before the next starts. The
            // final render then reads ApiDebugStore again without a note.
            foreach (string r in new[] { "Subscription/SubscriptionInfo", "Referral/Me", "Referral/Invites", "Organization/Mine", "Organization/Invites/Mine" }) // sequential
                await APIHelper.ProbeRawAsync(r, null, null);
            RenderSubscriptionJson(null);
        }

        /// <summary>
        /// Lists the latest plan call per route from ApiDebugStore: its method, URL, status,
        /// duration and time, then any error and the response body summary.
        /// </summary>
        private void RenderSubscriptionJson(string note)
        {
            FlowDocument doc = NewLogDoc();
            AddLine(doc, CRun("=== SUBSCRIPTION / TEAMS JSON (latest response per route) ===", "#8B8BFF"));
            if (note != null) AddLine(doc, CRun(note, "#777777"));
            List<ApiCallLog> entries = ApiDebugStore.GetPlanLatest();
            if (entries.Count == 0) AddLine(doc, CRun("No plan calls recorded yet.", "#777777"));
            foreach (ApiCallLog e in entries)
            {
                AddLine(doc, CRun("", "#777777"));
                // A null status is shown as "ERR" and a null duration as "—". A 404 adds a note
                // that the route is not deployed on this server.
                AddLine(doc,
                    CRun($"{e.Method,-6}", MethodColor(e.Method)),
                    CRun(" " + e.Url + "  ", "#E0E0E0"),
                    CRun("[" + (e.Status?.ToString() ?? "ERR") + "]", StatusColor(e.Status, e.Ok)),
                    CRun("  " + (e.DurationMs?.ToString() ?? "—") + "ms  " + FmtTime(e.Timestamp), "#777777"),
                    CRun(e.Status == 404 ? "  (route not deployed on this server)" : "", "#FFB74D"));
                if (!string.IsNullOrEmpty(e.Error))
                    AddLine(doc, CRun("  err: " + e.Error, "#FF8A8A"));
                // The body is split on '\n' and each trailing '\r' is trimmed, so CRLF bodies
                // render one paragraph per line. A null summary shows "(empty body)".
                foreach (string line in (e.ResponseBodySummary ?? "(empty body)").Split('\n'))
                    AddLine(doc, CRun("  " + line.TrimEnd('\r'), "#C8C8C8"));
            }
            FinishLogDoc(doc);
            txtLogViewer.Document = doc;
        }

        private void BtnSystemLog_Click(object sender, RoutedEventArgs e)
        {
            // Renders clsHelper.logText with ApplyPromptJsonColoring; unlike the Last and Alert
            // handlers, this one also runs during initialization.
            HighlightSelectedLogButton(sender);
            UseTextViewer();
            ApplyPromptJsonColoring(clsHelper.logText);
        }

        private void BtnLastLog_Click(object sender, RoutedEventArgs e)
        {
            // Ignored during initialization; otherwise renders the last-log text through its own
            // colorizer.
            if (_isInitializing)
                return;
            HighlightSelectedLogButton(sender);
            UseTextViewer();
            ApplyLastLogJsonColoring(clsHelper.LastlogText);
        }

        private void BtnAlertLog_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing)
                return;
            HighlightSelectedLogButton(sender);
            UseTextViewer();
            ApplyAlertJsonColoring(clsHelper.AlertlogText);
        }

        // ── Log tabs renderer ──
        private void UseTextViewer()
        {
            // Hides the three history views and shows the text viewer; null checks let it run
            // before those controls exist.
            if (ApiHistoryView != null) ApiHistoryView.Visibility = Visibility.Collapsed;
            if (WsHistoryView != null) WsHistoryView.Visibility = Visibility.Collapsed;
            if (AppConfigView != null) AppConfigView.Visibility = Visibility.Collapsed;
            if (txtLogViewer != null) txtLogViewer.Visibility = Visibility.Visible;
        }

        private void BtnApiLog_Click(object sender, RoutedEventArgs e)
        {
            // Hides the other views and the text viewer, then reloads the API history before
            // showing it. These controls are used without null checks.
            HighlightSelectedLogButton(sender);
            WsHistoryView.Visibility = Visibility.Collapsed;
            AppConfigView.Visibility = Visibility.Collapsed;
            txtLogViewer.Visibility = Visibility.Collapsed;
            ApiHistoryView.Reload();
            ApiHistoryView.Visibility = Visibility.Visible;
        }

        private void BtnWsLog_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern for the WebSocket history: hide the others, reload, then show.
            HighlightSelectedLogButton(sender);
            ApiHistoryView.Visibility = Visibility.Collapsed;
            AppConfigView.Visibility = Visibility.Collapsed;
            txtLogViewer.Visibility = Visibility.Collapsed;
            WsHistoryView.Reload();
            WsHistoryView.Visibility = Visibility.Visible;
        }

        private void BtnAppConfig_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern for the app config view.
            HighlightSelectedLogButton(sender);
            ApiHistoryView.Visibility = Visibility.Collapsed;
            WsHistoryView.Visibility = Visibility.Collapsed;
            txtLogViewer.Visibility = Visibility.Collapsed;
            AppConfigView.Reload();
            AppConfigView.Visibility = Visibility.Visible;
        }

        private void BtnConfigLog_Click(object sender, RoutedEventArgs e)
        {
            // Renders only the config section into a new text document.
            HighlightSelectedLogButton(sender);
            UseTextViewer();
            FlowDocument doc = NewLogDoc();
            AppendConfig(doc);
            FinishLogDoc(doc);
            txtLogViewer.Document = doc;
        }

        private void BtnCopyDebugReport_Click(object sender, RoutedEventArgs e)
        {
            // Builds config, API and WebSocket sections with blank lines between them, shows the
            // result, then copies its plain text.
            UseTextViewer();
            FlowDocument doc = NewLogDoc();
            AppendConfig(doc);
            AddLine(doc);
            AppendApi(doc);
            AddLine(doc);
            AppendWs(doc);
            FinishLogDoc(doc);
            txtLogViewer.Document = doc;
            try
            {
                // TextRange over the whole document yields plain text, so the colors are dropped
                // from the clipboard copy.
                Clipboard.SetText(new TextRange(doc.ContentStart, doc.ContentEnd).Text);
            }
            catch { } // clipboard can be locked by another process — the report is still shown on screen
        }

        private void BtnOpenLogsFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The Logs folder under AppFolderPath is created when missing, then handed to the
                // shell to open. Any failure is logged as an error.
                string path = Path.Combine(clsHelper.AppFolderPath, "Logs");
                if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("Open logs folder failed", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }

        // A fresh color-coded log document.
        private FlowDocument NewLogDoc()
        {
            // Resets the widest-line counter so each new document is measured on its own lines
            // only.
            _logMaxChars = 0;
            return new FlowDocument
            {
                FontFamily = MonoFont,
                FontSize = 12,
                PagePadding = new Thickness(6)
            };
        }

        // Pads the page width so lines longer than the viewport scroll horizontally instead of wrapping.
        private void FinishLogDoc(FlowDocument doc)
        {
            // For example, a widest line of 100 characters gives 100*7.3+60 = 790, which is raised
            // to the 900 floor, while 200 characters gives 1520.
            doc.PageWidth = Math.Max(900, _logMaxChars * 7.3 + 60);
        }

        /// <summary>
        /// Builds a colored run. Null text becomes empty, and a hex string that fails to convert
        /// leaves the run's default foreground.
        /// </summary>
        private static Run CRun(string text, string hex)
        {
            var r = new Run(text ?? "");
            try { r.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
            catch { }
            return r;
        }

        /// <summary>
        /// Appends one zero-margin paragraph of the given runs; with no runs it adds a blank line.
        /// </summary>
        private void AddLine(FlowDocument doc, params Run[] runs)
        {
            var p = new Paragraph { Margin = new Thickness(0), LineHeight = 15 };
            int n = 0;
            foreach (Run r in runs)
            {
                p.Inlines.Add(r);
                // Sums the characters of all runs so the longest paragraph can set the page width
                // in FinishLogDoc.
                n += (r.Text ?? "").Length;
            }
            doc.Blocks.Add(p);
            if (n > _logMaxChars) _logMaxChars = n;
        }

        private static string FmtTime(long unixMs)
        {
            // Converts Unix milliseconds to local wall-clock time; the date is dropped.
            return DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime.ToString("HH:mm:ss");
        }

        private static string MethodColor(string m)
        {
            // The comparison ignores case, and a null method becomes "", which falls through to
            // grey.
            switch ((m ?? "").ToUpperInvariant())
            {
                case "GET": return "#4FC3F7";
                case "POST": return "#81C784";
                case "PUT": return "#FFB74D";
                case "PATCH": return "#CE93D8";
                case "DELETE": return "#FF8A8A";
                default: return "#BDBDBD";
            }
        }

        private static string StatusColor(int? s, bool ok)
        {
            // The order of checks matters. A failed call with no status is red, while a null
            // status on a successful call is grey. Below 300 is green, 300–399 blue, 400–499
            // orange and 500 or above red, so 404 shows orange.
            if (!ok && s == null) return "#FF8A8A"; // error
            if (s == null) return "#BDBDBD";
            if (s < 300) return "#81C784";
            if (s < 400) return "#4FC3F7";
            if (s < 500) return "#FFB74D";
            return "#FF8A8A";
        }
    }
}
