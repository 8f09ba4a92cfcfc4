/*
 * Renders the realtime-stt session history as a vertical list of cards, one per WsSessionLog taken
 * from WsDebugStore. Reload clears the panel and calls BuildSessionCard for each session. Each
 * card is built from a header and then several optional sections. The confirmed config, connection
 * milestones and audio stats sections are left out when their builder returns null. The
 * performance table and the EVENTS list (events grouped by Category into collapsible groups) are
 * always added. The builders share no state: each one re-reads the session's events, parses their
 * JSON payload summaries with System.Text.Json and swallows parse failures. Static helpers such as
 * Tb, Card, Separator, the badges and IconVisual keep styling uniform, and the copy buttons put
 * plain-text dumps on the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using FendaNo.Control;
using FendaNo.Helper;

namespace FendaNo
{
    /// <summary>
    /// History tab for the realtime-stt WebSocket: every speech session the app opened, styled like
    /// the Activity Request/Response timeline but vertical, with the milestone bars (Connect → … → Ready)
    /// and the full inbound/outbound event list per session.
    /// </summary>
    public partial class ucWsHistory : UserControl
    {
        /// <summary>
        /// Path markup in a 512 by 512 coordinate space. IconVisual runs Geometry.Parse on these
        /// strings on every call and either strokes or fills them depending on the icon name, so
        /// any replacement must use the same 512-unit space or it will be scaled wrongly inside the
        /// Viewbox.
        /// </summary>
        private const string IcoSettings = "M262.29 192.31a64 64 0 1057.4 57.4 64.13 64.13 0 00-57.4-57.4zM416.39 256a154.34 154.34 0 01-1.53 20.79l45.21 35.46a10.81 10.81 0 012.45 13.75l-42.77 74a10.81 10.81 0 01-13.14 4.59l-44.9-18.08a16.11 16.11 0 00-15.17 1.75A164.48 164.48 0 01325 400.8a15.94 15.94 0 00-8.82 12.14l-6.73 47.89a11.08 11.08 0 01-10.68 9.17h-85.54a11.11 11.11 0 01-10.69-8.87l-6.72-47.82a16.07 16.07 0 00-9-12.22 155.3 155.3 0 01-21.46-12.57 16 16 0 00-15.11-1.71l-44.89 18.07a10.81 10.81 0 01-13.14-4.58l-42.77-74a10.8 10.8 0 012.45-13.75l38.21-30a16.05 16.05 0 006-14.08c-.36-4.17-.58-8.33-.58-12.5s.21-8.27.58-12.35a16 16 0 00-6.070-13.94l-38.19-30A10.81 10.81 0 0149.48 186l42.77-74a10.81 10.81 0 0113.14-4.59l44.9 18.08a16.11 16.11 0 0015.17-1.75A164.48 164.48 0 01187 111.2a15.94 15.94 0 008.82-12.14l6.73-47.89A11.08 11.08 0 01213.23 42h85.54a11.11 11.11 0 0110.69 8.87l6.72 47.82a16.07 16.07 0 009 12.22 155.3 155.3 0 0121.46 12.57 16 16 0 0015.11 1.71l44.89-18.07a10.81 10.81 0 0113.14 4.58l42.77 74a10.8 10.8 0 01-2.45 13.75l-38.21 30a16.05 16.05 0 00-6.05 14.08c.33 4.14.55 8.3.55 12.47z";
        private const string IcoMusic1 = "M192 218v-6c0-14.84 10-27 24.24-30.59l174.59-46.68A20 20 0 01416 154v22";
        private const string IcoMusic2 = "M416 295.94v80c0 13.91-8.93 25.59-22 30l-22 8c-25.9 8.720-52-10.42-52-38h0a33.37 33.37 0 0123-32l51-18.15c13.07-4.4 22-15.94 22-29.85V58a10 10 0 00-12.6-9.61L204 102a16.48 16.48 0 00-12 16v226c0 13.91-8.93 25.6-22 30l-52 18c-13.88 4.68-22 17.22-22 32h0c0 27.58 26.52 46.55 52 38l22-8c13.07-4.4 22-16.08 22-30v-80";
        private const string IcoText1 = "M32 415.5l120-320 120 320M230 303.5H74M326 239.5c12.19-28.69 41-48 74-48h0c46 0 80 32 80 80v144";
        private const string IcoText2 = "M320 358.5c0 36 26.86 58 60 58 54 0 100-27 100-106v-15c-20 0-58 1-92 5-32.77 3.86-68 19-68 58z";
        private const string IcoPulse = "M48 320h64l64-256 64 384 64-224 32 96h64";
        private const string IcoCheckCircle = "M256 48C141.31 48 48 141.31 48 256s93.31 208 208 208 208-93.31 208-208S370.69 48 256 48zm108.25 138.29l-134.4 160a16 16 0 01-12 5.71h-.27a16 16 0 01-11.89-5.3l-57.6-64a16 16 0 1123.78-21.4l45.29 50.32 122.59-145.91a16 16 0 0124.5 20.58z";
        private const string IcoAlertCircle = "M256 48C141.31 48 48 141.31 48 256s93.31 208 208 208 208-93.31 208-208S370.69 48 256 48zm-21.49 100a21.47 21.47 0 0143 0v126a21.47 21.47 0 01-43 0zm21.49 240.6a26.61 26.61 0 1126.61-26.61A26.62 26.62 0 01256 388.6z";
        private const string IcoWarning = "M449.07 399.08L278.64 82.58c-12.08-22.44-44.26-22.44-56.35 0L51.87 399.08A32 32 0 0080 446.25h340.89a32 32 0 0028.18-47.17zm-198.6-1.83a20 20 0 1120-20 20 20 0 01-20 20zm21.72-201.15l-5.74 122a16 16 0 01-32 0l-5.74-121.95a21.73 21.73 0 0121.5-22.69h.21a21.74 21.74 0 0121.73 22.7z";

        /// <summary>
        /// Shared by every TextBlock that Tb builds: Mono is used when the mono flag is set, and
        /// Poppins otherwise. Poppins is resolved from the Fonts folder embedded in the FendaNo
        /// assembly, and the text after '#' names the font family inside it.
        /// </summary>
        private static readonly FontFamily Mono = new FontFamily("Consolas");
        private static readonly FontFamily Poppins = new FontFamily("pack://application:,,,/FendaNo;component/Fonts/#Poppins");

        public ucWsHistory()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebuilds every card from scratch on each call; nothing is cached between calls, so it is
        /// cheap to call again after new sessions are logged. The empty-state panel shows only when
        /// the store returns zero sessions. The panel is cleared first so that old cards never
        /// linger.
        /// </summary>
        public void Reload()
        {
            SessionsPanel.Children.Clear();
            var sessions = WsDebugStore.GetLogs();
            EmptyPanel.Visibility = sessions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            int total = sessions.Count;
            // Walks the store list backwards, so the card order is the reverse of the store's
            // order. The badge number counts from that end: with 3 sessions, sessions[2] shows
            // "1/3", sessions[1] shows "2/3" and sessions[0] shows "3/3".
            for (int i = total - 1; i >= 0; i--)
                SessionsPanel.Children.Add(BuildSessionCard(sessions[i], total - i, total));
        }

        /// <summary>
        /// Assembles one session card top to bottom. The order is: header, subtitle, confirmed
        /// config, milestones, performance table, audio stats, error, then grouped events. index
        /// and total are used only for the position badge. Each optional section gets a Separator
        /// only when it is present, so a missing section leaves no stray divider.
        /// </summary>
        private Border BuildSessionCard(WsSessionLog s, int index, int total)
        {
            var stack = new StackPanel();

            // ── Header  (this session) ───────────────────────────────────
            var (badgeText, badgeHex) = StatusInfo(s);

            // NoWrap keeps the title and its badges on one line. The badges go in
            // InlineUIContainer elements with centered baseline alignment, so the coloured boxes
            // sit in the middle of the bold title text rather than on its baseline.
            var titleBlock = new TextBlock { TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center };
            titleBlock.Inlines.Add(new Run("realtime-stt")
            {
                Foreground = ucApiHistory.Brush("#FFFFFF"),
                FontWeight = FontWeights.Bold,
                FontSize = 15,
                FontFamily = Poppins
            });
            // The status badge text and colour come from StatusInfo, which resolves competing
            // session fields in a fixed order of precedence.
            titleBlock.Inlines.Add(new InlineUIContainer(SolidBadge(badgeText, badgeHex)) { BaselineAlignment = BaselineAlignment.Center });
            titleBlock.Inlines.Add(new InlineUIContainer(SolidBadge($"{index}/{total}", "#37474F")) { BaselineAlignment = BaselineAlignment.Center });

            // A star column for the title and an Auto column for the copy button keep the button
            // pinned to the right edge, however wide the card becomes.
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(titleBlock, 0);
            headerGrid.Children.Add(titleBlock);

            var copyBtn = SessionCopyButton(s);
            Grid.SetColumn(copyBtn, 1);
            headerGrid.Children.Add(copyBtn);

            stack.Children.Add(headerGrid);

            // When DurationMs is null the duration part and its bullet are dropped entirely. For
            // example, a 2345 ms session with 41 events gives something like "3:04:05 PM  •  2.3s
            // •  41 events", and without a duration it gives "3:04:05 PM  •  41 events".
            string durLabel = s.DurationMs.HasValue ? FmtDur(s.DurationMs) + "  •  " : "";
            stack.Children.Add(Tb($"{FmtClock(s.Timestamp)}  •  {durLabel}{s.Events.Count} events", "#777777", 11, margin: new Thickness(0, 2, 0, 8)));

            // ── Confirmed config ─────────────────────────────────────────
            var confirmedConfig = BuildConfig(s);
            if (confirmedConfig != null)
            {
                stack.Children.Add(Separator());
                stack.Children.Add(confirmedConfig);
            }

            // ── Connection milestones ────────────────────────────────────
            var milestones = BuildMilestones(s);
            if (milestones != null)
            {
                stack.Children.Add(Separator());
                stack.Children.Add(milestones);
            }

            // ── Audio processing performance logs ────────────────────────
            var audioMetrics = BuildAudioProcessingMetrics(s);
            if (audioMetrics != null)
            {
                stack.Children.Add(Separator());
                stack.Children.Add(audioMetrics);
            }

            var audioStats = BuildAudioStats(s);
            if (audioStats != null)
            {
                stack.Children.Add(Separator());
                stack.Children.Add(audioStats);
            }

            // The error text is shown as it was stored, with no truncation, so a long error grows
            // the card.
            if (!string.IsNullOrEmpty(s.Error))
            {
                stack.Children.Add(Separator());
                stack.Children.Add(Tb("error: " + s.Error, "#FF8A8A", 12, margin: new Thickness(0, 6, 0, 0)));
            }

            // ── Events (grouped by lifecycle) ────────────────────────────
            stack.Children.Add(Separator());
            // The EVENTS label is always added, even when the session has no events; in that case
            // no groups follow it.
            stack.Children.Add(SectionLabel("EVENTS"));
            // GroupBy keeps the events of each category in their original order. The dictionary
            // drops any useful key order, so CatOrder below sets the group order instead. Category
            // can only return the five names listed in CatOrder, so every event ends up in one
            // displayed group.
            var groups = s.Events.GroupBy(e => Category(e.Type)).ToDictionary(g => g.Key, g => g.ToList());
            foreach (var cat in CatOrder)
            {
                // Categories with no events in this session produce no group header at all.
                if (groups.TryGetValue(cat, out var evs) && evs.Count > 0)
                    stack.Children.Add(BuildGroup(cat, evs, s.Timestamp));
            }

            // Card wraps the whole stack in the rounded, bordered container shared by every
            // session.
            return Card(stack);
        }

        // ── Milestones (practical order from session) ────────────────
        private FrameworkElement? BuildMilestones(WsSessionLog s)
        {
            // The timing source is the first audio.stats event with a payload. Only when no such
            // event exists does the code fall back to the first event whose type contains "ready",
            // compared case-insensitively. If audio.stats exists but lacks the milestone keys, the
            // ready event is never consulted and the section disappears.
            var audioStatsEv = s.Events.FirstOrDefault(e => e.Type == "audio.stats" && !string.IsNullOrEmpty(e.PayloadSummary));
            var readyEv = audioStatsEv ?? s.Events.FirstOrDefault(e => e.Type.IndexOf("ready", StringComparison.OrdinalIgnoreCase) >= 0
                                                            && !string.IsNullOrEmpty(e.PayloadSummary));
            if (readyEv == null)
                return null;

            // Each row holds a bar label, its duration in milliseconds and the bar colour. Rows
            // keep the fixed order of the RV calls below, not the order of the keys in the JSON.
            var rows = new List<(string label, long ms, string colorHex)>();
            long? totalMs = null;
            try
            {
                // The filter above guarantees a non-empty PayloadSummary. A payload that is not
                // valid JSON, for example one that was truncated, makes Parse throw, and the catch
                // then leaves rows empty, so the method returns null.
                using var doc = System.Text.Json.JsonDocument.Parse(readyEv.PayloadSummary!);
                var root = doc.RootElement;
                // RV(field, label, color): parse `field` from `root` and append to rows
                void RV(string key, string label, string color) { if (FindProp(root, key, out var v) && long.TryParse(v, out var n)) rows.Add((label, n, color)); }
                RV("connect_to_config_ms",             "Connect → Config",    "#4FC3F7");
                RV("config_to_oai_open_ms",            "Config → OAI Open",   "#FFB74D");
                RV("oai_open_to_ready_ms",             "OAI Open → Ready",    "#81C784");
                RV("ready_to_first_audio_ms",          "Ready → First Audio", "#CE93D8");
                RV("first_audio_to_first_transcript_ms", "First Audio → Transcript", "#F48FB1");
                // The total connect-to-ready time does not get its own bar; it appears only as a
                // suffix in the section title.
                if (FindProp(root, "connect_to_ready_ms", out var tot) && long.TryParse(tot, out var t)) totalMs = t;
            }
            catch { }
            if (rows.Count == 0)
                return null;

            // Bars are scaled to the longest milestone. The floor of 1 avoids dividing by zero
            // when every parsed value is 0.
            long max = Math.Max(1, rows.Max(r => r.ms));

            var panel = new StackPanel();
            panel.Children.Add(SectionLabel("CONNECTION MILESTONES" + (totalMs.HasValue ? $"   •   Total: {totalMs}ms" : "")));
            foreach (var (label, ms, colorHex) in rows)
                panel.Children.Add(MilestoneRow(label, ms, max, colorHex));
            return panel;
        }

        /// <summary>
        /// Lays out one milestone in three columns: a 150-pixel label, a star-width bar track and a
        /// 60-pixel right-aligned value. Because the widths are fixed, the columns of different
        /// rows line up vertically.
        /// </summary>
        private FrameworkElement MilestoneRow(string label, long ms, long max, string colorHex)
        {
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });

            var lbl = Tb(label, "#AAAAAA", 12);
            Grid.SetColumn(lbl, 0);
            grid.Children.Add(lbl);

            // The bar length is a percentage of the longest milestone, with a minimum of 3 so that
            // zero or tiny values stay visible. For example, 40 ms against a maximum of 800 ms
            // gives 5, so the two inner star columns split 5 to 95. The longest row gets 100 to 0
            // and fills its track.
            double pct = Math.Max(3.0, ms * 100.0 / max);
            var barBg = new Border { Background = ucApiHistory.Brush("#2A2A2A"), Height = 8, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center };
            var barGrid = new Grid();
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(pct, GridUnitType.Star) });
            barGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - pct, GridUnitType.Star) });
            var bar = new Border { Background = ucApiHistory.Brush(colorHex), CornerRadius = new CornerRadius(4) };
            Grid.SetColumn(bar, 0);
            barGrid.Children.Add(bar);
            barBg.Child = barGrid;
            Grid.SetColumn(barBg, 1);
            grid.Children.Add(barBg);

            var msTxt = Tb($"{ms}ms", "#CCCCCC", 12, mono: true);
            msTxt.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(msTxt, 2);
            grid.Children.Add(msTxt);
            return grid;
        }

        // ── Confirmed session config (what OpenAI / the proxy actually applied) ─────
        private FrameworkElement? BuildConfig(WsSessionLog s)
        {
            // Prefers the first session.config event with a payload, and falls back to the first
            // "ready" event only when no such config event exists. Keys that are missing from the
            // chosen event are not looked up in the other one.
            var readyEv = s.Events.FirstOrDefault(e => e.Type == "session.config" && !string.IsNullOrEmpty(e.PayloadSummary))
                          ?? s.Events.FirstOrDefault(e => e.Type.IndexOf("ready", StringComparison.OrdinalIgnoreCase) >= 0
                                                          && !string.IsNullOrEmpty(e.PayloadSummary));
            if (readyEv == null)
                return null;
            // Each entry pairs a display label with its value. Rows appear in the order of the
            // checks below.
            var rows = new List<(string, string)>();
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(readyEv.PayloadSummary!);
                var root = doc.RootElement;
                // FindProp searches the payload recursively and case-insensitively. Its string
                // form of a JSON string is the bare text, and for an object or array it is the raw
                // JSON, which would then be displayed as is.
                if (FindProp(root, "model", out var v))
                    rows.Add(("Model", v));
                if (FindProp(root, "sample_rate", out var sr))
                    rows.Add(("Sample Rate", sr + " Hz"));
                if (FindProp(root, "chunk_duration_ms", out var cd))
                    rows.Add(("Chunk Duration", cd + "ms"));
                // This row is added whenever parsing succeeds. A missing key, an empty value or
                // the text "none" all show "Disabled", and any other value is shown verbatim. As a
                // result rows can only be empty when parsing throws.
                rows.Add(("Noise Reduction", FindProp(root, "input_audio_noise_reduction", out var nr) && !string.IsNullOrEmpty(nr) && nr != "none" ? nr : "Disabled"));
                // Only whether each prompt is present is reported, never its content.
                // Whitespace-only counts as absent and shows ✗. When the key is missing, the row
                // is omitted rather than shown as ✗.
                if (FindProp(root, "user_prompt", out var up))
                    rows.Add(("User Prompt", string.IsNullOrWhiteSpace(up) ? "✗" : "✓"));
                if (FindProp(root, "system_prompt", out var sp))
                    rows.Add(("System Prompt", string.IsNullOrWhiteSpace(sp) ? "✗" : "✓"));
            }
            catch { }
            if (rows.Count == 0)
                return null;

            var panel = new StackPanel();
            panel.Children.Add(SectionLabel("CONFIRMED CONFIG"));
            foreach (var (k, v) in rows)
            {
                var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var key = Tb(k, "#999999", 12);
                Grid.SetColumn(key, 0);
                g.Children.Add(key);
                // Only a ✓ value is coloured green, and the model name alone uses the monospace
                // font.
                var val = Tb(v, v == "✓" ? "#81C784" : "#FFFFFF", 12, bold: true, mono: k == "Model");
                val.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(val, 1);
                g.Children.Add(val);
                panel.Children.Add(g);
            }
            return panel;
        }

        /// <summary>
        /// Builds the AUDIO STATS section from the first audio.stats event that has a payload. It
        /// shows a chunk delivery banner, a row of four size and format stats, and a jitter card
        /// when a mean interval is known. Returns null only when that event is missing.
        /// </summary>
        private FrameworkElement? BuildAudioStats(WsSessionLog s)
        {
            var statsEv = s.Events.FirstOrDefault(e => e.Type == "audio.stats" && !string.IsNullOrEmpty(e.PayloadSummary));
            if (statsEv == null)
            {
                return null;
            }

            // -1 marks "not reported", because 0 is a legitimate count or time. A key that is
            // present but cannot be parsed ends up as 0, since TryParse always writes its out
            // argument.
            long sent = -1, recv = -1;
            bool? match = null;
            double secs = -1, mean = -1, stddev = -1, p95 = -1, max = -1;
            int? sampleRate = null, chunkMs = null;
            int samples = 0;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(statsEv.PayloadSummary!);
                var sr = doc.RootElement;
                if (FindProp(sr, "chunks_sent_by_client", out var val)) long.TryParse(val, out sent);
                if (FindProp(sr, "chunks_received", out val)) long.TryParse(val, out recv);
                // JsonElement.ToString turns JSON true into "True". The lowercase spelling also
                // covers a payload that sends the flag as a string. Any other text counts as
                // false.
                if (FindProp(sr, "chunks_match", out val))
                    match = (val == "True" || val == "true");
                // Parsing uses the invariant culture so that "12.5" reads as twelve and a half
                // even on systems that use a decimal comma.
                if (FindProp(sr, "estimated_audio_duration_s", out val)) double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out secs);
                if (FindProp(sr, "mean_ms", out val)) double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out mean);
                if (FindProp(sr, "stddev_ms", out val)) double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out stddev);
                if (FindProp(sr, "p95_ms", out val)) double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out p95);
                if (FindProp(sr, "max_ms", out val)) double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out max);
                if (FindProp(sr, "samples", out val)) int.TryParse(val, out samples);
            }
            catch { }

            // Retrieve sample rate and chunk duration from session.config for reference
            var cfgEv = s.Events.FirstOrDefault(e => e.Type == "session.config" && !string.IsNullOrEmpty(e.PayloadSummary));
            if (cfgEv != null)
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(cfgEv.PayloadSummary!);
                    // Unlike BuildConfig, this reads sample rate and chunk duration only from
                    // session.config. Without that event the HZ and CHUNK cells show a dash and
                    // the jitter verdict cannot be "Stable".
                    if (FindProp(doc.RootElement, "sample_rate", out var val) && int.TryParse(val, out var sr)) sampleRate = sr;
                    if (FindProp(doc.RootElement, "chunk_duration_ms", out val) && int.TryParse(val, out var cd)) chunkMs = cd;
                }
                catch { }
            }

            var panel = new StackPanel();
            panel.Children.Add(SectionLabel("AUDIO STATS"));

            // 1. Chunk loss/sent banner
            bool isMatch = match == true || (sent >= 0 && sent == recv);
            var bgColor = isMatch ? "#1A2E7D32" : "#15FF8A8A"; // Light green on success, light red on mismatch
            var banner = new Border { Background = ucApiHistory.Brush(bgColor), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 2, 0, 8) };
            var bannerStack = new StackPanel();
            bannerStack.Children.Add(IconLabel(
                isMatch ? "checkmark-circle" : "alert-circle",
                isMatch ? "All chunks received" : "Chunk mismatch",
                isMatch ? "#81C784" : "#FF8A8A",
                18));
            // The counts line appears when at least one count is known, and a count that is still
            // unknown (-1) is displayed as 0.
            if (sent >= 0 || recv >= 0)
                bannerStack.Children.Add(Tb($"Client sent {Math.Max(sent, 0)} • Server received {Math.Max(recv, 0)}", "#9AA0A6", 12, margin: new Thickness(0, 3, 0, 0)));
            banner.Child = bannerStack;
            panel.Children.Add(banner);

            // 2. Stat columns
            long sizeChunks = sent >= 0 ? sent : recv;
            panel.Children.Add(StatRow(new (string, string)[]
            {
                (secs >= 0 ? $"{secs:0.0}s" : "—", "DURATION"),
                (sizeChunks > 0 ? $"{Math.Round(sizeChunks * 1920 / 1024.0)}KB" : "—", "SIZE"),
                (sampleRate?.ToString() ?? "—", "HZ"),
                (chunkMs.HasValue ? $"{chunkMs}ms" : "—", "CHUNK")
            }));

            // 3. Delivery stability card for jitter analysis
            if (mean >= 0)
            {
                // Stable requires a known stddev, a known chunk interval, a stddev below one
                // interval, and a max below five intervals. With a 40 ms chunk, stddev 12 and max
                // 150 is stable because 150 is below 200, while max 220 is jittery. When
                // session.config is missing this always reads as jittery.
                bool isStable = stddev >= 0 && chunkMs.HasValue && stddev < chunkMs.Value && max < chunkMs.Value * 5;
                var stabBanner = new Border { Background = ucApiHistory.Brush("#1A1A1A"), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 8, 0, 0) };
                var stabStack = new StackPanel();
                
                var stabHeader = IconLabel(
                    isStable ? "checkmark-circle" : "warning",
                    isStable ? "Network Stable" : "Network Jittery",
                    isStable ? "#81C784" : "#FFB74D",
                    16);
                stabHeader.Margin = new Thickness(0, 0, 0, 6);
                stabStack.Children.Add(stabHeader);

                // These cells format the raw parsed values, with one decimal place for mean and
                // stddev and whole milliseconds for P95 and max.
                stabStack.Children.Add(StatRow(new (string, string)[]
                {
                    ($"{mean:0.0}ms", "MEAN"),
                    ($"{stddev:0.0}ms", "STDDEV"),
                    ($"{p95:0}ms", "P95"),
                    ($"{max:0}ms", "MAX")
                }));

                // The footer compares the measured intervals with the configured chunk duration
                // and reports how many samples fed the statistics. It is shown when either of the
                // two is known.
                if (chunkMs.HasValue || samples > 0)
                {
                    var sub = Tb($"Expected interval: ~{(chunkMs.HasValue ? chunkMs + "ms" : "—")}  •  {samples} samples", "#666666", 10, margin: new Thickness(0, 8, 0, 0));
                    sub.HorizontalAlignment = HorizontalAlignment.Center;
                    stabStack.Children.Add(sub);
                }
                stabBanner.Child = stabStack;
                panel.Children.Add(stabBanner);
            }
            return panel;
        }

        // Reusable row of center-aligned stat columns
        private FrameworkElement StatRow((string v, string l)[] cells)
        {
            var grid = new UniformGrid { Rows = 1, Columns = cells.Length };
            grid.Margin = new Thickness(0, 2, 0, 2);
            foreach (var (v, l) in cells)
            {
                var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
                var valBlock = Tb(v, "#FFFFFF", 17, bold: true, mono: true);
                valBlock.HorizontalAlignment = HorizontalAlignment.Center;
                var lblBlock = Tb(l, "#777777", 10);
                lblBlock.HorizontalAlignment = HorizontalAlignment.Center;
                lblBlock.Margin = new Thickness(0, 2, 0, 0);
                sp.Children.Add(valBlock);
                sp.Children.Add(lblBlock);
                grid.Children.Add(sp);
            }
            return grid;
        }


        /// <summary>
        /// Searches depth first, in document order, for the first property whose name equals key,
        /// ignoring case. Each property's name is checked before the search goes into its value.
        /// For {"a":{"mean_ms":5},"mean_ms":9}, a search for mean_ms returns "5". The output is
        /// JsonElement.ToString: number text, string content, "True" or "False", or raw JSON for
        /// objects. It is null when nothing is found.
        /// </summary>
        private static bool FindProp(System.Text.Json.JsonElement el, string key, out string value)
        {
            value = null;
            if (el.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                foreach (var p in el.EnumerateObject())
                {
                    if (string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase))
                    {
                        value = p.Value.ToString();
                        return true;
                    }
                    if (FindProp(p.Value, key, out value))
                        return true;
                }
            }
            else if (el.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                // Arrays are searched element by element, so a key inside the first matching array
                // item wins over any later one.
                foreach (var item in el.EnumerateArray())
                {
                    if (FindProp(item, key, out value))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a collapsible group: a clickable header with the category icon, name and count,
        /// over an indented list of event rows. The list starts collapsed, but every row is created
        /// up front. Unknown categories fall back to grey and the ellipsis icon.
        /// </summary>
        private FrameworkElement BuildGroup(string cat, List<WsEventLog> evs, long start)
        {
            var hex = CatColor.TryGetValue(cat, out var c) ? c : "#BDBDBD";

            var content = new StackPanel
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(12, 2, 0, 6)
            };
            foreach (var e in evs)
                content.Children.Add(EventRow(e, start));

            var chevron = Tb("›", "#888888", 16);
            chevron.HorizontalAlignment = HorizontalAlignment.Right;

            var leftStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            leftStack.Children.Add(IconVisual(CatIconName.TryGetValue(cat, out var iconName) ? iconName : "ellipsis", hex, 16));
            leftStack.Children.Add(Tb(cat, hex, 13, bold: true, margin: new Thickness(8, 0, 0, 0)));
            leftStack.Children.Add(CountBadge(evs.Count, hex));

            // A Transparent background, unlike a null one, makes the empty parts of the header row
            // respond to the mouse, so clicking anywhere across it toggles the group.
            var clickable = new Grid { Margin = new Thickness(0, 8, 0, 2), Cursor = System.Windows.Input.Cursors.Hand, Background = System.Windows.Media.Brushes.Transparent };
            clickable.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            clickable.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(leftStack, 0);
            clickable.Children.Add(leftStack);
            Grid.SetColumn(chevron, 1);
            clickable.Children.Add(chevron);
            // The handler toggles the same content panel and chevron that it captured. The state
            // lives only in the panel's Visibility, so it is lost on the next Reload.
            clickable.MouseLeftButtonUp += (_, __) =>
            {
                bool open = content.Visibility != Visibility.Visible;
                content.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                chevron.Text = open ? "⌄" : "›";
            };

            var stack = new StackPanel();
            stack.Children.Add(clickable);
            stack.Children.Add(content);
            return stack;
        }

        /// <summary>
        /// Pairs an icon with a bold 14-point label in the same colour. The audio stats banners use
        /// it for their verdict lines.
        /// </summary>
        private static StackPanel IconLabel(string icon, string text, string hex, double iconSize)
        {
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            stack.Children.Add(IconVisual(icon, hex, iconSize));
            stack.Children.Add(Tb(text, hex, 14, bold: true, margin: new Thickness(8, 0, 0, 0)));
            return stack;
        }

        /// <summary>
        /// Draws a named icon on a 512 by 512 Grid of Paths and scales it with a Viewbox to size by
        /// size pixels. Stroke thickness 32 in the 512 space becomes 1 pixel at the default size of
        /// 16, since 32 / 512 × 16 = 1. Any name not listed falls to the three-dot default.
        /// </summary>
        private static System.Windows.FrameworkElement IconVisual(string name, string hex, double size = 16)
        {
            var brush = ucApiHistory.Brush(hex);
            var canvas = new Grid { Width = 512, Height = 512 };

            void Stroke(string d)
            {
                canvas.Children.Add(new Path
                {
                    Data = System.Windows.Media.Geometry.Parse(d),
                    Stroke = brush,
                    StrokeThickness = 32,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                });
            }
            void Fill(string d)
            {
                canvas.Children.Add(new Path { Data = System.Windows.Media.Geometry.Parse(d), Fill = brush });
            }
            // Draws a circle either filled with no outline or outlined at the same 32-unit stroke
            // used by Stroke, so outline circles match the line icons.
            void Circle(double cx, double cy, double r, bool fill)
            {
                canvas.Children.Add(new Path
                {
                    Data = new System.Windows.Media.EllipseGeometry(new Point(cx, cy), r, r),
                    Fill = fill ? brush : null,
                    Stroke = fill ? null : brush,
                    StrokeThickness = fill ? 0 : 32
                });
            }

            switch (name)
            {
                // The line path is stroked, and a hollow circle at (432, 320) is added on top of
                // it.
                case "pulse":
                    Stroke(IcoPulse);
                    Circle(432, 320, 32, false);
                    break;
                case "settings":
                    Stroke(IcoSettings);
                    break;
                case "music":
                    Stroke(IcoMusic1);
                    Stroke(IcoMusic2);
                    break;
                case "text":
                    Stroke(IcoText1);
                    Stroke(IcoText2);
                    break;
                case "checkmark-circle":
                    Fill(IcoCheckCircle);
                    break;
                case "warning":
                    Fill(IcoWarning);
                    break;
                case "alert-circle":
                    Fill(IcoAlertCircle);
                    break;
                // Covers "ellipsis" and every unrecognised name with three filled dots across the
                // vertical middle of the canvas.
                default: // ellipsis
                    Circle(96, 256, 48, true);
                    Circle(256, 256, 48, true);
                    Circle(416, 256, 48, true);
                    break;
            }

            // The Viewbox scales the whole 512-unit canvas uniformly into the requested square,
            // which keeps stroke widths in proportion.
            var vb = new Viewbox { Width = size, Height = size };
            vb.Child = canvas;
            vb.VerticalAlignment = VerticalAlignment.Center;
            return vb;
        }

        /// <summary>
        /// The keys must match the strings Category returns. BuildGroup falls back to grey for any
        /// missing key.
        /// </summary>
        private static readonly Dictionary<string, string> CatColor = new Dictionary<string, string>
        {
            ["Lifecycle"]     = "#8B8BFF",
            ["Configuration"] = "#4FC3F7",
            ["Audio"]         = "#81C784",
            ["Transcription"] = "#FFB74D",
            ["Other"]         = "#BDBDBD"
        };

        /// <summary>
        /// Sets the display order of event groups. A category returned by Category but not listed
        /// here would never be shown, because the loop in BuildSessionCard only visits these names.
        /// </summary>
        private static readonly string[] CatOrder = { "Lifecycle", "Configuration", "Audio", "Transcription", "Other" };

        /// <summary>
        /// Maps each category to an IconVisual name. Any name IconVisual does not handle is drawn
        /// as the three dots.
        /// </summary>
        private static readonly Dictionary<string, string> CatIconName = new Dictionary<string, string>
        {
            ["Lifecycle"]     = "pulse",
            ["Configuration"] = "settings",
            ["Audio"]         = "music",
            ["Transcription"] = "text",
            ["Other"]         = "ellipsis"
        };


        /// <summary>
        /// Renders one event as a line with the time offset, the type and the direction, with an
        /// optional payload line below it. The 64-pixel first column matches the payload's left
        /// margin, so the payload sits under the type text.
        /// </summary>
        private FrameworkElement EventRow(WsEventLog e, long start)
        {
            var stack = new StackPanel { Margin = new Thickness(0, 3, 0, 3) };

            var top = new Grid();
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The offset is measured from the session start and formatted by FmtDur. For example,
            // 250 ms shows "+250ms" and 1234 ms shows "+1.2s".
            var tms = Tb("+" + FmtDur(e.Timestamp - start), "#666666", 11, mono: true);
            Grid.SetColumn(tms, 0);
            top.Children.Add(tms);

            // The type is coloured by direction, and character ellipsis trimming keeps long types
            // from pushing the direction tag out of view.
            var type = Tb(e.Type, DirColor(e.Direction), 12);
            type.TextTrimming = TextTrimming.CharacterEllipsis;
            Grid.SetColumn(type, 1);
            top.Children.Add(type);

            var dir = Tb(e.Direction.ToUpperInvariant(), "#555555", 10);
            dir.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(dir, 2);
            top.Children.Add(dir);

            stack.Children.Add(top);

            // The payload is not shown for "open" events. Newlines become spaces so the payload
            // stays on one line. It is cut to 600 characters plus "…", and the horizontal
            // ScrollViewer lets the remaining width scroll instead of widening the card.
            if (!string.IsNullOrEmpty(e.PayloadSummary) && e.Type != "open")
            {
                var summary = e.PayloadSummary.Replace("\n", " ");
                if (summary.Length > 600) summary = summary.Substring(0, 600) + "…";
                stack.Children.Add(new ScrollViewer
                {
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Margin = new Thickness(64, 1, 0, 0),
                    Content = Tb(summary, "#8A8A8A", 11, mono: true)
                });
            }

            return stack;
        }

        /// <summary>
        /// Click handler that delegates the whole WebSocket log export to DebugLogExport.ExportWs,
        /// whatever session card is visible.
        /// </summary>
        private void ExportMail_Click(object sender, RoutedEventArgs e)
        {
            DebugLogExport.ExportWs();
        }


        /// <summary>
        /// Produces the plain-text form placed on the clipboard: a header line with status,
        /// duration and event count, the URL, and one line per event. Each event line shows the
        /// offset from session start, the direction padded to 4 characters, the type and the
        /// untruncated payload, for example "  +152ms  sent session.config  {...}".
        /// </summary>
        private static string SessionDump(WsSessionLog s)
        {
            var sb = new StringBuilder();
            // Status here comes from Ok alone (null, true or false), unlike the badge from
            // StatusInfo. A null DurationMs interpolates as empty text, giving "dur=ms".
            sb.AppendLine($"=== realtime-stt  {(s.Ok == null ? "pending" : s.Ok == true ? "ok" : "fail")}  dur={s.DurationMs}ms  events={s.Events.Count} ===");
            sb.AppendLine($"url: {s.Url}");
            foreach (var e in s.Events)
                sb.AppendLine($"  +{e.Timestamp - s.Timestamp}ms  {e.Direction,-4} {e.Type}  {e.PayloadSummary}");
            return sb.ToString();
        }

        /// <summary>
        /// A 28-pixel rounded Border that behaves as a button on mouse-up. It needs a "CopyIcon"
        /// ImageSource reachable from this control, because FindResource throws when the key cannot
        /// be resolved.
        /// </summary>
        private FrameworkElement SessionCopyButton(WsSessionLog s)
        {
            var img = new Image
            {
                Width = 14, Height = 14,
                Source = (ImageSource)FindResource("CopyIcon"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var btn = new Border
            {
                Width = 28, Height = 28,
                Background = ucApiHistory.Brush("#333333"),
                CornerRadius = new CornerRadius(8),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Top,
                Child = img
            };
            // The dump is built at click time from the captured session. Clipboard.SetText can
            // throw when another process holds the clipboard, and that is swallowed here, so the
            // "Copied" toast appears only when the copy succeeds.
            btn.MouseLeftButtonUp += (_, __) =>
            {
                try { Clipboard.SetText(SessionDump(s)); ucToastMessage.ShowToast("Copied", 2, clsHelper.MessageDisplayLevel.Info); }
                catch { }
            };
            return btn;
        }

        /// <summary>
        /// Sorts an event type into one of the five CatOrder groups. Exact names are checked first,
        /// then prefixes and substrings, and the order matters. For example,
        /// "transcription_session.updated" becomes Configuration before the transcription checks
        /// run, "session.ready" is Configuration, and "connect.retry" falls to Other. A null type
        /// is treated as empty and lands in Other.
        /// </summary>
        private static string Category(string type)
        {
            switch (type ?? "")
            {
                case "created": case "open": case "close": case "error": case "session.configured": case "session.summary": case "outcome":
                    return "Lifecycle";
                case "session.config": case "session.ready":
                    return "Configuration";
                case "audio.append.sent": case "audio.first": case "commit.sent": case "audio.stats":
                case "input_audio_buffer.commit": case "input_audio_buffer.committed":
                case "input_audio_buffer.speech_started": case "input_audio_buffer.speech_stopped": case "conversation.item.created":
                    return "Audio";
                default:
                    // The transcription_session. prefix is tested before the transcription
                    // substrings, so session-level transcription events stay in Configuration.
                    if ((type ?? "").StartsWith("transcription_session.", StringComparison.Ordinal))
                        return "Configuration";
                    if ((type ?? "").Contains("transcription.delta") || type == "transcription.final"
                        || (type ?? "").Contains("transcription.completed") || (type ?? "").Contains("input_audio_transcription")
                        || (type ?? "").StartsWith("client.finalize", StringComparison.Ordinal))
                        return "Transcription";
                    return "Other";
            }
        }

        /// <summary>
        /// "sent" is blue, "recv" is green, and any other direction, including null, is grey.
        /// </summary>
        private static string DirColor(string d) => d == "sent" ? "#4FC3F7" : d == "recv" ? "#81C784" : "#BDBDBD";

        /// <summary>
        /// Picks the badge from competing fields in a fixed precedence: error, then Ok true, then
        /// close code, then Ok false, then opened, then merely created. For example, Ok false with
        /// CloseCode 1006 shows orange "CLOSED 1006" rather than FAIL. Only close code 1000 turns
        /// the closed badge green.
        /// </summary>
        private static (string text, string hex) StatusInfo(WsSessionLog s)
        {
            if (!string.IsNullOrEmpty(s.Error)) return ("ERROR", "#D32F2F");
            if (s.Ok == true) return ("OK", "#2E7D32");
            if (s.CloseCode != null) return ($"CLOSED {s.CloseCode}", s.CloseCode == 1000 ? "#2E7D32" : "#F57C00");
            if (s.Ok == false) return ("FAIL", "#D32F2F");
            if (s.OpenAt != null) return ("OPEN", "#1565C0");
            return ("CREATED", "#555555");
        }

        /// <summary>
        /// A one-pixel divider whose top margin gives the space above each section.
        /// </summary>
        private static Border Separator() => new Border
        {
            Height = 1,
            Background = ucApiHistory.Brush("#2A2A2A"),
            Margin = new Thickness(0, 10, 0, 0)
        };

        private static long? EventTime(WsSessionLog s, Func<WsEventLog, bool> pred)
            => s.Events.FirstOrDefault(pred)?.Timestamp;

        /// <summary>
        /// Converts Unix milliseconds to the machine's local time in 12-hour form with seconds. The
        /// AM/PM designator comes from the current culture.
        /// </summary>
        private static string FmtClock(long unixMs)
            => DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime.ToString("h:mm:ss tt");

        /// <summary>
        /// Null shows a dash and values under 1000 show whole milliseconds. Larger values show
        /// seconds to one decimal place, so 999 gives "999ms" and 2345 gives "2.3s". Negative
        /// values also take the millisecond branch.
        /// </summary>
        private static string FmtDur(long? ms)
        {
            if (ms == null) return "—";
            return ms < 1000 ? $"{ms}ms" : $"{ms / 1000.0:0.0}s";
        }

        /// <summary>
        /// Central text factory. Every label uses Poppins unless mono is set, and is vertically
        /// centered so it lines up in grid rows. Bold and margin are applied only when requested.
        /// </summary>
        private static TextBlock Tb(string text, string hex, double size, bool bold = false,
            Thickness? margin = null, bool mono = false)
        {
            var tb = new TextBlock
            {
                Text = text,
                Foreground = ucApiHistory.Brush(hex),
                FontSize = size,
                FontFamily = mono ? Mono : Poppins,
                VerticalAlignment = VerticalAlignment.Center
            };
            if (bold) tb.FontWeight = FontWeights.Bold;
            if (margin != null) tb.Margin = margin.Value;
            return tb;
        }

        private static Border Pill(string text, string hex) => new Border
        {
            Background = ucApiHistory.Brush(hex + "22"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = Tb(text, hex, 11, bold: true)
        };

        /// <summary>
        /// A white bold label on an opaque coloured box, used for the status and position badges in
        /// the card header.
        /// </summary>
        private static Border SolidBadge(string text, string bgHex) => new Border
        {
            Background = ucApiHistory.Brush(bgHex),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = Tb(text, "#FFFFFF", 10, bold: true)
        };

        /// <summary>
        /// The event count badge shown next to a category name. The background is tinted from the
        /// category colour through ucApiHistory.BrushA, and the count text uses the full colour.
        /// </summary>
        private static Border CountBadge(int n, string hex) => new Border
        {
            Background = ucApiHistory.BrushA(hex, "30"),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(7, 1, 7, 1),
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = Tb(n.ToString(), hex, 11, bold: true)
        };

        /// <summary>
        /// Small grey bold heading. The 12-pixel top margin separates each section from the divider
        /// above it.
        /// </summary>
        private static TextBlock SectionLabel(string text) =>
            Tb(text, "#999999", 11, bold: true, margin: new Thickness(0, 12, 0, 4));

        /// <summary>
        /// The outer container of one session card. The side margins inset it from the list and the
        /// vertical margins space consecutive cards.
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

        // A single metric row (e.g., Startup Handshake, 6s, 1118ms)
        internal static string TableRow(string desc, string limit, string processed)
        {
            // Fixed-width columns: the description is left-aligned in 35 characters, the limit
            // right-aligned in 20 and the processed value right-aligned in 12. Longer text is not
            // cut, so it pushes that row's vertical bars out of line with the box borders.
            return $"│ {desc,-35} │ {limit,20} │ {processed,12} │";
        }

        /// <summary>
        /// Builds the text performance table and always returns a panel. Values come from three
        /// sources: top-level numbers in the audio.stats or ready payload, RequestMeta entries, and
        /// event timestamps. Meta values take priority, and event-derived values only fill those
        /// still at zero. Zero means "not measured" throughout and is displayed as a dash or "0ms".
        /// The payload keys are read with TryGetProperty, which is case-sensitive and does not
        /// descend into nested objects, unlike FindProp.
        /// </summary>
        private FrameworkElement? BuildAudioProcessingMetrics(WsSessionLog s)
        {
            // Extract audio stats
            var audioStatsEv = s.Events.FirstOrDefault(e => e.Type == "audio.stats" && !string.IsNullOrEmpty(e.PayloadSummary));

            // Find ready event summary for setups/handshake milestones
            var readyEv = audioStatsEv ?? s.Events.FirstOrDefault(e => e.Type.IndexOf("ready", StringComparison.OrdinalIgnoreCase) >= 0
                                                            && !string.IsNullOrEmpty(e.PayloadSummary));

            // Every metric starts at 0, the "unknown" value, which the row formatting and the
            // fallback checks below depend on.
            long connectConfigMs = 0, configOaiMs = 0, oaiReadyMs = 0, connectReadyMs = 0, readyAudioMs = 0, sttDelayMs = 0;
            double meanJitterMs = 0;
            long stopTailMs = 0, stopDrainMs = 0, stopQueueMs = 0, stopReconnectMs = 0, disposeMs = 0, stopTotalMs = 0, chatCcMs = 0, recoveryMs = 0, fallbackMs = 0;
            long connectWaitMs = 0, setupMs = 0, commitAckMs = 0, commitFirstMs = 0, commitFinalMs = 0, stopToPasteDoneMs = 0, pressToPasteDoneMs = 0, serverTranscribeMs = 0;
            double audioSec = 0;

            // Reads a millisecond value from the request meta, whatever numeric form it was stored in
            void ReadMetaMs(string key, ref long target)
            {
                // Accepts a JSON number, which is read as Int64, or a boxed long, int or double;
                // doubles are truncated toward zero. Any other value type, or a missing key,
                // leaves target unchanged, which is why each caller pre-sets it to 0.
                if (s.RequestMeta.TryGetValue(key, out var val))
                {
                    if (val is System.Text.Json.JsonElement jd && jd.ValueKind == System.Text.Json.JsonValueKind.Number)
                    {
                        target = jd.GetInt64();
                    }
                    else if (val is long l)
                    {
                        target = l;
                    }
                    else if (val is double d)
                    {
                        target = (long)d;
                    }
                    else if (val is int i)
                    {
                        target = i;
                    }
                }
            }

            // ── Deep client-side timestamps (for "end-to-end" decomposition) ──
            var createAt = s.Events.FirstOrDefault(e => e.Type == "created")?.Timestamp ?? 0L;
            // The commit point is whichever of the two commit event types appears first in the
            // event list.
            var commitSentAt = s.Events.FirstOrDefault(e => e.Type == "input_audio_buffer.commit" || e.Type == "commit.sent")?.Timestamp ?? 0L;
            var committedAt = s.Events.FirstOrDefault(e => e.Type == "input_audio_buffer.committed")?.Timestamp ?? 0L;
            var deltaAt = s.Events.FirstOrDefault(e => (e.Type ?? "").IndexOf("transcription.delta", StringComparison.OrdinalIgnoreCase) >= 0)?.Timestamp ?? 0L;
            var doneAt = s.Events.FirstOrDefault(e => (e.Type ?? "").IndexOf("transcription.completed", StringComparison.OrdinalIgnoreCase) >= 0 || e.Type == "transcription.final")?.Timestamp ?? 0L;
            var fallbackAt = s.Events.FirstOrDefault(e => e.Type == "connect.fallback")?.Timestamp ?? 0L;
            // These meta values are absolute times. They are subtracted from each other, and
            // fallbackAt is compared with stopCalledAt, so all of them and the event timestamps
            // must share one millisecond clock.
            long traceStartAt = 0; ReadMetaMs("trace_start", ref traceStartAt);
            long stopCalledAt = 0; ReadMetaMs("stop_called_at", ref stopCalledAt);
            long pastedAt = 0; ReadMetaMs("pasted_at", ref pastedAt);

            if (readyEv != null)
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(readyEv.PayloadSummary!);
                    var root = doc.RootElement;

                    // Only top-level numeric values are taken. A value stored as a string or
                    // nested deeper stays 0 here, even though the milestone bars, which use
                    // FindProp, may still show it.
                    if (root.TryGetProperty("connect_to_config_ms", out var v1) && v1.ValueKind == System.Text.Json.JsonValueKind.Number) connectConfigMs = v1.GetInt64();
                    if (root.TryGetProperty("config_to_oai_open_ms", out var v2) && v2.ValueKind == System.Text.Json.JsonValueKind.Number) configOaiMs = v2.GetInt64();
                    if (root.TryGetProperty("oai_open_to_ready_ms", out var v3) && v3.ValueKind == System.Text.Json.JsonValueKind.Number) oaiReadyMs = v3.GetInt64();
                    if (root.TryGetProperty("connect_to_ready_ms", out var v4) && v4.ValueKind == System.Text.Json.JsonValueKind.Number) connectReadyMs = v4.GetInt64();
                    if (root.TryGetProperty("ready_to_first_audio_ms", out var v5) && v5.ValueKind == System.Text.Json.JsonValueKind.Number) readyAudioMs = v5.GetInt64();
                    if (root.TryGetProperty("first_audio_to_first_transcript_ms", out var v6) && v6.ValueKind == System.Text.Json.JsonValueKind.Number) sttDelayMs = v6.GetInt64();
                    if (root.TryGetProperty("mean_ms", out var v7) && v7.ValueKind == System.Text.Json.JsonValueKind.Number) meanJitterMs = v7.GetDouble();
                }
                catch { }
            }

            // The total is the gap between the finalize transcribe start and stop events. For
            // example, start 9000 and stop 10200 give 1200 ms. It stays 0 when either event is
            // missing, and that suppresses the reconciliation block.
            if (stopTotalMs == 0)
            {
                var startTransEv = s.Events.FirstOrDefault(e => e.Type == "client.finalize.transcribe.start");
                var stopTransEv = s.Events.FirstOrDefault(e => e.Type == "client.finalize.transcribe.stop");
                if (startTransEv != null && stopTransEv != null)
                {
                    stopTotalMs = stopTransEv.Timestamp - startTransEv.Timestamp;
                }
            }

            // Chat completions, recovery and fallback timings, written by SaveStopMetadata into the request meta
            ReadMetaMs("chat_completion_ms", ref chatCcMs);
            ReadMetaMs("recovery_ms", ref recoveryMs);
            ReadMetaMs("fallback_ms", ref fallbackMs);

            // Take from RequestMeta first; where missing there, fall back to events below
            stopTailMs = 0; ReadMetaMs("stop_tail_ms", ref stopTailMs);
            stopDrainMs = 0; ReadMetaMs("stop_drain_ms", ref stopDrainMs);
            stopQueueMs = 0; ReadMetaMs("stop_queue_ms", ref stopQueueMs);
            stopReconnectMs = 0; ReadMetaMs("stop_reconnect_ms", ref stopReconnectMs);
            disposeMs = 0; ReadMetaMs("dispose_ms", ref disposeMs);
            connectWaitMs = 0; ReadMetaMs("connect_wait_ms", ref connectWaitMs);
            setupMs = 0; ReadMetaMs("setup_ms", ref setupMs);
            commitAckMs = 0; ReadMetaMs("commit_ack_ms", ref commitAckMs);
            commitFirstMs = 0; ReadMetaMs("commit_first_ms", ref commitFirstMs);
            commitFinalMs = 0; ReadMetaMs("commit_final_ms", ref commitFinalMs);
            stopToPasteDoneMs = 0; ReadMetaMs("stop_to_paste_done_ms", ref stopToPasteDoneMs);
            serverTranscribeMs = 0; ReadMetaMs("server_transcribe_ms", ref serverTranscribeMs);

            // When both absolute stop and paste times exist in order, their difference replaces
            // any stop_to_paste_done_ms read from meta. For example, stop 5000 and paste 6350 give
            // 1350 ms.
            if (stopCalledAt > 0 && pastedAt > 0 && pastedAt >= stopCalledAt)
            {
                stopToPasteDoneMs = pastedAt - stopCalledAt;
            }

            // Fall back to the event timeline for connection setup timings
            if (connectWaitMs == 0)
            {
                var cfgSentEv = s.Events.FirstOrDefault(e => e.Type == "session.config" && e.Direction == "sent");
                var readyTrEv = s.Events.FirstOrDefault(e => e.Type == "session.ready");
                if (cfgSentEv != null && readyTrEv != null && createAt > 0)
                {
                    connectWaitMs = cfgSentEv.Timestamp - createAt;
                    if (setupMs == 0)
                        setupMs = readyTrEv.Timestamp - cfgSentEv.Timestamp;
                }
            }

            // Recorded audio duration from the audio stats event
            if (audioStatsEv != null)
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(audioStatsEv.PayloadSummary!);
                    if (doc.RootElement.TryGetProperty("estimated_audio_duration_s", out var v)) audioSec = v.GetDouble();
                }
                catch { }
            }

            // The ack time is the committed time minus the commit-sent time, for example 8060 −
            // 8000 = 60 ms. There is no ordering check. A negative result is stored, but the > 0
            // test hides that row as a dash, while the reconciliation block still reads the value.
            if (commitAckMs == 0 && commitSentAt > 0 && committedAt > 0)
                commitAckMs = committedAt - commitSentAt;

            if (commitFirstMs == 0 && commitSentAt > 0 && deltaAt > 0)
                commitFirstMs = deltaAt - commitSentAt;

            // The end point is the completed or final transcript event when one exists alongside a
            // commit. Otherwise it is connect.fallback, provided that fallback is not earlier than
            // the stop time, or the stop time is unknown. For example, commit 8000, no transcript,
            // fallback 9500 and stop 7900 give 1500 ms. An end before the commit is ignored.
            if (commitFinalMs == 0)
            {
                var doneForCF = commitSentAt > 0 && doneAt > 0 ? doneAt
                    : fallbackAt > 0 && (stopCalledAt == 0 || fallbackAt >= stopCalledAt) ? fallbackAt : 0;
                if (commitSentAt > 0 && doneForCF > 0 && doneForCF >= commitSentAt) commitFinalMs = doneForCF - commitSentAt;
            }

            // Uses the same end-point choice as commitFinalMs, but measures from the stop call. It
            // applies only when neither meta nor the absolute paste time supplied a value.
            if (stopToPasteDoneMs == 0)
            {
                var doneForS2P = commitSentAt > 0 && doneAt > 0 ? doneAt
                    : fallbackAt > 0 && (stopCalledAt == 0 || fallbackAt >= stopCalledAt) ? fallbackAt : 0;
                if (stopCalledAt > 0 && doneForS2P > 0 && doneForS2P >= stopCalledAt) stopToPasteDoneMs = doneForS2P - stopCalledAt;
            }

            // This span includes the speaking time, because it runs from the trace start (the
            // press) to the paste.
            if (pressToPasteDoneMs == 0 && traceStartAt > 0 && pastedAt > 0 && pastedAt >= traceStartAt)
                pressToPasteDoneMs = pastedAt - traceStartAt;


            // Server-side transcription time
            if (serverTranscribeMs == 0 && commitSentAt > 0 && commitFinalMs > 0)
            {
                serverTranscribeMs = commitFinalMs;
            }

            // Build presentation table rows
            var sb = new StringBuilder();
            sb.AppendLine("┌─────────────────────────────────────┬──────────────────────┬──────────────┐");
            sb.AppendLine(TableRow("AUDIO PROCESSING PERFORMANCE LOGS", "Original Limit", "Processed"));
            sb.AppendLine("├─────────────────────────────────────┼──────────────────────┼──────────────┤");

            sb.AppendLine(TableRow("STAGE 1: CONNECTION SETUP (STARTUP)", "", ""));
            // The "Original Limit" column holds fixed text. Only the Processed column reflects
            // this session.
            sb.AppendLine(TableRow("Connection Handshake", "6s", connectConfigMs > 0 ? $"{connectConfigMs}ms" : "—"));
            sb.AppendLine(TableRow("Server Authorization Link", "0", configOaiMs > 0 ? $"{configOaiMs}ms" : "—"));
            sb.AppendLine(TableRow("Server Ready Waiting", "12s", oaiReadyMs > 0 ? $"{oaiReadyMs}ms" : "—"));
            sb.AppendLine(TableRow("Total Setup Connect Time", "0", connectReadyMs > 0 ? $"{connectReadyMs}ms" : "—"));
            sb.AppendLine("├─────────────────────────────────────┼──────────────────────┼──────────────┤");

            sb.AppendLine(TableRow("STAGE 2: VOICE RECORDING & STREAMING", "", ""));
            sb.AppendLine(TableRow("User Silence Before Speech", "0", readyAudioMs > 0 ? $"{readyAudioMs}ms" : "—"));
            sb.AppendLine(TableRow("Speech Transcription Latency", "0", sttDelayMs > 0 ? $"{sttDelayMs}ms" : "—"));
            sb.AppendLine(TableRow("Network Latency (Mean Jitter)", "0", meanJitterMs > 0 ? $"{meanJitterMs:0.0}ms" : "—"));
            sb.AppendLine("├─────────────────────────────────────┼──────────────────────┼──────────────┤");

            sb.AppendLine(TableRow("STAGE 3: RECORDING STOP (TEARDOWN)", "", ""));
            sb.AppendLine(TableRow("Voice Tail Padding", "0", stopTailMs > 0 ? $"{stopTailMs}ms" : "—"));
            sb.AppendLine(TableRow("Microphone Buffer Clearing", "1s", stopDrainMs > 0 ? $"{stopDrainMs}ms" : "—"));
            sb.AppendLine(TableRow("WebSocket Send Queue Clear", "0", stopQueueMs > 0 ? $"{stopQueueMs}ms" : "—"));
            // Unlike most rows, the reconnect and dispose rows, and every row in stage 4, show
            // "0ms" rather than a dash when no value exists.
            sb.AppendLine(TableRow("Outage Reconnection Time", "8s", stopReconnectMs > 0 ? $"{stopReconnectMs}ms" : "0ms"));
            sb.AppendLine(TableRow("Tear-down & Clean-up (Dispose)", "—", disposeMs > 0 ? $"{disposeMs}ms" : "0ms"));
            sb.AppendLine(TableRow("WebSocket Process Time", "0", stopTotalMs > 0 ? $"{stopTotalMs}ms" : "—"));
            sb.AppendLine("├─────────────────────────────────────┼──────────────────────┼──────────────┤");

            sb.AppendLine(TableRow("STAGE 4: TEXT POST-PROCESSING", "", ""));
            sb.AppendLine(TableRow("Formatting Refinement (GPT-4o)", "—", chatCcMs > 0 ? $"{chatCcMs}ms" : "0ms"));
            sb.AppendLine(TableRow("WebSocket Re-upload Recovery", "—", recoveryMs > 0 ? $"{recoveryMs}ms" : "0ms"));
            sb.AppendLine(TableRow("Whisper Fallback Processing", "—", fallbackMs > 0 ? $"{fallbackMs}ms" : "0ms"));
            // STAGE 5 — end-to-end decomposition (ALL client-clock, the make-or-break timeline)
            var configOaiSum = configOaiMs + oaiReadyMs;
            sb.AppendLine("├─────────────────────────────────────┼──────────────────────┼──────────────┤");
            sb.AppendLine(TableRow("STAGE 5: END-TO-END TIMELINE (CLIENT CLOCK)", "", ""));
            sb.AppendLine(TableRow("Socket Connect Wait (create→config)", "—", connectWaitMs > 0 ? $"{connectWaitMs}ms" : "—"));
            sb.AppendLine(TableRow("Session Setup (config→ready)", "—", setupMs > 0 ? $"{setupMs}ms" : "—"));
            if (setupMs > 0 && configOaiSum > 0)
                sb.AppendLine(TableRow("Network Transit (client−server span)", "—", $"{setupMs - configOaiSum}ms"));
            sb.AppendLine(TableRow("Commit → Server Ack", "—", commitAckMs > 0 ? $"{commitAckMs}ms" : "—"));
            sb.AppendLine(TableRow("Commit → First Word", "—", commitFirstMs > 0 ? $"{commitFirstMs}ms" : "—"));
            sb.AppendLine(TableRow("Commit → Final Transcript", "—", commitFinalMs > 0 ? $"{commitFinalMs}ms" : "—"));
            sb.AppendLine(TableRow("Release → Text Pasted (GENUINE)", "—", stopToPasteDoneMs > 0 ? $"{stopToPasteDoneMs}ms" : "—"));
            sb.AppendLine(TableRow("Press → Text Pasted (incl. speaking)", "—", pressToPasteDoneMs > 0 ? $"{pressToPasteDoneMs}ms" : "—"));
            // Each connect.retry event that has a payload adds one row carrying its payload text
            // untruncated, which can overflow the description column.
            foreach (var e3 in s.Events.Where(e3 => e3.Type == "connect.retry" && !string.IsNullOrEmpty(e3.PayloadSummary)))
                sb.AppendLine(TableRow("Re-attempt: " + e3.PayloadSummary, "", ""));

            // The reconciliation splits the WebSocket process time into transcription, the stop
            // phases and a remainder. For example, total 1200, transcription 700, tail 200, drain
            // 100, queue 50 and no reconnect give components of 350, leaving a 150 ms remainder.
            // The remainder is floored at 0, so overlapping parts never print a negative figure.
            var transcribeMsView = commitFinalMs > 0 ? commitFinalMs : serverTranscribeMs;
            if (stopTotalMs > 0 && transcribeMsView > 0)
            {
                sb.AppendLine("├─────────────────────────────────────┼──────────────────────┼──────────────┤");
                sb.AppendLine(TableRow("RECONCILIATION (EVERY MS ACCOUNTED)", "", ""));
                var ckV = stopTailMs + stopDrainMs + stopQueueMs + stopReconnectMs;     // components of stopTotalMs
                var remV = Math.Max(0, stopTotalMs - transcribeMsView - ckV);
                sb.AppendLine(TableRow("Server Transcription (commit→final)", "", $"{transcribeMsView}ms"));
                sb.AppendLine(TableRow("+ Voice Tail Padding", "", $"{stopTailMs}ms"));
                sb.AppendLine(TableRow("+ Mic Drain", "", $"{stopDrainMs}ms"));
                sb.AppendLine(TableRow("+ Send Queue Flush", "", $"{stopQueueMs}ms"));
                if (stopReconnectMs > 0) sb.AppendLine(TableRow("+ Stop Reconnect", "", $"{stopReconnectMs}ms"));
                sb.AppendLine(TableRow("+ Commit Prep / UI Reset (remainder)", "", $"{remV}ms"));
                sb.AppendLine(TableRow("= WebSocket Process Time", "", $"{stopTotalMs}ms"));
                // The paste share is the release-to-paste time minus the process time, floored at
                // 0. For example, 1350 − 1200 gives 150 ms.
                if (stopToPasteDoneMs > 0)
                {
                    sb.AppendLine(TableRow("+ Paste (clipboard+detect+Ctrl+V)", "", $"{Math.Max(0, stopToPasteDoneMs - stopTotalMs)}ms"));
                    sb.AppendLine(TableRow("= Release → Text Pasted (GENUINE)", "", $"{stopToPasteDoneMs}ms"));
                }
            }
            sb.AppendLine("├─────────────────────────────────────┼──────────────────────┼──────────────┤");

            sb.AppendLine(TableRow("SESSION PERFORMANCE SUMMARY", "", ""));
            sb.AppendLine(TableRow("Recorded Audio Duration", "0", audioSec > 0 ? $"{audioSec:0.0}s" : "—"));
            // The realtime ratio divides the connected time by the recorded audio time. For
            // example, 12.0 s over 4.0 s gives "3.0x Realtime". A dash appears when either value
            // is unknown.
            var connSec = (s.DurationMs ?? 0) / 1000.0;
            sb.AppendLine(TableRow("Total Connected Session Time", "0", connSec > 0 ? $"{connSec:0.0}s" : "—"));
            string ratio = "—";
            if (audioSec > 0 && connSec > 0)
            {
                var r = connSec / audioSec;
                ratio = $"{r:0.0}x Realtime";
            }
            sb.AppendLine(TableRow("Overall Processing Ratio", "0", ratio));
            sb.AppendLine("└─────────────────────────────────────┴──────────────────────┴──────────────┘");

            // Header row with copy button + title
            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Clicking the button copies a table rebuilt from the same captured locals instead of
            // reading sb. Any row added or changed in the displayed table has to be mirrored in
            // the handler, or the copied text will differ from what is shown.
            var copyBtn = new Button
            {
                Content = "Copy",
                FontSize = 11,
                Foreground = ucApiHistory.Brush("#CFCFCF"),
                Background = ucApiHistory.Brush("#2A2A2A"),
                BorderBrush = ucApiHistory.Brush("#444444"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 4, 10, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Copy Metrics Table",
                VerticalAlignment = VerticalAlignment.Center
            };

            // The lambda captures the method's locals, which are all final by the time the method
            // returns, so every click copies the same figures.
            copyBtn.Click += (sender, ev) =>
            {
                var table = new StringBuilder();
                table.AppendLine("┌─────────────────────────────────────┬──────────────────────┬──────────────┐");
                table.AppendLine(TableRow("AUDIO PROCESSING PERFORMANCE LOGS", "Original Limit", "Processed"));
                table.AppendLine("├─────────────────────────────────────┼──────────────────────┼──────────────┤");

                table.AppendLine(TableRow("STAGE 1: CONNECTION SETUP (STARTUP)", "", ""));
                table.AppendLine(TableRow("Connection Handshake", "6s", connectConfigMs > 0 ? $"{connectConfigMs}ms" : "—"));
                table.AppendLine(TableRow("Server Authorization Link", "0", configOaiMs > 0 ? $"{configOaiMs}ms" : "—"));
                table.AppendLine(TableRow("Server Ready Waiting", "12s", oaiReadyMs > 0 ? $"{oaiReadyMs}ms" : "—"));
                table.AppendLine(TableRow("Total Setup Connect Time", "0", connectReadyMs > 0 ? $"{connectReadyMs}ms" : "—"));
                table.AppendLine("├─────────────────────────────────────┼──────────────────────┼──────────────┤");

                table.AppendLine(TableRow("STAGE 2: VOICE RECORDING & STREAMING", "", ""));
                table.AppendLine(TableRow("User Silence Before Speech", "0", readyAudioMs > 0 ? $"{readyAudioMs}ms" : "—"));
                table.AppendLine(TableRow("Speech Transcription Latency", "0", sttDelayMs > 0 ? $"{sttDelayMs}ms" : "—"));
                table.AppendLine(TableRow("Network Latency (Mean Jitter)", "0", meanJitterMs > 0 ? $"{meanJitterMs:0.0}ms" : "—"));
                table.AppendLine("├─────────────────────────────────────┼──────────────────────┼──────────────┤");

                table.AppendLine(TableRow("STAGE 3: RECORDING STOP (TEARDOWN)", "", ""));
                table.AppendLine(TableRow("Voice Tail Padding", "0", stopTailMs > 0 ? $"{stopTailMs}ms" : "—"));
                table.AppendLine(TableRow("Microphone Buffer Clearing", "1s", stopDrainMs > 0 ? $"{stopDrainMs}ms" : "—"));
                table.AppendLine(TableRow("WebSocket Send Queue Clear", "0", stopQueueMs > 0 ? $"{stopQueueMs}ms" : "—"));
                table.AppendLine(TableRow("Outage Reconnection Time", "8s", stopReconnectMs > 0 ? $"{stopReconnectMs}ms" : "0ms"));
                table.AppendLine(TableRow("Tear-down & Clean-up (Dispose)", "—", disposeMs > 0 ? $"{disposeMs}ms" : "0ms"));
                table.AppendLine(TableRow("WebSocket Process Time", "0", stopTotalMs > 0 ? $"{stopTotalMs}ms" : "—"));
                table.AppendLine("├─────────────────────────────────────┼──────────────────────┼──────────────┤");

                table.AppendLine(TableRow("STAGE 4: TEXT POST-PROCESSING", "", ""));
                table.AppendLine(TableRow("Formatting Refinement (GPT-4o)", "—", chatCcMs > 0 ? $"{chatCcMs}ms" : "0ms"));
                table.AppendLine(TableRow("WebSocket Re-upload Recovery", "—", recoveryMs > 0 ? $"{recoveryMs}ms" : "0ms"));
                table.AppendLine(TableRow("Whisper Fallback Processing", "—", fallbackMs > 0 ? $"{fallbackMs}ms" : "0ms"));
                // Stage 5: end-to-end decomposition — every 'how long' in one make-or-break table
                table.AppendLine("├─────────────────────────────────────┼──────────────────────┼──────────────┤");
                table.AppendLine(TableRow("STAGE 5: END-TO-END TIMELINE (CLIENT CLOCK)", "", ""));
                table.AppendLine(TableRow("Socket Connect Wait (create→config)", "—", connectWaitMs > 0 ? $"{connectWaitMs}ms" : "—"));
                table.AppendLine(TableRow("Session Setup (config→ready)", "—", setupMs > 0 ? $"{setupMs}ms" : "—"));
                // serverSetupSum has the same meaning as configOaiSum above, so the copied Network
                // Transit row matches the displayed one.
                var serverSetupSum = configOaiMs + oaiReadyMs;
                if (setupMs > 0 && serverSetupSum > 0)
                    table.AppendLine(TableRow("Network Transit (client−server span)", "—", $"{setupMs - serverSetupSum}ms"));
                table.AppendLine(TableRow("Commit → Server Ack", "—", commitAckMs > 0 ? $"{commitAckMs}ms" : "—"));
                table.AppendLine(TableRow("Commit → First Word", "—", commitFirstMs > 0 ? $"{commitFirstMs}ms" : "—"));
                table.AppendLine(TableRow("Commit → Final Transcript", "—", commitFinalMs > 0 ? $"{commitFinalMs}ms" : "—"));
                table.AppendLine(TableRow("Release → Text Pasted (GENUINE)", "—", stopToPasteDoneMs > 0 ? $"{stopToPasteDoneMs}ms" : "—"));
                table.AppendLine(TableRow("Press → Text Pasted (incl. speaking)", "—", pressToPasteDoneMs > 0 ? $"{pressToPasteDoneMs}ms" : "—"));
                foreach (var retry in s.Events.Where(e3 => e3.Type == "connect.retry" && !string.IsNullOrEmpty(e3.PayloadSummary)))
                    table.AppendLine(TableRow("Re-attempt: " + retry.PayloadSummary, "", ""));
                var transcribeMs = commitFinalMs > 0 ? commitFinalMs : serverTranscribeMs;
                if (stopTotalMs > 0 && transcribeMs > 0)
                {
                    table.AppendLine("├─────────────────────────────────────┼──────────────────────┼──────────────┤");
                    table.AppendLine(TableRow("RECONCILIATION (EVERY MS ACCOUNTED)", "", ""));
                    var ck = stopTailMs + stopDrainMs + stopQueueMs + stopReconnectMs;     // components of stopTotalMs
                    var rem = Math.Max(0, stopTotalMs - transcribeMs - ck);          // commit-prep / UI reset
                    table.AppendLine(TableRow("Server Transcription (commit→final)", "", $"{transcribeMs}ms"));
                    table.AppendLine(TableRow("+ Voice Tail Padding", "", $"{stopTailMs}ms"));
                    table.AppendLine(TableRow("+ Mic Drain", "", $"{stopDrainMs}ms"));
                    table.AppendLine(TableRow("+ Send Queue Flush", "", $"{stopQueueMs}ms"));
                    if (stopReconnectMs > 0) table.AppendLine(TableRow("+ Stop Reconnect", "", $"{stopReconnectMs}ms"));
                    table.AppendLine(TableRow("+ Commit Prep / UI Reset (remainder)", "", $"{rem}ms"));
                    table.AppendLine(TableRow("= WebSocket Process Time", "", $"{stopTotalMs}ms"));
                    if (stopToPasteDoneMs > 0)
                    {
                        table.AppendLine(TableRow("+ Paste (clipboard+detect+Ctrl+V)", "", $"{Math.Max(0, stopToPasteDoneMs - stopTotalMs)}ms"));
                        table.AppendLine(TableRow("= Release → Text Pasted (GENUINE)", "", $"{stopToPasteDoneMs}ms"));
                    }
                }
                table.AppendLine("├─────────────────────────────────────┼──────────────────────┼──────────────┤");

                table.AppendLine(TableRow("SESSION PERFORMANCE SUMMARY", "", ""));
                table.AppendLine(TableRow("Recorded Audio Duration", "0", audioSec > 0 ? $"{audioSec:0.0}s" : "—"));
                var sessionSec = (s.DurationMs ?? 0) / 1000.0;
                table.AppendLine(TableRow("Total Connected Session Time", "0", sessionSec > 0 ? $"{sessionSec:0.0}s" : "—"));
                string ratioText = "—";
                if (audioSec > 0 && sessionSec > 0)
                {
                    var realtime = sessionSec / audioSec;
                    ratioText = $"{realtime:0.0}x Realtime";
                }
                table.AppendLine(TableRow("Overall Processing Ratio", "0", ratioText));
                table.AppendLine("└─────────────────────────────────────┴──────────────────────┴──────────────┘");

                // A successful copy flashes the tooltip and a green background for 1.5 seconds.
                // The DispatcherTimer runs on the UI thread and stops itself after its first tick.
                // A clipboard failure is logged as a warning and leaves the button unchanged.
                try
                {
                    Clipboard.SetText(table.ToString());
                    copyBtn.ToolTip = "Copied!";

                    copyBtn.Background = ucApiHistory.Brush("#1B5E20");
                    var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                    timer.Tick += (timerSender, timerEv) =>
                    {
                        copyBtn.ToolTip = "Copy Metrics Table";
                        copyBtn.Background = ucApiHistory.Brush("#2A2A2A");
                        timer.Stop();
                    };
                    timer.Start();
                }
                catch (Exception cex) { ExceptionLogger.Log("Failed to copy metrics to clipboard", cex, clsHelper.MessageDisplayLevel.Warning); }
            };

            var headerTitle = SectionLabel("AUDIO PROCESSING PERFORMANCE LOGS");
            Grid.SetColumn(headerTitle, 0);
            headerGrid.Children.Add(headerTitle);

            Grid.SetColumn(copyBtn, 1);
            headerGrid.Children.Add(copyBtn);

            var panel = new StackPanel();
            panel.Children.Add(headerGrid);
            // The whole table goes into a single monospace TextBlock, so the box characters stay
            // aligned. It is not scrollable; a wide table is clipped by the card rather than
            // wrapped.
            panel.Children.Add(Tb(sb.ToString(), "#A0A0A0", 11, mono: true, margin: new Thickness(0, 2, 0, 2)));

            return panel;
        }

        private static FrameworkElement MetricRow(string stage, string limit, string processed, string processedColorHex, bool highlight = false, bool isHeader = false)
        {
            var g = new Grid { Margin = new Thickness(0, isHeader ? 4 : 2, 0, isHeader ? 6 : 2) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });

            var lbl = Tb(stage, isHeader ? "#A0A0A0" : (highlight ? "#CCCCCC" : "#888888"), 12, bold: highlight || isHeader);
            Grid.SetColumn(lbl, 0);
            g.Children.Add(lbl);

            var txtLimit = Tb(limit, isHeader ? "#A0A0A0" : (highlight ? "#CCCCCC" : "#888888"), 12, bold: highlight || isHeader, mono: !isHeader);
            txtLimit.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(txtLimit, 1);
            g.Children.Add(txtLimit);

            var txtProcessed = Tb(processed, isHeader ? "#A0A0A0" : processedColorHex, 12, bold: highlight || isHeader, mono: !isHeader);
            txtProcessed.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(txtProcessed, 2);
            g.Children.Add(txtProcessed);

            return g;
        }
    }
}
