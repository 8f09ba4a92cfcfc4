using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FendaNo.Helper
{
    // Mirrored dictionary. The server list, scoped per account, is the single source
    // of truth; local per-user state holds only the two corrections options the API
    // does not offer, whose aliases stay with the words rather than in a second copy.
    public sealed class DictionaryApiEntry
    {
        /// <summary>
        /// Server field name kept as the JSON sends it; an empty default means a missing word is
        /// filtered out in Apply rather than crashing.
        /// </summary>
        public string dictionaryWord { get; set; } = "";
        /// <summary>
        /// May arrive null; Apply substitutes an empty list.
        /// </summary>
        public List<string> misspellings { get; set; }
    }

    public static class DictionaryStore
    {
        /// <summary>
        /// Evaluated once per process, so a config change takes effect only at the next start.
        /// </summary>
        public static bool CorrectionsEnabled { get; } = ReadEnabled();

        // Free while off: no reads, no posting, no API use. Read at each start.
        private static bool ReadEnabled()
        {
            // An unreadable or missing config leaves corrections on rather than silently disabling
            // them.
            try
            {
                var ini = new INIFile(Path.Combine(clsHelper.AppFolderPath, "config.ini"));
                return ini.GetValue("Dictionary", "CorrectionsEnabled", true);
            }
            catch { return true; }
        }
        private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(10);
        private static readonly SemaphoreSlim _mutationLock = new(1, 1);
        /// <summary>
        /// Minus one matches no signed-in user, so nothing counts as loaded before the first fetch.
        /// </summary>
        private static int _loadedForUser = -1;
        private static DateTime _loadedAt = DateTime.MinValue;
        private static readonly object _refreshLock = new();
        /// <summary>
        /// Stamped when an attempt starts, not when it finishes, so a failing server is asked at
        /// most once a minute.
        /// </summary>
        private static DateTime _lastAttemptAt = DateTime.MinValue;

        /// <summary>
        /// Replaced whole, never mutated; volatile so readers on other threads see the new list
        /// without a lock.
        /// </summary>
        private static volatile IReadOnlyList<DictionaryEntry> _entries;

        // Translate mode leaves English terms out, so no list applies.
        private static bool IsTranslate =>
            (clsHelper.defaultAPIToggle ?? "").Equals("Translate", StringComparison.OrdinalIgnoreCase);

        // A list belongs to the signed-in account: false while signed out.
        private static bool IsLoaded => _entries != null && _loadedForUser == clsHelper.defaultUserId;

        // Words are whatever is on the account; no copies added here.
        private static List<string> FlatWords() =>
            ((clsHelper.defaultSpecialWords ?? "").Split(','))
                .Select(w => w.Trim()).Where(w => w.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Loaded list when there is one; otherwise the words from the login account,
        // so the hint and engine still work while the fetch is pending.
        public static IReadOnlyList<DictionaryEntry> Entries =>
            IsLoaded && _entries.Count > 0
                ? _entries
                : FlatWords().Select(w => new DictionaryEntry(w, Array.Empty<string>())).ToList();

        public static int MisspellingCount(string word)
        {
            var key = DictionaryCorrections.NormalizeKey(word);
            // Counts only from the loaded list; the flat login words carry no misspellings, so
            // they give zero.
            return (IsLoaded ? _entries : null)
                ?.FirstOrDefault(e => DictionaryCorrections.NormalizeKey(e.Word) == key)
                ?.HeardAs.Count ?? 0;
        }

        public static IReadOnlyList<string> MisspellingsOf(string word)
        {
            var key = DictionaryCorrections.NormalizeKey(word);
            return (IsLoaded ? _entries : null)
                ?.FirstOrDefault(e => DictionaryCorrections.NormalizeKey(e.Word) == key)
                ?.HeardAs ?? Array.Empty<string>();
        }

        public static DictionaryResult Check(string text)
        {
            var input = text ?? "";
            try
            {
                // Options off or nothing to judge: untouched, nothing shown.
                if (!CorrectionsEnabled || IsTranslate || string.IsNullOrWhiteSpace(input))
                    return new DictionaryResult(input, Array.Empty<DictionaryChange>());
                // Fire-and-forget: this check uses whatever list is present now, and the refreshed
                // one serves later checks.
                RefreshInBackgroundIfStale();
                // Prefs come back as a copy, so a concurrent AddException cannot change the list
                // mid-check.
                var result = DictionaryCorrections.EnforceDictionary(input, Entries, GetPrefs().Exceptions);
                if (result.Changes.Count > 0)
                    ExceptionLogger.Log(
                        "[DICT-FIX] " + string.Join(", ", result.Changes.Select(c => $"{c.Kind}: {c.From} -> {c.To}")),
                        null, clsHelper.MessageDisplayLevel.Info);
                return result;
            }
            catch (Exception ex)
            {
                // Dictation is not lost behind a check failure.
                ExceptionLogger.Log("[DICT-FIX] Engine failed; keeping the text as dictated", ex, clsHelper.MessageDisplayLevel.Warning);
                return new DictionaryResult(input, Array.Empty<DictionaryChange>());
            }
        }

        public static string CheckText(string text) => Check(text).Text;

        // Suggestions are recomputed at each API response, so dictionary changes are reflected.
        public static List<DictionarySuggestion> Suggestions(string text)
        {
            try
            {
                if (!CorrectionsEnabled || IsTranslate)
                    return new List<DictionarySuggestion>();
                // Four is passed straight to the engine; the confidence snapshot may be null, in
                // which case no score filtering applies.
                return DictionaryCorrections.FindSpellingSuggestions(
                    text, Entries, GetPrefs().Ignored, 4, WordConfidenceSnapshot());
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[DICT-FIX] Suggestions failed", ex, clsHelper.MessageDisplayLevel.Warning);
                return new List<DictionarySuggestion>();
            }
        }

        // Invalidated at custom-word edits, login, and sign-out.
        public static void ClearWordConfidence()
        {
            // Null, not empty, so suggestions see "no scores" and fall back to asking about every
            // name.
            lock (_scoresLock) { _scores = null; }
        }

        // Immutable view of the scores at one decision point.
        public static IReadOnlyDictionary<string, double> WordConfidenceSnapshot()
        {
            // Copied under the lock so callers can read it while AddWordConfidence writes.
            lock (_scoresLock)
                return _scores == null
                    ? null
                    : new Dictionary<string, double>(_scores, StringComparer.Ordinal);
        }

        // Scores arrive only on the final transcript, which Translate mode never
        // requests, and are absent from successful no-speech results. Score under
        // 0.5 marks the word unrecognized; lowest score per word wins.
        private static Dictionary<string, double> _scores;
        private static readonly object _scoresLock = new();

        public static void AddWordConfidence(JsonElement root)
        {
            try
            {
                if (root.ValueKind != JsonValueKind.Object) return;
                if (!root.TryGetProperty("word_confidence", out var scores)
                    && !(root.TryGetProperty("data", out var data)
                        && data.ValueKind == JsonValueKind.Object
                        && data.TryGetProperty("word_confidence", out scores)))
                {
                    // No field: fails safe, every name comparison is asked.
                    ExceptionLogger.Log("[DICT-CONF] transcript has no word_confidence; name suggestions unfiltered",
                        null, clsHelper.MessageDisplayLevel.Info);
                    return;
                }
                // A present field of the wrong shape is ignored silently, leaving earlier scores
                // in place.
                if (scores.ValueKind != JsonValueKind.Array) return;

                lock (_scoresLock)
                {
                    ExceptionLogger.Log($"[DICT-CONF] received {scores.GetArrayLength()} word score(s)",
                        null, clsHelper.MessageDisplayLevel.Info);
                    // Scores accumulate across transcripts until ClearWordConfidence runs.
                    _scores ??= new Dictionary<string, double>(StringComparer.Ordinal);
                    foreach (var item in scores.EnumerateArray())
                    {
                        if (item.ValueKind != JsonValueKind.Object
                            || !item.TryGetProperty("word", out var w) || w.ValueKind != JsonValueKind.String
                            || !item.TryGetProperty("confidence", out var c) || c.ValueKind != JsonValueKind.Number
                            || !c.TryGetDouble(out var score)) continue;
                        // Words whose key is empty after normalising cannot be matched later, so
                        // they are dropped.
                        var key = DictionaryCorrections.ConfidenceKey(w.GetString());
                        if (key.Length == 0) continue;
                        // A word heard twice keeps its worse score, e.g. 0.9 then 0.4 stores 0.4,
                        // so one doubtful hearing is enough to count.
                        _scores[key] = _scores.TryGetValue(key, out var have) ? Math.Min(have, score) : score;
                    }
                }
            }
            catch (Exception ex)
            {
                // Skipping the filter keeps the pre-filter behaviour.
                ExceptionLogger.Log("[DICT-FIX] word_confidence unreadable; asking as before", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        // Best-effort refresh for the hint and engine.
        public static void RefreshInBackground()
        {
            // Without a token the request could not succeed, so no attempt is recorded.
            if (string.IsNullOrWhiteSpace(clsHelper.defaultJWTToken)) return;
            _ = RefreshAsync();
        }

        // Per-word state is fetched as words are added; a list older than
        // StaleAfter catches changes made elsewhere. An attempt still in flight
        // is reused, and any attempt waits a minute before the next one.
        private static void RefreshInBackgroundIfStale()
        {
            // Checked before staleness: even an unloaded list waits out the minute after a failed
            // attempt.
            if (DateTime.UtcNow - _lastAttemptAt < TimeSpan.FromMinutes(1)) return;
            if (!IsLoaded || DateTime.UtcNow - _loadedAt > StaleAfter)
                RefreshInBackground();
        }

        public static Task<bool> RefreshAsync()
        {
            lock (_refreshLock)
            {
                // A second caller joins the running fetch instead of starting a parallel one.
                if (_refreshTask != null && !_refreshTask.IsCompleted)
                    return _refreshTask;
                // Set inside the lock together with the task so the one-minute gate and the
                // in-flight task agree.
                _lastAttemptAt = DateTime.UtcNow;
                _refreshTask = RefreshCoreAsync();
                return _refreshTask;
            }
        }
        private static Task<bool> _refreshTask;

        private static async Task<bool> RefreshCoreAsync()
        {
            // Returns control to RefreshAsync before any work, so its lock is released promptly.
            await Task.Yield();
            try
            {
                // Version and user are captured before the request; comparing afterwards detects
                // writes or account switches during it.
                var version = Volatile.Read(ref _version);
                int user = clsHelper.defaultUserId;
                var list = await APIHelper.DictionaryWordsAsync(HttpMethod.Get, "DictionaryWords/List", null);
                // A local edit or sign-out landed after the request: discard it.
                if (list == null || version != Volatile.Read(ref _version) || user != clsHelper.defaultUserId)
                    return false;
                // Flat words are replaced only when the server has words, or when login had none
                // to lose.
                Apply(list, list.Count > 0 || FlatWords().Count == 0);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[DICT-STORE] Refresh failed; keeping the last dictionary", ex, clsHelper.MessageDisplayLevel.Warning);
                return false;
            }
        }

        private static void Apply(List<DictionaryApiEntry> list, bool updateFlatWords)
        {
            var entries = list
                .Where(e => !string.IsNullOrWhiteSpace(e.dictionaryWord))
                .Select(e => new DictionaryEntry(
                    e.dictionaryWord.Trim(),
                    e.misspellings ?? (IReadOnlyList<string>)Array.Empty<string>()))
                .ToList();

            // Uses the current user; RefreshCoreAsync has already confirmed it did not change.
            _loadedForUser = clsHelper.defaultUserId;
            _loadedAt = DateTime.UtcNow;
            // Loaded includes empty: a user who deleted their last word earns none back.
            _entries = entries;

            // The flat words feed the speech hint, so they follow the API list too.
            // Login already received that list with the account, so an empty answer
            // while those words remain must not take them away; the corrections engine
            // still waits for the loaded list before treating the user as having words.
            if (updateFlatWords)
                clsHelper.defaultSpecialWords = string.Join(",",
                    entries.Select(e => e.Word).OrderBy(w => w, StringComparer.OrdinalIgnoreCase));
            else
                ExceptionLogger.Log(
                    $"[DICT-STORE] API list is empty but login has {FlatWords().Count} word(s); keeping login words",
                    null, clsHelper.MessageDisplayLevel.Warning);

        }

        // --- API writes -----------------------------------------------------------

        // Version advances before the call, so a response that began earlier is
        // discarded rather than overwriting the newer mutation.
        private static int _version;

        private static async Task<bool> SendAsync(HttpMethod method, string route, object body)
        {
            // Incremented before awaiting so any refresh started earlier fails its version check.
            Interlocked.Increment(ref _version);
            var list = await APIHelper.DictionaryWordsAsync(method, route, body);
            // Null means the call was not confirmed; the previous list is kept.
            if (list == null) return false;
            Apply(list, true);
            return true;
        }

        // Serialises mutations across UI tasks; the last confirmed list stays on failure.
        private static async Task<bool> WriteAsync(Func<Task<bool>> write)
        {
            await _mutationLock.WaitAsync();
            try
            {
                // An unloaded list is fetched first so writes compute diffs against the account,
                // not the login words. IsLoaded is re-read because a joined refresh may have been
                // discarded yet another one loaded it.
                if (!IsLoaded && !await RefreshAsync() && !IsLoaded)
                    return false;
                return await write();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[DICT-STORE] Save failed", ex, clsHelper.MessageDisplayLevel.Warning);
                return false;
            }
            finally
            {
                // Released in finally so one failed write cannot block all later ones.
                _mutationLock.Release();
            }
        }

        // Converges the account list to exactly these words, for edits made while
        // offline or without login. Removals run before additions so the account
        // limit never shuts out a word that is about to leave.
        public static Task<bool> SyncWordsAsync(IReadOnlyCollection<string> desired) =>
            WriteAsync(async () =>
            {
                // Snapshot taken once; each SendAsync replaces _entries, and the diff stays
                // against the starting list.
                var current = _entries.Select(e => e.Word).ToList();
                // An empty target clears the account in one call instead of one delete per word.
                if (desired.Count == 0)
                    return await SendAsync(HttpMethod.Delete, "DictionaryWords/DeleteAll", null);

                // Stops at the first failure; words already removed stay removed, and the mirror
                // reflects each confirmed step.
                foreach (var word in current.Where(c => !desired.Contains(c, StringComparer.OrdinalIgnoreCase)))
                    if (!await SendAsync(HttpMethod.Delete, "DictionaryWords/DeleteWord", new { dictionaryWord = word }))
                        return false;
                foreach (var word in desired.Where(d => !current.Contains(d, StringComparer.OrdinalIgnoreCase)))
                    if (!await SendAsync(HttpMethod.Post, "DictionaryWords/AddWord", new { dictionaryWord = word }))
                        return false;
                return true;
            });

        public static Task<bool> AddWordAsync(string word) =>
            WriteAsync(() => SendAsync(HttpMethod.Post, "DictionaryWords/AddWord", new { dictionaryWord = word.Trim() }));

        public static Task<bool> SetMisspellingsAsync(string word, IEnumerable<string> misspellings) =>
            WriteAsync(() => SendAsync(HttpMethod.Patch, "DictionaryWords/UpdateWord",
                new { dictionaryWord = word, misspellings = misspellings.ToArray() }));

        // Returns only a confirmed outcome; anything unconfirmed leaves the mirrored
        // word and its misspelling list unchanged, so the caller can withdraw only its
        // own optimistic alias.
        // A misspelling is one alias of its word, so a spelling claimed by another
        // word moves with it: it is taken off any other word first, then the correct
        // word is made to exist, then gains the alias. A spelling that is itself a
        // dictionary word is never moved.
        public static Task<bool> AddMisspellingAsync(string word, string misspelling) =>
            WriteAsync(async () =>
            {
                // Runs of whitespace collapse to one space, so "new  york" and "new york" are one
                // alias.
                var spelling = Regex.Replace(misspelling.Trim(), "\\s+", " ");
                var spellingKey = DictionaryCorrections.NormalizeKey(spelling);
                var wordKey = DictionaryCorrections.NormalizeKey(word);
                // An empty alias or one equal to its own word would make a correction that changes
                // nothing.
                if (spellingKey.Length == 0 || spellingKey == wordKey)
                    return false;
                // Turning one dictionary word into another's misspelling would rewrite correct
                // dictation.
                if (_entries.Any(e => DictionaryCorrections.NormalizeKey(e.Word) == spellingKey))
                    return false;

                // ToList freezes the set, since each SendAsync replaces _entries during the loop.
                foreach (var other in _entries.Where(e =>
                             DictionaryCorrections.NormalizeKey(e.Word) != wordKey
                             && e.HeardAs.Any(s => DictionaryCorrections.NormalizeKey(s) == spellingKey)).ToList())
                {
                    if (!await SendAsync(HttpMethod.Patch, "DictionaryWords/UpdateWord",
                            new { dictionaryWord = other.Word, misspellings =
                                other.HeardAs.Where(s => DictionaryCorrections.NormalizeKey(s) != spellingKey).ToArray() }))
                        return false;
                }

                // Looked up again after the removals, whose responses replaced the list.
                var entry = _entries.FirstOrDefault(e => DictionaryCorrections.NormalizeKey(e.Word) == wordKey);
                if (entry == null && !await SendAsync(
                        HttpMethod.Post, "DictionaryWords/AddWord", new { dictionaryWord = word.Trim() }))
                    return false;

                // Re-read from the list the AddWord response installed; a server that did not keep
                // the word ends with false.
                entry = _entries.FirstOrDefault(e => DictionaryCorrections.NormalizeKey(e.Word) == wordKey);
                if (entry == null)
                    return false;
                // Already present counts as success, so repeating the action sends nothing.
                if (entry.HeardAs.Any(s => DictionaryCorrections.NormalizeKey(s) == spellingKey))
                    return true;
                return await SendAsync(HttpMethod.Patch, "DictionaryWords/UpdateWord",
                    new { dictionaryWord = entry.Word, misspellings = entry.HeardAs.Append(spelling).ToArray() });
            });

        // --- Local per-user state: the two options the API does not offer ----------

        private sealed class Prefs
        {
            public List<string> Exceptions { get; set; } = new List<string>();
            public List<string> Ignored { get; set; } = new List<string>();
        }

        private static readonly object _prefsLock = new object();
        private static int _prefsForUser = -1;
        private static Prefs _prefs = new Prefs();

        public static void AddException(string from, string to)
        {
            UpdatePrefs(p =>
            {
                // Keyed by sound, so a spelling that differs only in case shares
                // the exception instead of leaking as a second entry.
                var key = DictionaryCorrections.SoundAlikeExceptionKey(from, to);
                // Duplicates are skipped so repeated choices do not grow the file.
                if (!p.Exceptions.Contains(key)) p.Exceptions.Add(key);
            });
        }

        public static void AddIgnored(string word)
        {
            UpdatePrefs(p =>
            {
                var key = DictionaryCorrections.NormalizeKey(word);
                if (!p.Ignored.Contains(key)) p.Ignored.Add(key);
            });
        }

        private static string PrefsPath(int user) => Path.Combine(clsHelper.AppFolderPath, $"dictionary_prefs_{user}.json");

        private static Prefs GetPrefs()
        {
            lock (_prefsLock)
            {
                LoadPrefsIfNeeded();
                // Copies, so callers can use them outside the lock.
                return new Prefs { Exceptions = new List<string>(_prefs.Exceptions), Ignored = new List<string>(_prefs.Ignored) };
            }
        }

        private static void LoadPrefsIfNeeded()
        {
            // Prefs are cached for one user; a login switch reloads the matching file.
            if (_prefsForUser == clsHelper.defaultUserId) return;
            _prefsForUser = clsHelper.defaultUserId;
            // Reset before reading so a failed read leaves an empty set, never the previous user's
            // choices.
            _prefs = new Prefs();
            try
            {
                var path = PrefsPath(clsHelper.defaultUserId);
                if (File.Exists(path))
                    _prefs = JsonSerializer.Deserialize<Prefs>(File.ReadAllText(path)) ?? new Prefs();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[DICT-STORE] Prefs unreadable; starting empty", ex, clsHelper.MessageDisplayLevel.Warning);
            }
        }

        private static void UpdatePrefs(Action<Prefs> change)
        {
            lock (_prefsLock)
            {
                LoadPrefsIfNeeded();
                change(_prefs);
                try
                {
                    var path = PrefsPath(clsHelper.defaultUserId);
                    var tmp = path + ".tmp";
                    File.WriteAllText(tmp, JsonSerializer.Serialize(_prefs));
                    // Writing a temp file then renaming over the target means a crash leaves
                    // either the old or the new file whole.
                    File.Move(tmp, path, overwrite: true); // atomic: no torn file
                }
                catch (Exception ex)
                {
                    ExceptionLogger.Log("[DICT-STORE] Prefs not saved", ex, clsHelper.MessageDisplayLevel.Warning);
                }
            }
        }
    }
}
