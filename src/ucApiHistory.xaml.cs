/*
 * Shows logged API calls as a summary header plus a list of cards. Reload reads the logs from
 * ApiDebugStore and computes total, ok and failed counts, a rounded success percentage and an
 * average duration. It writes these into the header text blocks with threshold colors, then binds
 * one ApiCallVm per log, newest first, to the card list. ApiCallVm works out every label,
 * pretty-printed body, brush and duration-bar width up front, using the static helpers on
 * ucApiHistory. The copy button finds its ApiCallVm through the element's Tag and puts that card's
 * RawJson on the clipboard.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FendaNo.Control;
using FendaNo.Helper;

namespace FendaNo
{
    /// <summary>
    /// API History tab: list card ของ API calls.
    /// </summary>
    public partial class ucApiHistory : UserControl
    {
        public ucApiHistory()
        {
            InitializeComponent();
        }

        public void Reload()
        {
            var logs = ApiDebugStore.GetLogs();
            int total = logs.Count;
            int ok = logs.Count(l => l.Ok);
            int failed = total - ok;
            // A log with no entries gives 0 instead of dividing by zero; for example, 7 ok out of
            // 9 is 77.8, which rounds to 78.
            int pct = total > 0 ? (int)Math.Round(ok * 100.0 / total) : 0;
            var withDur = logs.Where(l => l.DurationMs.HasValue).Select(l => l.DurationMs!.Value).ToList();
            // Only logs that have a duration are averaged, and the result is truncated to whole
            // milliseconds; it is null when no log has a duration, so the header shows a dash in
            // gray.
            long? avg = withDur.Count > 0 ? (long)withDur.Average() : null;

            txtTotal.Text = total.ToString();
            txtOk.Text = ok.ToString();
            txtFailed.Text = failed.ToString();
            txtFailed.Foreground = Brush(failed > 0 ? "#FF8A8A" : "#666666");
            txtSuccess.Text = pct + "%";
            // 90% or more is green, 70–89% is orange and anything lower is red, so an empty log at
            // 0% also shows red.
            txtSuccess.Foreground = Brush(pct >= 90 ? "#81C784" : pct >= 70 ? "#FFB74D" : "#FF8A8A");
            txtAvg.Text = FmtDuration(avg);
            txtAvg.Foreground = Brush(DurColor(avg));

            // Newest first.
            CardsList.ItemsSource = logs.AsEnumerable().Reverse().Select(l => new ApiCallVm(l)).ToList();
            EmptyPanel.Visibility = total == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CopyCard_Click(object sender, RoutedEventArgs e)
        {
            // A sender whose Tag is not an ApiCallVm is ignored.
            if (sender is FrameworkElement fe && fe.Tag is ApiCallVm vm)
            {
                // Clipboard exceptions are swallowed, and no toast appears in that case.
                try { Clipboard.SetText(vm.RawJson); ucToastMessage.ShowToast("Copied", 2, clsHelper.MessageDisplayLevel.Info); } catch { }
            }
        }

        private void ExportMail_Click(object sender, RoutedEventArgs e) => DebugLogExport.ExportApi();

        // --- color helpers ---
        internal static SolidColorBrush Brush(string hex)
        {
            // A string that cannot be parsed falls back to gray instead of throwing; Freeze makes
            // the brush read-only.
            try { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
            catch { return Brushes.Gray; }
        }
        /// <summary>
        /// Puts the two alpha digits in front of the color in #AARRGGBB form; for example,
        /// "#81C784" with "20" becomes "#2081C784", a faint tint.
        /// </summary>
        internal static SolidColorBrush BrushA(string hex, string aa) => Brush("#" + aa + (hex ?? "").TrimStart('#'));

        /// <summary>
        /// Matching ignores case, and unknown or null methods get gray.
        /// </summary>
        internal static string MethodColor(string m) => (m ?? "").ToUpperInvariant() switch
        {
            "GET" => "#4FC3F7", "POST" => "#81C784", "PUT" => "#FFB74D", "PATCH" => "#CE93D8", "DELETE" => "#FF8A8A", _ => "#BDBDBD",
        };
        /// <summary>
        /// A failed call with no status code is shown red as a network error, and a successful call
        /// with no code is gray; otherwise the color follows the status class: below 300 green, 3xx
        /// blue, 4xx orange, 500 and above red.
        /// </summary>
        internal static string StatusColor(int? s, bool ok)
        {
            if (!ok && s == null) return "#FF8A8A";   // network error
            if (s == null) return "#BDBDBD";
            return s < 300 ? "#81C784" : s < 400 ? "#4FC3F7" : s < 500 ? "#FFB74D" : "#FF8A8A";
        }
        internal static string DurColor(long? ms) => ms == null ? "#BDBDBD" : ms < 300 ? "#81C784" : ms < 1000 ? "#FFB74D" : "#FF8A8A";
        /// <summary>
        /// Durations under one second show whole milliseconds, otherwise seconds with one decimal;
        /// for example, 450 gives "450ms" and 1530 gives "1.5s".
        /// </summary>
        internal static string FmtDuration(long? ms) => ms == null ? "—" : (ms < 1000 ? ms + "ms" : (ms.Value / 1000.0).ToString("0.0") + "s");

        /// <summary>
        /// Valid JSON is re-serialized with indentation; blank or unparseable text is returned
        /// unchanged, so plain-text summaries still display.
        /// </summary>
        internal static string PrettyJson(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return s;
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(s);
                return System.Text.Json.JsonSerializer.Serialize(doc.RootElement,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            }
            catch { return s; }
        }
    }

    /// <summary>ViewModel ของ API call card — method/status/duration เป็นสี + bar.</summary>
    public sealed class ApiCallVm
    {
        public string Method { get; }
        public string Url { get; }
        public string ClientText { get; } = "Backend";
        public string StatusText { get; }
        public string TimeText { get; }
        public string DurationText { get; }
        public string? RequestJson { get; }
        public string? ResponseJson { get; }
        public string? ErrorText { get; }
        public bool HasRequest { get; }
        public bool HasResponse { get; }
        public bool HasError { get; }
        public string RawJson { get; }

        public System.Windows.Media.Brush MethodBrush { get; }
        public System.Windows.Media.Brush MethodBgBrush { get; }
        public System.Windows.Media.Brush MethodBorderBrush { get; }
        public System.Windows.Media.Brush StatusBrush { get; }
        public System.Windows.Media.Brush StatusBgBrush { get; }
        public System.Windows.Media.Brush DurationBrush { get; }
        public System.Windows.Media.Brush CardBorderBrush { get; }
        public GridLength DurationFill { get; }
        public GridLength DurationRest { get; }

        public ApiCallVm(ApiCallLog l)
        {
            Method = (l.Method ?? "GET").ToUpperInvariant();
            Url = l.Url ?? "/";
            // Shows the status code if there is one, otherwise OK or ERR from the Ok flag,
            // followed by a tick or cross; for example, 404 with Ok false gives "404 ✗".
            StatusText = (l.Status?.ToString() ?? (l.Ok ? "OK" : "ERR")) + " " + (l.Ok ? "✓" : "✗");
            // The timestamp is in Unix milliseconds and is shown as local time on a 12-hour clock.
            TimeText = DateTimeOffset.FromUnixTimeMilliseconds(l.Timestamp).LocalDateTime.ToString("h:mm:ss tt");
            DurationText = ucApiHistory.FmtDuration(l.DurationMs);
            RequestJson = ucApiHistory.PrettyJson(l.RequestBodySummary);
            ResponseJson = ucApiHistory.PrettyJson(l.ResponseBodySummary);
            HasRequest = !string.IsNullOrWhiteSpace(RequestJson);
            HasResponse = !string.IsNullOrWhiteSpace(ResponseJson);
            HasError = !string.IsNullOrEmpty(l.Error);
            ErrorText = l.Error;

            var mc = ucApiHistory.MethodColor(Method);
            MethodBrush = ucApiHistory.Brush(mc);
            MethodBgBrush = ucApiHistory.BrushA(mc, "20");
            MethodBorderBrush = ucApiHistory.BrushA(mc, "40");
            var sc = ucApiHistory.StatusColor(l.Status, l.Ok);
            StatusBrush = ucApiHistory.Brush(sc);
            StatusBgBrush = ucApiHistory.BrushA(sc, "20");
            DurationBrush = ucApiHistory.Brush(ucApiHistory.DurColor(l.DurationMs));
            CardBorderBrush = ucApiHistory.Brush(l.Ok ? "#2A2A2A" : "#40FF8A8A");
            // Duration is scaled against 2000 ms and capped at 100; for example, 500 ms gives 25.
            // The floor of 3 keeps a sliver visible for very fast calls or missing durations, and
            // the two star widths always add up to 100.
            double pct = l.DurationMs == null ? 0 : Math.Min(l.DurationMs.Value / 2000.0 * 100.0, 100.0);
            if (pct < 3) pct = 3;
            DurationFill = new GridLength(pct, GridUnitType.Star);
            DurationRest = new GridLength(100.0 - pct, GridUnitType.Star);

            // Copy payload as indented JSON.
            try
            {
                // RawJson is built from the raw log fields rather than the display strings: a
                // missing status or duration is written as null, and error is written only when
                // present.
                using var ms = new System.IO.MemoryStream();
                using var w = new System.Text.Json.Utf8JsonWriter(ms, new System.Text.Json.JsonWriterOptions { Indented = true });
                w.WriteStartObject();
                w.WriteString("method", Method);
                w.WriteString("url", Url);
                if (l.Status != null) w.WriteNumber("status", l.Status.Value); else w.WriteNull("status");
                w.WriteBoolean("ok", l.Ok);
                if (l.DurationMs != null) w.WriteNumber("durationMs", l.DurationMs.Value); else w.WriteNull("durationMs");
                // The value comes from the log's Client, not from ClientText, which is always
                // "Backend".
                w.WriteString("client", l.Client);
                w.WriteNumber("timestamp", l.Timestamp);
                if (!string.IsNullOrEmpty(l.Error)) w.WriteString("error", l.Error);
                WriteJsonOrString(w, "request", l.RequestBodySummary);
                WriteJsonOrString(w, "response", l.ResponseBodySummary);
                w.WriteEndObject();
                w.Flush();
                RawJson = System.Text.Encoding.UTF8.GetString(ms.ToArray());
            }
            catch { RawJson = Url; }
        }

        /// <summary>
        /// A body that parses is embedded as real JSON, one that does not parse becomes a quoted
        /// string, and a blank body becomes null. Parsing happens before WritePropertyName, so a
        /// failed parse leaves the writer ready to write the string property instead.
        /// </summary>
        private static void WriteJsonOrString(System.Text.Json.Utf8JsonWriter w, string name, string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) { w.WriteNull(name); return; }
            try { using var d = System.Text.Json.JsonDocument.Parse(s); w.WritePropertyName(name); d.RootElement.WriteTo(w); }
            catch { w.WriteString(name, s); }
        }
    }
}
