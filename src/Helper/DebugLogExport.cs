/*
 * Builds plain-text debug reports from the API call log store, the WebSocket session store and the
 * current app settings, and passes each one to a single delivery routine. ExportApi and ExportWs
 * return with a toast when their store is empty; ExportConfig always builds its report. Each
 * report has a human-readable section, then an indented JSON dump, plus a short summary used as
 * the mail body. SendOrExport first saves the full report as a timestamped .txt file, then tries
 * SMTP, then the MAPI composer, and finally opens a Gmail compose page together with the file's
 * folder. The JSON helpers share one Utf8JsonWriter pattern and embed body summaries as nested
 * JSON when those summaries parse.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using FendaNo.Control;

namespace FendaNo.Helper
{
    /// <summary>
    /// Exports the API/WebSocket debug logs and the current effective config as a
    /// plain-text report. The full dump is always saved under the app folder's DebugLogs
    /// directory and then sent to support as a mail attachment.
    /// </summary>
    public static class DebugLogExport
    {
        /// <summary>
        /// Separator printed above and below every major section heading in all three reports.
        /// </summary>
        private const string Bar = "════════════════════════════════════════════";
        /// <summary>
        /// Fixed destination for every delivery path: the SMTP To address, the MAPI recipient and
        /// the Gmail compose "to" field. It is also the default SMTP user when SmtpUser is not set.
        /// </summary>
        private const string Recipient = "support@mail.example";

        /// <summary>
        /// Builds the API report from ApiDebugStore's logs and the config snapshot, then hands it
        /// to SendOrExport with the prefix "api-debug-logs".
        /// </summary>
        public static void ExportApi()
        {
            var logs = ApiDebugStore.GetLogs();
            // An empty store ends the export here, so no file is written and no mail is attempted.
            if (logs.Count == 0)
            {
                ucToastMessage.ShowToast("No API calls to export", 2, clsHelper.MessageDisplayLevel.Info);
                return;
            }

            int total = logs.Count;
            int ok = logs.Count(l => l.Ok);
            int failed = total - ok;
            // Rounded to the nearest percent, e.g. 2 OK out of 3 gives 66.67, which rounds to 67.
            // Math.Round uses banker's rounding, so 1 of 8 (12.5) becomes 12.
            int successRate = total > 0 ? (int)Math.Round(ok * 100.0 / total) : 0;
            // Only entries that recorded a duration are averaged. The cast to long truncates, so
            // 150 ms and 251 ms average to 200.5, which is written as 200.
            var durations = logs.Where(l => l.DurationMs.HasValue).Select(l => l.DurationMs!.Value).ToList();
            // Null when no entry has a duration, which FmtDuration renders as a dash.
            long? avgDurMs = durations.Count > 0 ? (long?)durations.Average() : null;

            var sb = new StringBuilder();
            sb.AppendLine("API Debug Logs");
            // The header uses UTC in round-trip ISO format, while the mail subject and file name
            // use local time.
            sb.AppendLine($"Exported: {DateTime.UtcNow:o}");
            sb.AppendLine($"Calls: {total}");
            sb.AppendLine("Platform: windows");
            sb.AppendLine($"Version: {clsHelper.defaultAppVersion ?? "—"}");
            sb.AppendLine();
            sb.AppendLine(Bar);
            sb.AppendLine("  HUMAN-READABLE SUMMARY");
            sb.AppendLine(Bar);
            sb.AppendLine();
            sb.AppendLine("Overview:");
            sb.AppendLine($"  Total: {total} | OK: {ok} | Failed: {failed} | Success Rate: {successRate}%");
            sb.AppendLine($"  Avg Duration: {FmtDuration(avgDurMs)}");
            sb.AppendLine();
            sb.AppendLine("Config:");
            foreach (var kv in ApiDebugStore.GetConfigSnapshot())
                sb.AppendLine($"  {kv.Key}: {kv.Value}");
            sb.AppendLine();

            // One-based entry numbers follow the list order, which is also the order of the JSON
            // array below.
            int n = 1;
            foreach (var l in logs)
            {
                // A missing method is shown as GET and a missing URL as "/". These defaults apply
                // only to this text section; the JSON dump keeps the raw nulls.
                string mth = (l.Method ?? "GET").ToUpperInvariant();
                string sPath = l.Url ?? "/";
                // Shows the numeric HTTP status when one exists; otherwise the Ok flag decides,
                // e.g. a call with no status and Ok false is shown as "ERR".
                string status = l.Status?.ToString() ?? (l.Ok ? "OK" : "ERR");

                sb.AppendLine($"━━━ #{n}: {mth} {sPath} ━━━");
                sb.AppendLine($"ID: {l.Id ?? "—"}");
                sb.AppendLine($"Client: {l.Client ?? "—"}");
                sb.AppendLine($"Status: {status} {(l.Ok ? "✓" : "✗")}");
                sb.AppendLine($"Duration: {FmtDuration(l.DurationMs)}");
                sb.AppendLine($"Time: {FmtClock(l.Timestamp)}");
                if (!string.IsNullOrEmpty(l.Error))
                    sb.AppendLine($"Error: {l.Error}");
                // Whitespace-only bodies are skipped, which matches WriteJsonOrString omitting
                // them from the JSON.
                if (!string.IsNullOrWhiteSpace(l.RequestBodySummary))
                    Boxed(sb, "Request Body", l.RequestBodySummary!);
                if (!string.IsNullOrWhiteSpace(l.ResponseBodySummary))
                    Boxed(sb, "Response Body", l.ResponseBodySummary!);
                sb.AppendLine();
                n++;
            }

            sb.AppendLine(Bar);
            sb.AppendLine("  FULL JSON (for machine parsing / debugging)");
            sb.AppendLine(Bar);
            sb.AppendLine();
            sb.AppendLine(ApiFullJson(logs));

            // Holds counts only, no log content, because it becomes the mail body or Gmail draft
            // body while the full report travels as the file.
            string shareSummary = string.Join("\n", new[]
            {
                "API Debug Logs",
                "",
                $"Exported: {DateTime.UtcNow:o}",
                $"Platform: windows",
                $"Version: {clsHelper.defaultAppVersion ?? "—"}",
                $"Total Calls: {total}",
                $"Success: {ok}",
                $"Failed: {failed}",
                $"Success Rate: {successRate}%",
                $"Avg Duration: {FmtDuration(avgDurMs)}",
                "",
                "Full logs are attached as a .txt file."
            });
            // The prefix names the saved file. For 12 calls with 3 failures, the subject ends with
            // "12 calls (3 failed)".
            SendOrExport("api-debug-logs", $"API Debug Logs — {DateTime.Now:M/d/yyyy} — {total} calls ({failed} failed)", shareSummary, sb.ToString());
        }

        /// <summary>
        /// Builds the WebSocket report from WsDebugStore's sessions, listing every recorded event
        /// per session, then hands it to SendOrExport with the prefix "ws-debug-logs".
        /// </summary>
        public static void ExportWs()
        {
            var logs = WsDebugStore.GetLogs();
            if (logs.Count == 0)
            {
                ucToastMessage.ShowToast("No WebSocket sessions to export", 2, clsHelper.MessageDisplayLevel.Info);
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("WebSocket Debug Logs");
            sb.AppendLine($"Exported: {DateTime.UtcNow:o}");
            sb.AppendLine($"Sessions: {logs.Count}");
            sb.AppendLine("Platform: windows");
            sb.AppendLine($"Version: {clsHelper.defaultAppVersion ?? "—"}");
            sb.AppendLine();
            sb.AppendLine(Bar);
            sb.AppendLine("  HUMAN-READABLE SUMMARY");
            sb.AppendLine(Bar);
            sb.AppendLine();

            int n = 1;
            foreach (var l in logs)
            {
                // Ok is nullable here. A null value prints as PENDING below and counts as not OK.
                bool isOk = l.Ok ?? false;
                // Every session gets the same realtime-stt label, whatever its Url is; the real
                // Url appears only in the JSON dump.
                sb.AppendLine($"━━━ Session {n}: realtime-stt ━━━");
                sb.AppendLine($"ID: {l.Id ?? "—"}");
                sb.AppendLine($"Status: {(l.Ok == null ? "PENDING" : (isOk ? "OK" : "FAIL"))}");
                sb.AppendLine($"Close Code: {l.CloseCode?.ToString() ?? "—"}");
                sb.AppendLine($"Time: {FmtClock(l.Timestamp)}");
                sb.AppendLine($"Duration: {FmtDuration(l.DurationMs)}");
                sb.AppendLine($"Events: {l.Events.Count}");
                if (!string.IsNullOrEmpty(l.Error))
                    sb.AppendLine($"Error: {l.Error}");
                sb.AppendLine();

                sb.AppendLine($"  ┌─ Events ({l.Events.Count}) ─────────────────");
                foreach (var e in l.Events)
                {
                    // Pads the direction to four characters so event types line up in a column. A
                    // null direction becomes four spaces.
                    string dir = (e.Direction ?? "").PadRight(4);
                    sb.AppendLine($"  │ [{FmtClock(e.Timestamp)}] {dir} {e.Type}");
                    if (!string.IsNullOrEmpty(e.PayloadSummary))
                        sb.AppendLine($"  │   payload: {e.PayloadSummary}");
                }
                sb.AppendLine("  └──────────────────────────────────");

                sb.AppendLine();
                n++;
            }

            sb.AppendLine(Bar);
            sb.AppendLine("  FULL JSON (for machine parsing / debugging)");
            sb.AppendLine(Bar);
            sb.AppendLine();
            sb.AppendLine(WsFullJson(logs));

            // The two counts are independent: OK counts only Ok == true, while Errored counts any
            // session with error text. The two counts need not add up to Sessions.
            int okCount = logs.Count(x => x.Ok == true);
            int errCount = logs.Count(x => !string.IsNullOrEmpty(x.Error));
            int eventCount = logs.Sum(x => x.Events.Count);
            string shareSummary = string.Join("\n", new[]
            {
                "WebSocket Debug Logs",
                "",
                $"Exported: {DateTime.UtcNow:o}",
                $"Platform: windows",
                $"Version: {clsHelper.defaultAppVersion ?? "—"}",
                $"Sessions: {logs.Count}",
                $"OK: {okCount}",
                $"Errored: {errCount}",
                $"Total Events: {eventCount}",
                "",
                "Full session export is attached as a .txt file."
            });
            SendOrExport("ws-debug-logs", $"WS Debug Logs — {DateTime.Now:M/d/yyyy} — {logs.Count} sessions", shareSummary, sb.ToString());
        }

        /// <summary>
        /// Builds a report of the current settings, the special-word dictionary and the raw API
        /// snapshot. Unlike the other exports, it runs even when no logs exist.
        /// </summary>
        public static void ExportConfig()
        {
            var snapshot = ApiDebugStore.GetConfigSnapshot();
            // Splits on commas or newlines, trims, and drops empty pieces. For example "foo,
            // bar,\r\n baz," gives foo, bar and baz; the stray \r is removed by Trim.
            var words = (clsHelper.defaultSpecialWords ?? "")
                .Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Trim())
                .Where(w => w.Length > 0)
                .ToList();

            var sb = new StringBuilder();
            sb.AppendLine("Current App Config");
            sb.AppendLine($"Exported: {DateTime.UtcNow:o}");
            sb.AppendLine("Platform: windows");
            sb.AppendLine($"Version: {clsHelper.defaultAppVersion ?? "—"}");
            sb.AppendLine();
            sb.AppendLine("Overview:");
            // The prompt ID is appended only when it is positive, so an ID of 0 or below prints
            // just the prompt name.
            sb.AppendLine($"  Current Prompt: {clsHelper.defaultPrompt}{(clsHelper.defaultPromptId > 0 ? $" (ID: {clsHelper.defaultPromptId})" : "")}");
            sb.AppendLine($"  Prompt Model: {clsHelper.defaultPromptModel}");
            sb.AppendLine($"  STT Mode: {clsHelper.defaultwhisperModel}");
            sb.AppendLine($"  Transcribe Language: {clsHelper.defaultTrnascribeLanguage}");
            foreach (var kv in snapshot)
                sb.AppendLine($"  {kv.Key}: {kv.Value}");
            sb.AppendLine();
            sb.AppendLine($"Dictionary ({words.Count} words):");
            sb.AppendLine($"  {(words.Count > 0 ? string.Join(", ", words) : "—")}");
            sb.AppendLine();
            sb.AppendLine(Bar);
            sb.AppendLine("  RAW API DEBUG SNAPSHOT");
            sb.AppendLine(Bar);
            sb.AppendLine();
            // Embeds every API log plus the client table. The helper returns "{}" on any failure,
            // so this report is still produced.
            sb.AppendLine(RawApiSnapshotJson());

            string shareSummary = string.Join("\n", new[]
            {
                "Current App Config",
                "",
                $"Exported: {DateTime.UtcNow:o}",
                $"Platform: windows",
                $"Version: {clsHelper.defaultAppVersion ?? "—"}",
                "Prompt: " + clsHelper.defaultPrompt,
                $"Dictionary words: {words.Count}",
                "",
                "Full config snapshot is attached as a .txt file."
            });
            SendOrExport("app-config", $"App Config — {DateTime.Now:M/d/yyyy}", shareSummary, sb.ToString());
        }

        /// <summary>
        /// Emails the summary + attachment directly to the support address when SMTP auth has
        /// been configured (Email/SmtpPassword in config.ini) -- fully automatic, no user
        /// interaction. Otherwise tries the system MAPI composer with a real .txt attachment,
        /// falling back to a Gmail compose draft (plus the log saved to the app's DebugLogs folder and
        /// copied to the clipboard so it can be attached manually).
        /// </summary>
        public static void SendOrExport(string prefix, string subject, string summaryBody, string attachmentText)
        {
            // Any failure not caught by the inner steps, such as the folder or file write failing,
            // is logged and reported with an "Export failed" toast. In that case nothing is sent.
            try
            {
                string dir = Path.Combine(clsHelper.AppFolderPath, "DebugLogs");
                Directory.CreateDirectory(dir);
                // The local timestamp uses hyphens instead of colons, which Windows file names do
                // not allow. Two exports of the same kind within one second get the same path, and
                // the later one overwrites the earlier.
                string path = Path.Combine(dir, $"{Safe(prefix)}-{DateTime.Now:yyyy-MM-ddTHH-mm-ss}.txt");
                // UTF-8 without a byte-order mark.
                File.WriteAllText(path, attachmentText, new UTF8Encoding(false));

                // The file is written before any send attempt so that SMTP and MAPI can attach it
                // and the Gmail fallback can point to it.
                if (TrySmtpSend(subject, summaryBody, path))
                {
                    ucToastMessage.ShowToast("Log emailed with attachment", 3, clsHelper.MessageDisplayLevel.Info);
                    return;
                }

                // TryMapiSend also returns true when the user cancels the composer, so cancelling
                // ends the export here instead of opening the Gmail fallback.
                if (TryMapiSend(subject, summaryBody, path))
                {
                    ucToastMessage.ShowToast("Mail composer opened with attachment", 3, clsHelper.MessageDisplayLevel.Info);
                    return;
                }

                // The clipboard gets the summary plus the full report for manual pasting. Errors
                // are swallowed so the remaining fallback steps still run.
                try { Clipboard.SetText(summaryBody + "\n\n" + attachmentText); } catch { }
                string body = summaryBody + "\n\n(Full log saved to: " + path + " — attach it from the opened folder.)";
                // Each query value is escaped with Uri.EscapeDataString. The body names the saved
                // path, because a web compose link cannot carry an attachment.
                string mailto = $"https://mail.google.com/mail/?view=cm&fs=1&to={Uri.EscapeDataString(Recipient)}&su={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}";
                // UseShellExecute must be true for a URL to open in the default browser; without
                // it, Process.Start would try to run the URL as an executable.
                try { Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true }); } catch { }
                // "/select," opens Explorer with the saved file highlighted. The path is quoted so
                // that folders with spaces still work.
                try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = true }); } catch { }

                // This toast appears even if the browser or Explorer failed to start, because
                // those errors are swallowed above.
                ucToastMessage.ShowToast("Log exported — Gmail draft opened (attach from folder)", 3, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[DebugLogExport] " + ex.Message, ex, clsHelper.MessageDisplayLevel.Error);
                ucToastMessage.ShowToast("Export failed", 2, clsHelper.MessageDisplayLevel.Info);
            }
        }

        /// <summary>
        /// Returns true only when the message was handed to the SMTP server. A missing password
        /// returns false without logging; any exception is logged as a warning and also returns
        /// false.
        /// </summary>
        private static bool TrySmtpSend(string subject, string summaryBody, string attachmentPath)
        {
            try
            {
                var ini = new INIFile(Path.Combine(clsHelper.AppFolderPath, "config.ini"));
                // All spaces are removed, not just the outer ones, e.g. "abcd efgh" becomes
                // "abcdefgh". An empty result means SMTP is not configured.
                string password = (ini.GetValue("Email", "SmtpPassword", "") ?? "").Replace(" ", "").Trim();
                if (password.Length == 0)
                    return false;

                // Defaults are Gmail's submission host on port 587 with SSL enabled, and the ??
                // guards cover a null returned by GetValue.
                string host = (ini.GetValue("Email", "SmtpHost", "smtp.gmail.com") ?? "smtp.gmail.com").Trim();
                int port = ini.GetValue("Email", "SmtpPort", 587);
                bool useSsl = ini.GetValue("Email", "UseSsl", true);
                // The user falls back to Recipient, and the From address falls back to the user.
                string user = (ini.GetValue("Email", "SmtpUser", Recipient) ?? Recipient).Trim();
                string from = (ini.GetValue("Email", "SmtpFrom", user) ?? user).Trim();

                // Disposing the message also disposes its attachment, which releases the handle on
                // the saved file.
                using var msg = new MailMessage(from, Recipient, subject, summaryBody);
                msg.Attachments.Add(new Attachment(attachmentPath));

                using var client = new SmtpClient(host, port)
                {
                    EnableSsl = useSsl,
                    DeliveryMethod = SmtpDeliveryMethod.Network,
                    Credentials = new NetworkCredential(user, password),
                };
                // Send is synchronous, so the caller waits until the server exchange finishes or
                // times out.
                client.Send(msg);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[DebugLogExport] SMTP auto-send failed, falling back to composer: " + ex.Message, ex, clsHelper.MessageDisplayLevel.Warning);
                return false;
            }
        }

        // MAPISendMail -- PInvoke only. Returns 0 SUCCESS or 1 USER_ABORT; anything else
        // falls back to Gmail compose with an instruction to attach the saved log manually.
        private static bool TryMapiSend(string subject, string body, string attachmentPath)
        {
            // Both pointers start at zero so that the finally block frees only what was actually
            // allocated.
            IntPtr recipPtr = IntPtr.Zero;
            IntPtr filesPtr = IntPtr.Zero;
            try
            {
                // The "SMTP:" prefix gives MAPI the address type together with the address.
                var recip = new MapiRecipDesc
                {
                    recipClass = MAPI_TO,
                    name = Recipient,
                    address = "SMTP:" + Recipient,
                };
                // A position of -1 tells Simple MAPI to attach the file without placing it inside
                // the body text.
                var file = new MapiFileDesc
                {
                    position = -1,
                    path = attachmentPath,
                    name = Path.GetFileName(attachmentPath),
                };

                // StructureToPtr copies the structs, including their string fields, into unmanaged
                // memory that MAPISendMail can read. DestroyStructure in the finally block frees
                // those strings before the block itself is freed.
                recipPtr = Marshal.AllocHGlobal(Marshal.SizeOf<MapiRecipDesc>());
                Marshal.StructureToPtr(recip, recipPtr, false);
                filesPtr = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDesc>());
                Marshal.StructureToPtr(file, filesPtr, false);

                var msg = new MapiMessage
                {
                    subject = subject,
                    noteText = body,
                    recipCount = 1,
                    recips = recipPtr,
                    fileCount = 1,
                    files = filesPtr,
                };

                // MAPI_DIALOG shows the composer to the user, and MAPI_LOGON_UI allows a profile
                // logon prompt. Passing zero for the session and window handle uses an implicit
                // session with no owner window.
                int rc = MAPISendMail(IntPtr.Zero, IntPtr.Zero, msg, MAPI_DIALOG | MAPI_LOGON_UI, 0);
                return rc == 0 || rc == MAPI_USER_ABORT;
            }
            catch (Exception ex)
            {
                // Errors such as DllNotFoundException, when no MAPI32.DLL is present, end up here
                // and lead to the Gmail fallback.
                ExceptionLogger.Log("[DebugLogExport] MAPI send unavailable, falling back to Gmail draft: " + ex.Message, ex, clsHelper.MessageDisplayLevel.Warning);
                return false;
            }
            finally
            {
                if (recipPtr != IntPtr.Zero) { Marshal.DestroyStructure<MapiRecipDesc>(recipPtr); Marshal.FreeHGlobal(recipPtr); }
                if (filesPtr != IntPtr.Zero) { Marshal.DestroyStructure<MapiFileDesc>(filesPtr); Marshal.FreeHGlobal(filesPtr); }
            }
        }

        /// <summary>
        /// Ansi marshals every string parameter and struct field as a single-byte char pointer,
        /// which is what MAPISendMail reads.
        /// </summary>
        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
        private static extern int MAPISendMail(IntPtr session, IntPtr uiParam, MapiMessage message, int flags, int reserved);

        /// <summary>
        /// These values must equal the Simple MAPI header constants. MAPI_TO and MAPI_USER_ABORT
        /// are both 1 but belong to different fields.
        /// </summary>
        private const int MAPI_TO = 1;
        private const int MAPI_LOGON_UI = 0x00000001;
        private const int MAPI_DIALOG = 0x00000008;
        private const int MAPI_USER_ABORT = 1;

        /// <summary>
        /// A class, not a struct, so passing it by value marshals it as a pointer to the structure,
        /// which is the form MAPISendMail takes. The field order and types must match the native
        /// layout exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class MapiMessage
        {
            public int reserved;
            public string subject;
            public string noteText;
            public string messageType;
            public string dateReceived;
            public string conversationID;
            public int flags;
            public IntPtr originator;
            public int recipCount;
            public IntPtr recips;
            public int fileCount;
            public IntPtr files;
        }

        /// <summary>
        /// The field order mirrors the native file descriptor; reordering or retyping fields would
        /// break marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MapiFileDesc
        {
            public int reserved;
            public int flags;
            public int position;
            public string path;
            public string name;
            public IntPtr type;
        }

        /// <summary>
        /// The field order mirrors the native recipient descriptor; only recipClass, name and
        /// address are filled here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MapiRecipDesc
        {
            public int reserved;
            public int recipClass;
            public string name;
            public string address;
            public int eIDSize;
            public IntPtr entryID;
        }

        #region JSON encoding

        /// <summary>
        /// One object per log, in list order. Status and durationMs are written as explicit nulls
        /// when missing, while error and the body summaries are left out when empty.
        /// </summary>
        private static string ApiFullJson(List<ApiCallLog> data)
        {
            using var ms = new MemoryStream();
            // The writer sits in an inner using so that disposing it flushes everything into the
            // stream before ToArray reads the bytes.
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartArray();
                foreach (var e in data)
                {
                    w.WriteStartObject();
                    w.WriteString("id", e.Id);
                    w.WriteString("client", e.Client);
                    w.WriteString("method", e.Method);
                    w.WriteString("url", e.Url);
                    if (e.Status != null)
                        w.WriteNumber("status", e.Status.Value);
                    else
                        w.WriteNull("status");
                    w.WriteBoolean("ok", e.Ok);
                    if (e.DurationMs != null)
                        w.WriteNumber("durationMs", e.DurationMs.Value);
                    else
                        w.WriteNull("durationMs");
                    w.WriteNumber("timestamp", e.Timestamp);
                    if (!string.IsNullOrEmpty(e.Error))
                        w.WriteString("error", e.Error);
                    WriteJsonOrString(w, "requestBodySummary", e.RequestBodySummary);
                    WriteJsonOrString(w, "responseBodySummary", e.ResponseBodySummary);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Unlike the API dump, every optional session field is left out rather than written as
        /// null, so a pending session has no "ok" key. Events are nested under each session.
        /// </summary>
        private static string WsFullJson(List<WsSessionLog> data)
        {
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartArray();
                foreach (var s in data)
                {
                    w.WriteStartObject();
                    w.WriteString("id", s.Id);
                    w.WriteString("url", s.Url);
                    w.WriteNumber("timestamp", s.Timestamp);
                    if (s.OpenAt != null) w.WriteNumber("openAt", s.OpenAt.Value);
                    if (s.CloseAt != null) w.WriteNumber("closeAt", s.CloseAt.Value);
                    if (s.DurationMs != null) w.WriteNumber("durationMs", s.DurationMs.Value);
                    if (s.CloseCode != null) w.WriteNumber("closeCode", s.CloseCode.Value);
                    if (!string.IsNullOrEmpty(s.CloseReason)) w.WriteString("closeReason", s.CloseReason);
                    if (!string.IsNullOrEmpty(s.Error)) w.WriteString("error", s.Error);
                    if (s.Ok != null) w.WriteBoolean("ok", s.Ok.Value);

                    w.WriteStartArray("events");
                    foreach (var e in s.Events)
                    {
                        w.WriteStartObject();
                        w.WriteString("id", e.Id);
                        w.WriteString("direction", e.Direction);
                        w.WriteString("type", e.Type);
                        w.WriteNumber("timestamp", e.Timestamp);
                        WriteJsonOrString(w, "payloadSummary", e.PayloadSummary);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                    w.WriteEndObject();
                }
                w.WriteEndArray();
            }
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// A fixed table of known clients. The backend base URL has its trailing slashes trimmed,
        /// and the auth values are plain label strings.
        /// </summary>
        private static (string Name, string BaseUrl, int Timeout, string Auth)[] ClientConfigs()
        {
            return new[]
            {
                ("backend", APIHelper.ApiBaseUrl.TrimEnd('/'), 30000, "bearer-user-token"),
                ("openai", "https://api.openai.com/v1", 25000, "bearer-openai-key"),
                ("deepgram", "https://api.deepgram.com/v1", 25000, "token-deepgram-key"),
            };
        }

        // Raw snapshot: client configs + raw request/response bodies, for direct handoff to
        // support/debugging.
        public static string RawApiSnapshotJson()
        {
            // Any failure returns "{}", so callers that embed this text always get valid JSON.
            try
            {
                var logs = ApiDebugStore.GetLogs();
                var clients = ClientConfigs();

                using var ms = new MemoryStream();
                using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    // The output is one object: a "logs" array in store order, then a "clients"
                    // object keyed by client name.
                    w.WriteStartArray("logs");
                    foreach (var l in logs)
                        WriteLogEntry(w, l, clients);
                    w.WriteEndArray();
                    w.WriteStartObject("clients");
                    foreach (var (Name, BaseUrl, Timeout, Auth) in clients)
                    {
                        w.WriteStartObject(Name);
                        w.WriteString("baseURL", BaseUrl);
                        w.WriteNumber("timeout", Timeout);
                        w.WriteString("auth", Auth);
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                    w.WriteEndObject();
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
            catch
            {
                return "{}";
            }
        }

        /// <summary>
        /// Returns one entry in the same shape as the elements of RawApiSnapshotJson's logs array,
        /// or "{}" on failure.
        /// </summary>
        public static string ApiLogEntryJson(ApiCallLog l)
        {
            try
            {
                using var ms = new MemoryStream();
                using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                    WriteLogEntry(w, l, ClientConfigs());
                return Encoding.UTF8.GetString(ms.ToArray());
            }
            catch
            {
                return "{}";
            }
        }

        /// <summary>
        /// Returns the same clients object that RawApiSnapshotJson embeds, as a standalone value,
        /// or "{}" on failure.
        /// </summary>
        public static string ApiClientsJson()
        {
            try
            {
                using var ms = new MemoryStream();
                using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
                {
                    w.WriteStartObject();
                    foreach (var (Name, BaseUrl, Timeout, Auth) in ClientConfigs())
                    {
                        w.WriteStartObject(Name);
                        w.WriteString("baseURL", BaseUrl);
                        w.WriteNumber("timeout", Timeout);
                        w.WriteString("auth", Auth);
                        w.WriteEndObject();
                    }
                    w.WriteEndObject();
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
            catch
            {
                return "{}";
            }
        }

        /// <summary>
        /// Writes one log entry enriched with its client's base URL. The id comes last here, unlike
        /// in ApiFullJson.
        /// </summary>
        private static void WriteLogEntry(Utf8JsonWriter w, ApiCallLog l, (string Name, string BaseUrl, int Timeout, string Auth)[] clients)
        {
            // A null client is looked up as "backend". An unknown name matches nothing and yields
            // a default tuple whose BaseUrl is null.
            var cfg = clients.FirstOrDefault(c => c.Name == (l.Client ?? "backend"));
            w.WriteStartObject();
            // The raw Client, possibly null, is written here, while the base URL lookup above used
            // the defaulted name.
            w.WriteString("client", l.Client);
            w.WriteString("method", l.Method);
            w.WriteString("url", l.Url);
            // Covers unknown client names, e.g. client "other" gets the backend base URL.
            w.WriteString("baseURL", cfg.BaseUrl ?? APIHelper.ApiBaseUrl.TrimEnd('/'));
            if (l.Status != null)
                w.WriteNumber("status", l.Status.Value);
            else
                w.WriteNull("status");
            w.WriteBoolean("ok", l.Ok);
            if (l.DurationMs != null)
                w.WriteNumber("durationMs", l.DurationMs.Value);
            else
                w.WriteNull("durationMs");
            w.WriteNumber("timestamp", l.Timestamp);
            if (!string.IsNullOrEmpty(l.Error))
                w.WriteString("error", l.Error);
            WriteJsonOrString(w, "requestBodySummary", l.RequestBodySummary);
            WriteJsonOrString(w, "responseBodySummary", l.ResponseBodySummary);
            w.WriteString("id", l.Id);
            w.WriteEndObject();
        }

        // Write s as nested raw JSON when it parses, otherwise as a plain string.
        private static void WriteJsonOrString(Utf8JsonWriter w, string name, string s)
        {
            // Blank or null text leaves the property out entirely.
            if (string.IsNullOrWhiteSpace(s))
                return;
            try
            {
                // Parsing happens before the property name is written, so invalid JSON throws
                // before anything reaches the writer and the catch block can write the name again.
                // Text such as "42" or "true" counts as valid JSON and is written as a number or
                // boolean.
                using var doc = JsonDocument.Parse(s);
                w.WritePropertyName(name);
                doc.RootElement.WriteTo(w);
            }
            catch
            {
                w.WriteString(name, s);
            }
        }

        #endregion

        #region formatting helpers

        /// <summary>
        /// Line endings are normalized to \n before splitting, so "a\r\nb\n" produces the rows a, b
        /// and an empty row from the trailing newline.
        /// </summary>
        private static void Boxed(StringBuilder sb, string title, string body)
        {
            sb.AppendLine();
            sb.AppendLine($"  ┌─ {title} ───────────────────");
            foreach (var line in body.Replace("\r\n", "\n").Split('\n'))
                sb.AppendLine($"  │ {line}");
            sb.AppendLine("  └──────────────────────────────────");
        }

        /// <summary>
        /// Values under 1000 print as whole milliseconds (999 gives "999ms"); larger values print
        /// as seconds with one decimal (1500 gives "1.5s", 61234 gives "61.2s").
        /// </summary>
        private static string FmtDuration(long? ms)
        {
            if (ms == null) return "—";
            return ms < 1000 ? $"{ms}ms" : $"{ms.Value / 1000.0:0.0}s";
        }

        /// <summary>
        /// Converts Unix milliseconds to local 12-hour time with no date. The AM/PM text comes from
        /// the current culture.
        /// </summary>
        private static string FmtClock(long unixMs)
        {
            var dt = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime;
            return dt.ToString("h:mm:ss tt");
        }

        /// <summary>
        /// A null input becomes "logs". Every character other than a letter, digit, '-' or '_'
        /// turns into '_', e.g. "ws debug.logs" becomes "ws_debug_logs".
        /// </summary>
        private static string Safe(string s)
        {
            return new string((s ?? "logs").Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
        }

        #endregion
    }
}
