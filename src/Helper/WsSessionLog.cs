using System;
using System.Collections.Generic;

namespace FendaNo.Helper
{
    /// <summary>
    /// Log entry for a single WebSocket event (sent, recv, ping, pong).
    /// </summary>
    public sealed class WsEventLog
    {
        public string Id { get; set; }          // Correlation ID
        public string Direction { get; set; }   // "send", "recv", "ping", "pong"
        public string Type { get; set; }        // Event type
        public long Timestamp { get; set; }      // Timestamp in milliseconds
        public string PayloadSummary { get; set; } // Payload preview
    }

    /// <summary>
    /// Log entry for a complete WebSocket session (opened → closed/failed).
    /// </summary>
    public sealed class WsSessionLog
    {
        public string Id { get; set; }          // Session ID
        /// <summary>
        /// Per-session record of one WebSocket connection, from open to close or failure, with its
        /// events in order.
        /// </summary>
        public string Url { get; set; }          // WS endpoint URL
        public long Timestamp { get; set; }      // Timestamp in milliseconds
        public long? OpenAt { get; set; }        // When session opened
        public long? CloseAt { get; set; }       // When session closed
        /// <summary>
        /// Set only when both OpenAt and CloseAt are known; it stays null for a session that never
        /// opened.
        /// </summary>
        public long? DurationMs { get; set; }    // Duration from open to close (milliseconds)
        public int? CloseCode { get; set; }      // Server close code (null if no close event)
        public string CloseReason { get; set; }  // Server close reason (null if no close event)
        public string Error { get; set; }        // Error string (null if no error)
        /// <summary>
        /// Null while the session is still running or undecided; false covers both aborted and
        /// failed sessions.
        /// </summary>
        public bool? Ok { get; set; }            // Session completed normally (true) or aborted/failed (false)
        public Dictionary<string, object> RequestMeta { get; set; } // Request metadata
        /// <summary>
        /// The list is created once and can't be replaced, so callers add entries instead of
        /// assigning a new list.
        /// </summary>
        public List<WsEventLog> Events { get; } = new(); // Per-event log entries (sent, recv, ping, pong)
    }
}
