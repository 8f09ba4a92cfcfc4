/*
 * Keeps an in-memory debug log of WebSocket sessions. StartSession creates a session record and
 * returns its id, which callers pass to the Mark and Record methods; each of those appends an
 * event through PushEvent. The shared session list is guarded by _lock and holds only the newest
 * sessions, each with a capped event list. Payloads go through SerializeWsBody, which parses JSON
 * and shortens or summarises string fields by key name. Calls with an id that is unknown, evicted
 * or cleared do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FendaNo.Helper;

public static class WsDebugStore
{
    private const int MaxSessions = 3;
    private const int MaxEventsPerSession = 200;
    private static readonly object _lock = new();
    private static readonly List<WsSessionLog> _sessions = new();

    /// <summary>
    /// Combines hex UTC ticks with six hex characters of a new GUID, so two ids made within the
    /// same tick still differ.
    /// </summary>
    private static string MakeId() => $"{DateTime.UtcNow.Ticks:x}-{System.Guid.NewGuid().ToString("N").Substring(0, 6)}";
    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // ── Session lifecycle ──────────────────────────────────────────────

    public static string StartSession(string url, Dictionary<string, object>? requestMeta = null)
    {
        var session = new WsSessionLog
        {
            Id = MakeId(),
            Url = url,
            Timestamp = NowMs(),
            RequestMeta = requestMeta,
        };
        lock (_lock)
        {
            _sessions.Add(session);
            // The list is in insertion order, so index 0 is the oldest; adding a fourth session
            // evicts the first.
            if (_sessions.Count > MaxSessions) _sessions.RemoveAt(0);
        }

        // ⇄ created — connect attempt starting: url
        PushEvent(session.Id, "info", "created", SerializeWsBody(url));
        return session.Id;
    }

    public static void MarkOpen(string sessionId)
    {
        var s = Find(sessionId);
        if (s == null) return;
        // MarkClose uses OpenAt to compute the session duration.
        s.OpenAt = NowMs();
        // ⇄ open — pairs with ↻close
        PushEvent(sessionId, "info", "open", null);
    }

    public static void MarkClose(string sessionId, int code, string? reason)
    {
        var s = Find(sessionId);
        if (s == null) return;
        s.CloseAt = NowMs();
        // If the session opened at 1000 ms and closes at 4500 ms, DurationMs is 3500. A session
        // that never opened is measured from its creation Timestamp instead.
        s.DurationMs = s.CloseAt - (s.OpenAt ?? s.Timestamp);
        s.CloseCode = code;
        s.CloseReason = reason ?? "";
        // only infer Ok when nothing else decided the outcome
        if (s.Ok == null) s.Ok = code == 1000 && s.Error == null;
        // ↻ close — carries the close code and reason
        PushEvent(sessionId, "info", "close", SerializeWsBody(new { code, reason }));
    }

    public static void MarkError(string sessionId, string message)
    {
        var s = Find(sessionId);
        if (s == null) return;
        s.Error = message;
        // Ok is set here so that a later MarkClose does not infer success.
        s.Ok = false;
        // ✕ error — reported failure message
        PushEvent(sessionId, "info", "error", SerializeWsBody(new { message }));
    }

    /// <summary>
    /// Authoritative outcome reported by the caller, bypassing close-code
    /// guessing.
    /// </summary>
    public static void MarkOutcome(string sessionId, string status, bool ok)
    {
        var s = Find(sessionId);
        if (s == null) return;
        // Overwrites any earlier verdict, including false from MarkError. A later MarkClose keeps
        // it because Ok is no longer null.
        s.Ok = ok;
        // ★ outcome — one event carrying the caller's verdict
        PushEvent(sessionId, "info", "outcome", SerializeWsBody(new { status, ok }));
    }

    // ── Event recording ────────────────────────────────────────────────

    public static void RecordSend(string sessionId, string json)
    {
        PushTyped(sessionId, "sent", json);
    }

    public static void RecordRecv(string sessionId, string json)
    {
        PushTyped(sessionId, "recv", json);
    }

    public static void RecordInfo(string sessionId, string type, string detail)
    {
        PushEvent(sessionId, "info", type, detail);
    }

    private static void PushTyped(string sessionId, string direction, string json)
    {
        // Default event type used when the frame has no readable "type" field.
        string type = direction switch
        {
            "sent" => "send",
            _ => "message",
        };
        try
        {
            // Parse the inner type field for protocol clarity, ignore on failure
            var node = JsonNode.Parse(json);
            // If the JSON has a "type" property, its value replaces the default. Non-JSON frames
            // keep the default.
            if (node?["type"] is { } t) type = t.ToString();
        }
        catch { }

        // Drop raw per-frame audio uploads — they would flood the log.
        // The ★outcome event records the result; the return path still
        // emits delta/transcription so transcription flow remains visible.
        if (type == "input_audio_buffer.append") return;

        PushEvent(sessionId, direction, type, SerializeWsBody(json));
    }

    // ── Queries ────────────────────────────────────────────────────────

    public static List<WsSessionLog> GetLogs()
    {
        // Returns a copy of the list, but the session objects in it are the same shared instances.
        lock (_lock) { return new List<WsSessionLog>(_sessions); }
    }

    public static void Clear()
    {
        lock (_lock) { _sessions.Clear(); }
    }

    public static void SetRequestMeta(string sessionId, Dictionary<string, object> meta)
    {
        if (string.IsNullOrEmpty(sessionId) || meta == null) return;
        var s = Find(sessionId);
        if (s == null) return;
        lock (_lock)
        {
            // Merges into the existing metadata; a key that is already present takes the new
            // value.
            s.RequestMeta ??= new Dictionary<string, object>();
            foreach (var kv in meta) s.RequestMeta[kv.Key] = kv.Value;
        }
    }

    // ── Private ────────────────────────────────────────────────────────

    private static WsSessionLog? Find(string id)
    {
        lock (_lock) { return _sessions.FirstOrDefault(s => s.Id == id); }
    }

    private static void PushEvent(string sessionId, string direction, string type, string? payloadSummary)
    {
        // Find takes and releases the lock, then the lock is taken again for the append.
        var s = Find(sessionId);
        if (s == null) return;
        lock (_lock)
        {
            s.Events.Add(new WsEventLog
            {
                Id = MakeId(),
                Direction = direction,
                Type = type,
                Timestamp = NowMs(),
                PayloadSummary = payloadSummary,
            });
            if (s.Events.Count > MaxEventsPerSession)
            {
                // Trims from the front so only the newest 200 events remain. With 201 events, the
                // oldest one is removed.
                s.Events.RemoveRange(0, s.Events.Count - MaxEventsPerSession);
            }
        }
    }

    /// <summary>Compact JSON for display; long prompts truncated, business data full.</summary>
    private static string? SerializeWsBody(object? body)
    {
        if (body is null) return null;
        try
        {
            // A string is treated as JSON text. Any other object is serialised and then parsed, so
            // Redact always receives a node tree.
            JsonNode node = body switch
            {
                string s => JsonNode.Parse(s)!,
                _ => JsonNode.Parse(JsonSerializer.Serialize(body))!,
            };
            Redact(node, null);
            return node.ToJsonString();
        }
        catch
        {
            // Used when the body is not valid JSON: the raw text is returned, capped at 2000
            // characters.
            var raw = body as string ?? body.ToString() ?? "";
            return raw.Length > 2000 ? raw.Substring(0, 2000) + "… [truncated]" : raw;
        }
    }

    /// <summary>
    /// The key is the name of the enclosing property. Array items inherit their array's key, and
    /// string values with no key stay unchanged.
    /// </summary>
    private static void Redact(JsonNode node, string? key)
    {
        switch (node)
        {
            case JsonObject obj:
                // Iterates over a snapshot, because ReplaceWith changes the parent object while
                // the loop runs.
                foreach (var kv in obj.ToList())
                    Redact(kv.Value!, kv.Key);
                break;
            case JsonArray arr:
                foreach (var item in arr.ToList())
                    Redact(item!, key);
                break;
            case JsonValue val when val.TryGetValue<string>(out var s) && key is not null:
                var k = key.ToLowerInvariant();
                string out2 = s;
                // An audio string of 4 characters becomes "[base64 audio len=4]"; an empty one is
                // kept.
                if (k == "audio")
                    out2 = s.Length > 0 ? $"[base64 audio len={s.Length}]" : s;
                else if (k.Contains("system_prompt") || k.Contains("user_prompt") ||
                         k == "prompt" || k == "instructions")
                    out2 = Truncate(s, 300);
                else if (k == "delta" || k == "transcript" || k == "text" ||
                         k.Contains("transcription"))
                    out2 = s; // keep full — these are the signal
                else
                    out2 = Truncate(s, 2000);
                // Truncate returns the same instance when the string is short enough, so unchanged
                // values skip the replacement.
                if (!ReferenceEquals(out2, s))
                    node.ReplaceWith(out2);
                break;
        }
    }

    /// <summary>
    /// A 2500-character string with max 2000 keeps its first 2000 characters plus the marker.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "… [truncated]";
}
