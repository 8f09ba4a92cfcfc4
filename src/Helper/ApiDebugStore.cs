using System;
using System.Collections.Generic;
using System.Text.Json;

namespace FendaNo.Helper
{
    /// <summary>
    /// One row in the API-debug ring buffer. Bodies are pre-serialised
    /// at write time: JSON is pretty-printed, other text is capped at
    /// 300 chars.
    /// </summary>
    public sealed class ApiCallLog
    {
        /// <summary>
        /// Id sorts roughly by creation time because it starts with UTC ticks in hex.
        /// </summary>
        public string Id { get; set; }
        public string Client { get; set; }
        public string Method { get; set; }            // GET | POST | PUT | DELETE | WSS
        public string Url { get; set; }
        public int? Status { get; set; }
        public bool Ok { get; set; }
        public long? DurationMs { get; set; }
        /// <summary>
        /// Used for newest-first sorting of the latest plan calls.
        /// </summary>
        public long Timestamp { get; set; }           // unix ms (UTC)
        public string Error { get; set; }
        public string RequestBodySummary { get; set; }
        public string ResponseBodySummary { get; set; }

        // Request-side metadata that isn't part of the JSON body.
        public Dictionary<string, object> RequestMeta { get; set; }
    }

    /// <summary>
    /// Static in-process ring buffer holding recent API calls + a
    /// config snapshot. Recording never throws back to the caller.
    /// </summary>
    public static class ApiDebugStore
    {
        /// <summary>
        /// Only the 10 most recent calls are kept, and bodies longer than 300 chars are cut off.
        /// </summary>
        private const int MaxLogs = 10;
        private const int MaxTextChars = 300;

        private static readonly object _lock = new object();
        private static readonly List<ApiCallLog> _logs = new List<ApiCallLog>();

        // Plan-fetch endpoints, keyed by "METHOD + url-without-query". Each key keeps only its LATEST
        // call, so these rows stay visible even when the 10-row ring buffer is saturated by other traffic.
        private static readonly Dictionary<string, ApiCallLog> _planLatest =
            new Dictionary<string, ApiCallLog>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Substrings matched ignoring case anywhere in the URL, so any path containing one counts
        /// as a plan route.
        /// </summary>
        private static readonly string[] PlanRouteKeys =
            { "Subscription/", "Referral/", "Organization/", "AccountSummary", "User/Info" };

        private static string MakeId()
        {
            // Ticks followed by six hex characters from a new GUID keep two calls in the same tick
            // distinct.
            return $"{DateTime.UtcNow.Ticks:x}-{Guid.NewGuid().ToString("N").Substring(0, 6)}";
        }

        public static void Record(
            string client, string method, string url, int? status, bool ok,
            long? durationMs, object requestBody, object responseBody, string error = null,
            Dictionary<string, object> requestMeta = null)
        {
            try
            {
                // Bodies are serialised before the lock is taken, so slow formatting does not
                // block other callers.
                var log = new ApiCallLog
                {
                    Id = MakeId(),
                    Client = client,
                    Method = method,
                    Url = url,
                    Status = status,
                    Ok = ok,
                    DurationMs = durationMs,
                    Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    Error = error,
                    RequestBodySummary = SerializeBody(requestBody),
                    ResponseBodySummary = SerializeBody(responseBody),
                    RequestMeta = requestMeta
                };

                lock (_lock)
                {
                    _logs.Add(log);
                    // Because one row is added per call, trimming once keeps the count at 10.
                    if (_logs.Count > MaxLogs)
                    {
                        _logs.RemoveAt(0); // shift left, drops the oldest row
                    }

                    // Always keep the latest call per plan-fetch endpoint (independent of the 10-row buffer).
                    if (IsPlanRoute(url)) _planLatest[method + " " + StripQuery(url)] = log;
                }
            }
            catch
            {
                // Never throw out of debug instrumentation. If logging fails the
                // parent HTTP call still returns to its normal caller.
            }
        }

        private static bool IsPlanRoute(string url)
        {
            return !string.IsNullOrEmpty(url) && Array.Exists(PlanRouteKeys, k => url.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static string StripQuery(string url)
        {
            // A URL without '?' comes back unchanged.
            int q = url.IndexOf('?');
            return q < 0 ? url : url.Substring(0, q);
        }

        /// <summary>Latest call per plan-fetch endpoint, newest first.</summary>
        public static List<ApiCallLog> GetPlanLatest()
        {
            lock (_lock)
            {
                // Copied under the lock so callers can sort and enumerate without racing Record.
                var list = new List<ApiCallLog>(_planLatest.Values);
                list.Sort((a, b) => b.Timestamp.CompareTo(a.Timestamp));
                return list;
            }
        }

        /// <summary>
        /// Copy of the buffered calls in insertion order.
        /// </summary>
        public static List<ApiCallLog> GetLogs()
        {
            lock (_lock)
            {
                return new List<ApiCallLog>(_logs); // defensive copy
            }
        }

        public static void Clear()
        {
            lock (_lock)
            {
                // Only the ring buffer is cleared; the latest plan calls stay until overwritten.
                _logs.Clear();
            }
        }

        /// <summary>
        /// Snapshot of runtime config values for the debug panel,
        /// read from the existing static config in clsHelper / APIHelper.
        /// </summary>
        public static Dictionary<string, string> GetConfigSnapshot()
        {
            return new Dictionary<string, string>
            {
                ["API Base URL"]            = APIHelper.ApiBaseUrl,
                ["Realtime WS"]             = clsHelper.defaultRealtimeRelayUrl,
                ["App Version"]             = clsHelper.defaultAppVersion ?? "—",
                ["User Id"]                 = Convert.ToString(clsHelper.defaultUserId) ?? "—",
                ["Auth"]                    = "bearer-user-token",
                ["Developer Mode"]          = clsHelper.defaulttglDeveloperMode ? "on" : "off"
            };
        }

        private static string SerializeBody(object body)
        {
            if (body == null) return null;
            try
            {
                if (body is string s)
                {
                    // Multipart sentinels captured at the call chokepoints — pass through.
                    if (s == "[FormData]" || s == "[multipart]") return s;

                    // A leading BOM, zero-width space or whitespace would otherwise hide a JSON
                    // body from the brace check.
                    var trimmed = s.TrimStart('\uFEFF', '\u200B', ' ', '\r', '\n', '\t');
                    if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
                    {
                        try
                        {
                            // Parsing first means text that only looks like JSON falls back to the
                            // raw path instead of failing.
                            using var doc = JsonDocument.Parse(trimmed);
                            return JsonSerializer.Serialize(doc.RootElement,
                                new JsonSerializerOptions { WriteIndented = true });
                        }
                        catch { /* fall through to truncated raw string */ }
                    }
                    // JSON is returned in full; only non-JSON text is capped. Example: a 500-char
                    // string keeps 300 chars plus the marker.
                    return s.Length > MaxTextChars ? s.Substring(0, MaxTextChars) + "… [truncated]" : s;
                }

                // Already an object (e.g. AlertWindowRequestModel) — re-serialise with indenting.
                return JsonSerializer.Serialize(body, new JsonSerializerOptions { WriteIndented = true });
            }
            catch
            {
                // Any serialization error is replaced by a marker so Record still stores the row.
                return "[Unserializable body]";
            }
        }
    }
}
