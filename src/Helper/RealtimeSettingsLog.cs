/*
 * Keeps small in-memory histories for the realtime settings log and builds the effective-settings
 * table shown alongside it. Setting changes and Developer Mode flips share one capped list,
 * recording snapshots use another, and the two comparison kinds each have their own list. Every
 * list is guarded by a single lock, drops its oldest item once it goes over its cap, and is read
 * back as a copy. Recording a comparison raises ComparisonAdded after the lock is released.
 * DiffWords builds a word-level diff, matching words after stripping punctuation and case.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FendaNo.Helper
{
    /// <summary>
    /// App-wide log of realtime (V2) setting CHANGES, so users can see exactly what
    /// each modification does via ^log. Records Developer Mode ON/OFF on every flip
    /// (since flipping DM is what makes stored values effective), and keeps a snapshot
    /// of the dependent settings used per recording.
    /// Gate: Developer Mode ON = stored values effective; OFF = defaults stay in effect.
    /// </summary>
    public static class RealtimeSettingsLog
    {
        /// <summary>
        /// Change and DevMode entries both go into _changes, so this caps the two kinds together;
        /// the 101st entry pushes out the oldest one, whichever kind it is.
        /// </summary>
        private const int MaxChanges  = 100;
        /// <summary>
        /// Caps the session snapshots at ten items, and separately caps each of the two comparison
        /// lists at ten.
        /// </summary>
        private const int MaxSessions = 10;

        public enum EntryKind { Change, DevMode, Session }

        /// <summary>
        /// Which fields are filled depends on Kind: Change and DevMode entries set Old, New and
        /// Note, while Session entries set only Name and Values.
        /// </summary>
        public sealed class Entry
        {
            public DateTime Time;
            public EntryKind Kind;
            public string Name;     // setting (Change) or "Developer Mode" (DevMode/Session)
            public string Old;      // value before (Change), or "OFF"/"ON" mode (DevMode)
            public string New;      // value after  (Change), or "ON"/"OFF" mode (DevMode)
            public string Note;     // effect note
            /// <summary>
            /// Holds the same list object that was passed to RecordSession, so later changes the
            /// caller makes to that list show up here too.
            /// </summary>
            public List<KeyValuePair<string, string>> Values; // Session only: full dependent snapshot
        }

        // ^logt: realtime-vs-alternate A/B comparisons, kept as plain data plus a precomputed word diff.
        public sealed class AudioCompare
        {
            public DateTime Time;
            public string SentLabel, AltLabel;            // e.g. "Raw (sent to STT)" / "Processed"
            public string SentPath, AltPath;              // file paths
            public string SentText, AltText, AltError;
            public double SentRms, SentPeak, AltRms, AltPeak;
            public double DurationS;
            public long AltTranscribeMs;
            public List<DiffToken> Diff;
            public int WordsOnlyInSent, WordsOnlyInAlt;
        }

        public sealed class ConnectionCompare
        {
            public DateTime Time;
            public string Delivered;                      // transcript the app actually delivered
            public List<ConnectionRow> Rows;
        }

        /// <summary>One connection attempt and its outcome.</summary>
        public sealed class ConnectionRow
        {
            public string Connection;          // original-1 / retry-2 / A-parallel-1
            public string Mode;                // Original / Retry / Parallel / Logging-only
            public string Timeline;            // win@1.2s / loss@0.7s / timeout@10.0s / failed@0.4s / n/a
            public string LastStage;           // delta / commit / transcript / session created / timeout / error
            public bool Winner;
            public bool LoggingOnly;
            public string Transcript;          // cleaned transcript
            public string RawCompleted;        // raw "Transcription completed:"
        }

        /// <summary>
        /// In DiffWords output, Side 1 means the word exists only in the first argument and Side 2
        /// means it exists only in the second.
        /// </summary>
        public struct DiffToken { public string Word; public int Side; /* 0 both, 1 only-sent, 2 only-alt */ }

        /// <summary>
        /// One lock serves all four lists, so readers and writers of different lists still wait on
        /// each other briefly.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly List<Entry> _changes  = new List<Entry>();
        private static readonly List<Entry> _sessions = new List<Entry>();
        private static readonly List<AudioCompare> _audioCompares = new List<AudioCompare>();
        private static readonly List<ConnectionCompare> _connCompares = new List<ConnectionCompare>();

        /// <summary>
        /// Invoked synchronously on whichever thread recorded the comparison, so handlers run on
        /// that thread.
        /// </summary>
        public static event Action ComparisonAdded;   // ^logt window refresh (sync; cheap)

        public sealed class Setting
        {
            public string Group;
            public string Name;
            public string Value;
            public string Default;
            public string WireField;
            /// <summary>
            /// Compared case-insensitively, so a bool Value rendered as "True" matches a "true"
            /// default; a null Value matches only a null Default.
            /// </summary>
            public bool IsDefault { get { return string.Equals(Value, Default, StringComparison.OrdinalIgnoreCase); } }
        }

        // Current effective value + tuned default for every realtime (V2) setting,
        // for the ^show effective-settings section.
        public static List<Setting> CurrentSettings()
        {
            // Any stored mode other than exactly "manual" is shown as dynamic, which matches how
            // EffectiveSystemPrompt treats it.
            var prompt = RealtimeSttOptions.NormalizePromptMode(clsHelper.defaultRealtimeSttPromptMode);
            // Line breaks become spaces and the text is cut to 60 characters plus an ellipsis, so
            // a 75-character prompt shows only its first 60; null shows as empty.
            var manual = (clsHelper.defaultRealtimeSttSystemPrompt ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (manual.Length > 60) manual = manual.Substring(0, 60) + "…";
            // Only used to label the English spelling row with the resolved spelling, country and
            // source; ResolveEnglish reads cached values and the device region and starts no
            // lookup.
            var sp = RealtimeSttOptions.ResolveEnglish();

            // The audio rows go through the Effective properties, so an out-of-range stored number
            // is displayed as its normalized value, while the other rows show the stored setting
            // as it is.
            var list = new List<Setting>
            {
                new Setting { Group = "General", Name = "Processing mode", Value = clsHelper.defaultAudioProcessingMode, Default = "WebSocketBase", WireField = "(chooses realtime vs file upload)" },
                new Setting { Group = "1 Transcription Prompt", Name = "Prompt mode",        Value = prompt, Default = "dynamic",
                    WireField = "system_prompt" },
                new Setting { Group = "1 Transcription Prompt", Name = "Manual system prompt", Value = manual, Default = manual,
                    WireField = "system_prompt (manual mode)" },
                new Setting { Group = "1 Transcription Prompt", Name = "Country-based spelling", Value = clsHelper.defaultRealtimeSttCountryEnabled.ToString(), Default = "True",
                    WireField = "system_prompt (dynamic mode)" },
                new Setting { Group = "1 Transcription Prompt", Name = "English spelling", Value = RealtimeSttOptions.NormalizeSpelling(clsHelper.defaultRealtimeSttEnglishSpelling), Default = "auto",
                    WireField = "system_prompt → " + RealtimeSttOptions.SpellingLabel(sp.Spelling) + " (" + (sp.Country ?? "?") + ", " + sp.Source + ")" },
                new Setting { Group = "2 Audio Stream", Name = "Raw audio (Android parity)", Value = clsHelper.defaultRealtimeRawAudio.ToString(), Default = "False",
                    WireField = "(client: skip 80 Hz filter + volume levelling)" },
                new Setting { Group = "2 Audio Stream", Name = "Compare raw vs processed", Value = clsHelper.defaultRealtimeCompareAudio.ToString(), Default = "False",
                    WireField = "(client: 2nd background transcription)" },
                new Setting { Group = "2 Audio Stream", Name = "Noise reduction",        Value = RealtimeSttOptions.EffectiveNoiseReduction,                                                   Default = "disabled", WireField = "input_audio_noise_reduction" },
                new Setting { Group = "2 Audio Stream", Name = "Sample rate (Hz)",       Value = RealtimeSttOptions.EffectiveSampleRate.ToString(),                                              Default = "24000",    WireField = "sample_rate" },
                new Setting { Group = "2 Audio Stream", Name = "Chunk duration (ms)",    Value = RealtimeSttOptions.EffectiveChunkDurationMs.ToString(),                                         Default = "40",       WireField = "chunk_duration_ms" },
                new Setting { Group = "2 Audio Stream", Name = "Speech tail delay (ms)", Value = clsHelper.defaultWsTailDelayMinMs.ToString(),                                                   Default = "0",        WireField = "(client only: wait before commit)" },
                new Setting { Group = "3 Retry & Connections", Name = "Parallel start",  Value = clsHelper.defaultRealtimeParallelStartEnabled.ToString(),  Default = "False",  WireField = "parallel_connections (" + clsHelper.defaultRealtimeParallelConnectionCount + ")" },
                new Setting { Group = "3 Retry & Connections", Name = "Retry if slow", Value = clsHelper.defaultRealtimeFirstWordRetryEnabled.ToString(), Default = "True",
                    WireField = "first_word_timeout_ms" },
                new Setting { Group = "3 Retry & Connections", Name = "Wait for first words (ms)", Value = clsHelper.defaultRealtimeFirstWordTimeoutMs.ToString(), Default = 1000.ToString(),
                    WireField = "first_word_timeout_ms" },
                new Setting { Group = "3 Retry & Connections", Name = "Keep previous connections", Value = clsHelper.defaultRealtimeKeepRetryConnections.ToString(), Default = "True",
                    WireField = "keep_retry_connections" },
                new Setting { Group = "3 Retry & Connections", Name = "Let any connection win", Value = clsHelper.defaultRealtimeRaceRetryConnections.ToString(), Default = "False",
                    WireField = "race_retry_connections" },
                new Setting { Group = "4 Transcript Output", Name = "Format text", Value = clsHelper.defaultUseFormattedTranscript.ToString(), Default = "False",
                    WireField = "(client: use formatted final)" },
                new Setting { Group = "4 Transcript Output", Name = "Local blank detection (WebSocket)", Value = clsHelper.defaultLocalBlankDetectionWs.ToString(), Default = "False",
                    WireField = "(client only)" },
                new Setting { Group = "4 Transcript Output", Name = "Local blank detection (file mode)",  Value = clsHelper.defaultLocalBlankDetectionFile.ToString(), Default = "False",
                    WireField = "(client only)" },
            };
            // A new list is built on each call, so callers may reorder or filter it freely.
            return list;
        }

        // Minimal diff: settings + mode, plus a simple "will/won't take effect" hint.
        public static void RecordChange(string name, object oldValue, object newValue)
        {
            // The note reflects Developer Mode at the moment of the change, not at the time of the
            // next recording.
            string note = clsHelper.defaulttglDeveloperMode
                ? "active from the next recording"
                : "saved only; Developer Mode is OFF so defaults stay in effect";
            // Null old or new values are stored as empty strings rather than null.
            Add(_changes, MaxChanges, new Entry {
                Time = DateTime.Now, Kind = EntryKind.Change, Name = name,
                Old = oldValue != null ? oldValue.ToString() : "",
                New = newValue != null ? newValue.ToString() : "",
                Note = note
            });
            // Mirrors the change into the general log at Info level; null values interpolate as
            // empty text here.
            ExceptionLogger.Log($"[RT-SETTING] {name}: {oldValue} → {newValue} ({note})", null, clsHelper.MessageDisplayLevel.Info);
        }

        // Always recorded on every Developer Mode flip, even if other values are unchanged,
        // because flipping DM is exactly what changes whether the stored/new values are used.
        public static void RecordDevMode(bool on)
        {
            string note = on ? "stored realtime settings are now in effect from the next recording"
                             : "realtime settings fall back to defaults (stored values kept for later)";
            // Old is taken as the opposite of on without checking the previous state, so every
            // call is logged as a flip even when the mode did not change.
            Add(_changes, MaxChanges, new Entry {
                Time = DateTime.Now, Kind = EntryKind.DevMode, Name = "Developer Mode",
                Old = on ? "OFF" : "ON", New = on ? "ON" : "OFF", Note = note
            });
            ExceptionLogger.Log($"[RT-SETTING] Developer Mode " + (on ? "ON" : "OFF") + " → " + note, null, clsHelper.MessageDisplayLevel.Info);
        }

        // Snapshot of every dependent parameter actually used, captured at recording start.
        public static void RecordSession(List<KeyValuePair<string, string>> values)
        {
            // Sessions use their own list and cap, so a burst of setting changes cannot push
            // recording snapshots out.
            Add(_sessions, MaxSessions, new Entry {
                Time = DateTime.Now, Kind = EntryKind.Session, Name = "Recording", Values = values
            });
        }

        public static List<Entry> GetChanges()
        {
            // Copies the list under the lock so callers can enumerate it while other threads
            // record; the Entry objects themselves are shared, not copied.
            lock (_lock) { return new List<Entry>(_changes); }
        }
        public static List<Entry> GetSessions()
        {
            lock (_lock) { return new List<Entry>(_sessions); }
        }

        // ^logt results.
        public static void RecordAudioCompare(AudioCompare c)
        {
            // Appends and trims under the shared lock; the eleventh comparison drops the oldest
            // one.
            lock (_lock)
            {
                _audioCompares.Add(c);
                if (_audioCompares.Count > MaxSessions) _audioCompares.RemoveAt(0);
            }
            // The handler is copied to a local before the null check, so an unsubscribe in between
            // cannot cause a null call, and it runs outside the lock.
            var ev = ComparisonAdded;
            if (ev != null) ev();
        }

        public static void RecordConnectionCompare(ConnectionCompare c)
        {
            lock (_lock)
            {
                _connCompares.Add(c);
                if (_connCompares.Count > MaxSessions) _connCompares.RemoveAt(0);
            }
            var ev = ComparisonAdded;
            if (ev != null) ev();
        }

        public static List<AudioCompare> GetAudioCompares()
        {
            // Shallow copy: the list is new, but the comparison objects are shared with the log.
            lock (_lock) { return new List<AudioCompare>(_audioCompares); }
        }

        public static List<ConnectionCompare> GetConnectionCompares()
        {
            lock (_lock) { return new List<ConnectionCompare>(_connCompares); }
        }

        /// <summary>Word-level diff (LCS) of two transcripts → (word, side) where side 0=both, 1=only-A, 2=only-B.
        /// Capped at 400 words each to keep the O(n·m) DP cheap.</summary>
        public static List<DiffToken> DiffWords(string a, string b)
        {
            // Splits on spaces, tabs and line breaks; null input yields no words.
            var aw = Split(a);
            var bw = Split(b);
            const int cap = 400;
            // Words past the 400th are left out of the diff entirely, which keeps the table at
            // most 401 by 401.
            if (aw.Length > cap) Array.Resize(ref aw, cap);
            if (bw.Length > cap) Array.Resize(ref bw, cap);
            // Matching uses the normalized words, but output tokens keep the original text from aw
            // or bw.
            var an = Array.ConvertAll(aw, Norm);
            var bn = Array.ConvertAll(bw, Norm);
            int n = aw.Length, m = bw.Length;
            // lcs[i, j] holds the length of the longest common subsequence of an[i..] and bn[j..];
            // the extra last row and column stay zero as the empty-suffix base case.
            var lcs = new int[n + 1, m + 1];
            // Filled from the end backwards, so each cell can read the already computed cells
            // below it and to its right.
            for (int i = n - 1; i >= 0; i--)
                for (int j = m - 1; j >= 0; j--)
                    lcs[i, j] = an[i] == bn[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
            var outp = new List<DiffToken>();
            // Walks both word lists forward along the table, and on a mismatch a tie prefers
            // emitting the first text's word. For "the cat" versus "a cat" the output is the(1),
            // a(2), cat(0): lcs[1,0] and lcs[0,1] are both 1, so "the" goes first, then at x=1,
            // y=0 lcs[2,0]=0 is less than lcs[1,1]=1, so "a" follows.
            int x = 0, y = 0;
            while (x < n && y < m)
            {
                if (an[x] == bn[y]) { outp.Add(new DiffToken { Word = aw[x], Side = 0 }); x++; y++; }
                else if (lcs[x + 1, y] >= lcs[x, y + 1]) { outp.Add(new DiffToken { Word = aw[x], Side = 1 }); x++; }
                else { outp.Add(new DiffToken { Word = bw[y], Side = 2 }); y++; }
            }
            while (x < n) outp.Add(new DiffToken { Word = aw[x++], Side = 1 });
            while (y < m) outp.Add(new DiffToken { Word = bw[y++], Side = 2 });
            // Whichever text still has words left after the main loop contributes them as
            // one-sided tokens, in order.
            return outp;
        }

        private static string[] Split(string s)
        {
            return (s ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Norm(string w)
        {
            // Keeps only letters and digits, lowercased, so "Hello," and "hello" match; a token
            // made only of punctuation becomes empty and matches any other such token.
            var sb = new StringBuilder(w.Length);
            foreach (char c in w)
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        private static void Add(List<Entry> list, int max, Entry e)
        {
            // Shared append helper: adds under the lock, then removes the item at index 0 so the
            // list never holds more than max items.
            lock (_lock)
            {
                list.Add(e);
                if (list.Count > max) list.RemoveAt(0);
            }
        }
    }
}
