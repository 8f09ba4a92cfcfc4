using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FendaNo.Model;

namespace FendaNo.Helper
{
    /// <summary>
    /// Asynchronous / buffered file logging to <c>log_yyyy-MM-dd.txt</c>.
    ///
    /// <list type="bullet">
    ///   <item><description>
    ///     Informational entries and warnings are queued on a
    ///     <see cref="ConcurrentQueue{T}"/> and written in one buffered batch by a
    ///     background thread (no per-line open/close, no lock taken on the caller).
    ///   </description></item>
    ///   <item><description>
    ///     Errors and true exceptions are written SYNCHRONOUSLY so nothing is
    ///     ever lost if the app crashes immediately afterwards.
    ///   </description></item>
    /// </list>
    /// </summary>
    public static class ExceptionLogger
    {
        private static readonly object _logLock = new object();
        private static readonly string logDirectory = Path.Combine(clsHelper.AppFolderPath, "Logs");

        private static readonly ConcurrentQueue<(DateTime Timestamp, clsHelper.MessageDisplayLevel Level, string Message)> _pending
            = new ConcurrentQueue<(DateTime, clsHelper.MessageDisplayLevel, string)>();
        private static readonly AutoResetEvent _pendingSignal = new AutoResetEvent(false);

        static ExceptionLogger()
        {
            // Background writer thread that flushes queued lines roughly once per
            // second (or immediately when something is enqueued). Runs for the
            // whole life of the process; it is a background thread so it never
            // blocks process exit.
            var writer = new Thread(DrainLoop)
            {
                IsBackground = true,
                Name = "LogWriter",
            };
            writer.Start();

            // Prune old logs down to a 14-day retention window. Off the
            // startup path so it never delays launch.
            _ = Task.Run(PruneOldLogs);

            // Flush anything still queued cleanly when the process exits normally.
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                // Only normal exit raises ProcessExit; on a hard crash whatever is still queued is
                // lost, which is why errors bypass the queue.
                try { lock (_logLock) FlushPendingLocked(); } catch { /* never propagate */ }
            };
        }

        /// <summary>
        /// Routes a log message through one of two strategies based on its
        /// level, so the caller never blocks on ordinary logging:
        /// <list type="bullet">
        /// <item><description><see cref="clsHelper.MessageDisplayLevel.Error"/> (or an
        /// exception being attached) is written synchronously so it is never lost if
        /// the app crashes immediately afterwards.</description></item>
        /// <item><description>Everything else is queued for the
        /// background writer thread to flush in a batch.</description></item>
        /// </list>
        /// </summary>
        public static void Log(string message, Exception? ex, clsHelper.MessageDisplayLevel pExceptionType)
        {
            try
            {
                // Errors and true exceptions go to disk SYNCHRONOUSLY so nothing
                // is lost if the app crashes immediately afterwards.
                if (ex != null || pExceptionType == clsHelper.MessageDisplayLevel.Error)
                {
                    lock (_logLock)
                    {
                        // Flush anything still queued first so the file stays in
                        // chronological order even when Error lines interleave
                        // with the async queue.
                        FlushPendingLocked();
                        WriteDirectLocked(DateTime.Now, pExceptionType, message, ex);
                    }
                    return;
                }

                // Everything else is queued for the background writer to flush
                // in a batch, off the caller thread.
                _pending.Enqueue((DateTime.Now, pExceptionType, message));
                // Setting the event wakes the writer at once rather than after its one-second
                // timeout.
                _pendingSignal.Set();
            }
            catch
            {
                /* logging must never crash the app */
            }
        }

        /// <summary>
        /// Best-effort retention: removes <c>*log_*.txt</c> files older than 14
        /// days. Runs once off the startup path; never throws.
        /// </summary>
        private static void PruneOldLogs()
        {
            try
            {
                if (!Directory.Exists(logDirectory))
                    return;

                // The comparison uses local time against each file's last-write time, so a file
                // written fifteen days ago is removed and one written thirteen days ago is kept.
                DateTime cutoff = DateTime.Now.AddDays(-14);
                // The pattern "*log_*.txt" also matches other files that contain "log_", not only
                // the dated daily files.
                foreach (string file in Directory.GetFiles(logDirectory, "*log_*.txt"))
                {
                    // A failure on one file, such as today's file being held open, skips only that
                    // file and does not stop the sweep.
                    try
                    {
                        if (File.GetLastWriteTime(file) < cutoff)
                            File.Delete(file);
                    }
                    catch { /* best effort per file */ }
                }
            }
            catch { /* best effort */ }
        }

        /// <summary>
        /// Runs forever on a background thread. Wakes on the
        /// <see cref="_pendingSignal"/> event or every 1s (whichever comes first)
        /// and flushes any queued lines as a single batched write.
        /// </summary>
        private static void DrainLoop()
        {
            while (true)
            {
                try
                {
                    // Without the signal, queued lines wait at most one second. The event
                    // auto-resets, so several Set calls before the wait count as one wake-up, and
                    // one flush takes them all.
                    _pendingSignal.WaitOne(1000);
                    // Callers of Log and the ProcessExit handler take this same lock, so two
                    // writers never append to the file at once.
                    lock (_logLock)
                    {
                        FlushPendingLocked();
                    }
                }
                catch
                {
                    // Keep the logger alive; never let a single bad write kill the
                    // background thread (which would silently drop all future logs).
                }
            }
        }

        /// <summary>
        /// Must be called while holding <see cref="_logLock"/>. Writes every
        /// currently-queued entry to the day's log file in a single open/close,
        /// preserving enqueue order.
        /// </summary>
        private static void FlushPendingLocked()
        {
            if (_pending.IsEmpty)
                return;

            if (!Directory.Exists(logDirectory))
                Directory.CreateDirectory(logDirectory);

            using StreamWriter sw = new StreamWriter(Path.Combine(logDirectory, $"log_{DateTime.Now:yyyy-MM-dd}.txt"), true);
            // Lines enqueued while this loop runs are written in this same pass. The loop stops
            // only when TryDequeue finds the queue empty.
            while (_pending.TryDequeue(out var entry))
            {
                // Each line is stamped with the time it was queued, so a batch written shortly
                // after midnight can carry the previous day's timestamps in the new day's file.
                sw.WriteLine($"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss}] [{entry.Level}] - {Sanitize(entry.Message)}");
            }
        }

        /// <summary>
        /// Must be called while holding <see cref="_logLock"/>. Writes a single
        /// entry synchronously (used for Error / exception paths so nothing is
        /// lost if the app crashes immediately after).
        /// </summary>
        private static void WriteDirectLocked(DateTime ts, clsHelper.MessageDisplayLevel lvl, string message, Exception? ex)
        {
            if (!Directory.Exists(logDirectory))
                Directory.CreateDirectory(logDirectory);

            using StreamWriter sw = new StreamWriter(Path.Combine(logDirectory, $"log_{DateTime.Now:yyyy-MM-dd}.txt"), true);
            sw.WriteLine($"[{ts:yyyy-MM-dd HH:mm:ss}] [{lvl}] - {Sanitize(message)}");
            if (ex != null)
            {
                sw.WriteLine("Exception Message : " + ex.Message);
                // Only one level of inner exception is written. Deeper causes are not logged.
                if (ex.InnerException != null)
                    sw.WriteLine("Inner Exception Message : " + ex.InnerException.Message);
                // Exceptions that were never thrown have no stack trace, so the header is skipped
                // along with it.
                if (!string.IsNullOrWhiteSpace(ex.StackTrace))
                {
                    sw.WriteLine("Stack Trace:");
                    sw.WriteLine(ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Keeps each record single-line: collapses embedded whitespace runs (which
        /// would otherwise split the line and break parsing/archiving) and
        /// normalizes runs of the '━' divider character into one fixed-length separator.
        /// </summary>
        private static string Sanitize(string message)
        {
            // A null message is returned unchanged, and the interpolation then writes nothing
            // after the dash.
            if (string.IsNullOrEmpty(message)) return message;

            // Replace any run of spaces/newlines/tabs/CR with a single space.
            message = System.Text.RegularExpressions.Regex.Replace(message, @"[ \t\r\n]+", " ").Trim();
            // Collapse '━' separator runs into one fixed-length separator.
            return System.Text.RegularExpressions.Regex.Replace(message, @"━{2,}", "━━━━━━━━━━");
        }

        /// <summary>
        /// The short forms: a message alone logs at Info; the level may be named level or
        /// messageDisplayLevel.
        /// </summary>
        public static void Log(string message, Exception? exception = null, clsHelper.MessageDisplayLevel? level = null,
            clsHelper.MessageDisplayLevel? messageDisplayLevel = null)
            => Log(message, exception, level ?? messageDisplayLevel ?? clsHelper.MessageDisplayLevel.Info);

        /// <summary>Logs a form opening, producing a divider in the log.</summary>
        public static void LogFormOpen(string formName)
        {
            Log("━━━━━━━━━━ FORM OPENED: " + formName + " ━━━━━━━━━━", null, clsHelper.MessageDisplayLevel.Info);
        }

        /// <summary>Logs a recording state transition (start, stop, restart).</summary>
        public static void LogRecording(string phase, string? detail = null)
        {
            Log("●▬▬▬▬▬ RECORDING " + phase + " ▬▬▬▬▬● " + detail, null, clsHelper.MessageDisplayLevel.Info);
        }

        /// <summary>Convenience wrapper so crash sites produce a clearly marked error entry.</summary>
        public static void LogCrash(string source, Exception ex)
        {
            Log("✖✖✖ APPLICATION CRASH [" + source + "] ✖✖✖", ex, clsHelper.MessageDisplayLevel.Error);
        }

        // Convenience method to log data to the database
        public static async void LogData(int pUserId, string pDeviceType, string pDeviceModel, string pExceptionMethod, string pExceptionDetail, string pOtherLog)
        {
            try
            {
                var data = new ExceptionLog
                {
                    UserId = pUserId,
                    DeviceType = string.IsNullOrWhiteSpace(pDeviceType) ? "Windows" : pDeviceType,
                    DeviceModel = string.IsNullOrWhiteSpace(pDeviceModel) ? Environment.OSVersion.VersionString : pDeviceModel,
                    ExceptionMethod = pExceptionMethod,
                    ExceptionDetail = pExceptionDetail
                };

                var saved = await APIHelper.ExceptionLogData(data);
                // A null result counts as a failed upload. Only pOtherLog goes to the local file,
                // not the exception detail.
                if (saved == null)
                    Log("Failed to log exception to API: " + pOtherLog, null, clsHelper.MessageDisplayLevel.Warning);
            }
            catch (Exception ex)
            {
                Log("Unexpected Error while storing exception in database", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }
    }
}
