using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FendaNo.Helper;

/// <summary>
/// Automatic dictionary correction for recognized speech.
///
/// Three independent passes, applied in this order, all against the user's own words:
///
///  1. Misspelling → word. Every HEARD-AS spelling saved with a dictionary word is
///     written as that word wherever it appears as a whole word.
///  2. Format variants. A dictionary word made of several parts ("ChatGPT") found as
///     Chat g p t, chat-g-p-t or chatgpt is written in the dictionary shape.
///  3. Sound-alike. A capitalized word in the transcription is replaced when exactly one
///     single-word dictionary entry sounds like it. The exceptions list cancels a
///     replacement.
///
/// Everything works on whole words: a trailing possessive "'s" is kept.
/// </summary>
public static class DictionaryCorrections
{
    const RegexOptions Unicode = RegexOptions.CultureInvariant;
    const RegexOptions AnyCase = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    // Deliberately NOT the strict \b: letters of any script count as word characters.
    const string WordStart = @"(?<![\p{L}\p{N}_])";
    const string WordEnd = @"(?![\p{L}\p{N}_])";

    // A match directly followed by a "'t" contraction is not a dictionary word.
    const string NotContraction = @"(?!['’]t(?!\p{L}))";

    static readonly Regex WordRe = new(@"[\p{L}\p{N}][\p{L}\p{N}'’-]*", Unicode);
    static readonly Regex WhitespaceRe = new(@"\s+", Unicode);
    /// <summary>
    /// Inserts a split between a lower-case letter or digit and a following capital: "ChatGPT"
    /// becomes "Chat GPT".
    /// </summary>
    static readonly Regex CamelRe = new(@"([\p{Ll}\p{N}])(\p{Lu})", Unicode);
    static readonly Regex PartSplitRe = new(@"[\s-]+", Unicode);
    static readonly Regex PossessiveRe = new(@"['’]s$", Unicode);
    static readonly Regex HasUpperRe = new(@"\p{Lu}", Unicode);

    // Pairs of opening letters a recognizer confuses.
    static readonly string[] ConfusableStarts = { "sz", "ck", "cs", "gj", "fv", "iy", "ae", "ou", "dt", "bp" };

    // Common words that are often capitalized but are never treated as unknown names.
    static readonly HashSet<string> NotNames = new(
        ("i i'm i've i'll i'd ok okay hey hi hello yes no mr mrs ms dr sir madam " +
        "monday tuesday wednesday thursday friday saturday sunday " +
        "january february march april may june july august september october november december " +
        "ai api app pm am us uk usa uae eu ceo cto cfo hr it tv pc pdf url faq id " +
        "ios android english urdu arabic hindi french german spanish chinese " +
        "god internet google microsoft apple whatsapp email zoom").Split(' '),
        StringComparer.Ordinal);

    // ---------- shared helpers ----------

    /// <summary>The one key a transcription is graded under: the word as written,
    /// lower-cased, with a trailing possessive left to the grammar.</summary>
    public static string ConfidenceKey(string? word)
    {
        // Takes only the first word-like run, so punctuation around the word does not change the
        // key.
        var token = WordRe.Match(word ?? "").Value.ToLowerInvariant();
        return StripPossessive(token);
    }

    /// <summary>Confidence for a transcription of <paramref name="word"/>, or 0 when the
    /// recognizer never told us one.</summary>
    public static double ConfidenceOf(string? word, IReadOnlyDictionary<string, double> scores)
        => scores.TryGetValue(ConfidenceKey(word), out var best) ? best : 0;

    public static string NormalizeKey(string? value)
        => WhitespaceRe.Replace((value ?? "").Trim(), " ").ToLowerInvariant();

    /// <summary>
    /// Key used by the exceptions list to cancel one specific sound-alike replacement.
    /// </summary>
    public static string SoundAlikeExceptionKey(string? from, string? to)
        => NormalizeKey(from) + ">" + NormalizeKey(to);

    static string EscapeSpelling(string value)
        => string.Join(@"\s+", WhitespaceRe.Split(value).Select(Regex.Escape));

    /// <summary>Every HEARD-AS entry that differs from its word, longest spelling first,
    /// so "Chat G P T" wins over anything shorter it contains.</summary>
    static List<(string Heard, string Word)> BuildRules(IEnumerable<DictionaryEntry>? entries)
    {
        var rules = new List<(string Heard, string Word)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries ?? Enumerable.Empty<DictionaryEntry>())
        {
            var word = (entry?.Word ?? "").Trim();
            if (word.Length == 0 || entry?.HeardAs == null) continue;
            foreach (var heard in entry.HeardAs)
            {
                var h = WhitespaceRe.Replace((heard ?? "").Trim(), " ");
                // A spelling identical to its word would change nothing and is skipped; one
                // differing only in case is kept and rewrites the case.
                if (h.Length == 0 || h == word) continue;
                var key = NormalizeKey(h);
                // Spellings are deduplicated case- and space-insensitively; the first entry to
                // claim a spelling keeps it.
                if (seen.Add(key)) rules.Add((h, word));
            }
        }
        // Longer spellings go first in the alternation, so the regex engine tries them before any
        // shorter spelling they contain.
        return rules.OrderByDescending(r => r.Heard.Length).ToList();
    }

    // ---------- 1. the user's own corrections ----------

    /// <summary>Apply the spellings the user remembered anywhere in the text, as words.</summary>
    static DictionaryResult ApplySavedMisspellings(string input, IEnumerable<DictionaryEntry>? entries)
    {
        var rules = BuildRules(entries);
        var changes = new List<DictionaryChange>();
        if (input.Length == 0 || rules.Count == 0) return new DictionaryResult(input, changes);

        var targets = rules.ToDictionary(r => NormalizeKey(r.Heard), r => r.Word, StringComparer.Ordinal);
        var pattern = string.Join("|", rules.Select(r => EscapeSpelling(r.Heard)));
        // Spaces in a saved spelling match any run of whitespace, and a match followed by "'t" (as
        // in "can't") is not rewritten.
        var regex = new Regex(WordStart + "(?:" + pattern + ")" + WordEnd + NotContraction, AnyCase);
        var corrected = regex.Replace(input, match =>
        {
            var found = match.Value;
            // Found text is keyed the same way as the rules, so any casing or spacing of a saved
            // spelling maps back to its word; text already written as the word is left alone and
            // not reported.
            if (!targets.TryGetValue(NormalizeKey(found), out var word) || found == word) return found;
            changes.Add(new DictionaryChange(found, word, "rule"));
            return word;
        });
        return new DictionaryResult(corrected, changes);
    }

    // ---------- 2. format variants ----------

    static string[] SplitWordParts(string word)
        => PartSplitRe.Split(CamelRe.Replace(word, "$1 $2"))
            .Where(p => p.Length > 0).ToArray();

    /// <summary>Write a multi-part dictionary word the way it is written there
    /// (ChatGPT even when it came back as Chat g p t or chat-g-p-t).</summary>
    static DictionaryResult ApplyFormatVariants(string text, IEnumerable<DictionaryEntry>? entries)
    {
        var changes = new List<DictionaryChange>();
        var words = (entries ?? Enumerable.Empty<DictionaryEntry>()).Select(e => (e?.Word ?? "").Trim())
            .Where(w => w.Length > 0 && HasUpperRe.IsMatch(w) && SplitWordParts(w).Length > 1)
            .OrderByDescending(w => w.Length);

        var corrected = text;
        foreach (var word in words)
        {
            var joiner = @"[\s-]*";
            // Parts may be joined by nothing, spaces or hyphens, so "ChatGPT" matches "chatgpt",
            // "Chat GPT" and "chat-g-p-t".
            var pattern = string.Join(joiner, SplitWordParts(word).Select(p => p.All(char.IsUpper)
                ? string.Join(joiner, p.Select(c => Regex.Escape(c.ToString())))
                : Regex.Escape(p)));
            var regex = new Regex(WordStart + pattern + @"(?![\p{L}\p{N}_])(?!['’]t(?!\p{L}))", AnyCase);
            corrected = regex.Replace(corrected, match =>
            {
                // An exact match needs no change and is not reported.
                if (match.Value == word) return match.Value;
                changes.Add(new DictionaryChange(match.Value, word, "format"));
                return word;
            });
        }
        return new DictionaryResult(corrected, changes);
    }

    // ---------- 3. sound-alike ----------

    static string StripPossessive(string word) => PossessiveRe.Replace(word, "");
    static bool StartsUpper(string word) => word.Length > 0 && char.GetUnicodeCategory(word[0]) == UnicodeCategory.UppercaseLetter;

    static bool IsSentenceStart(string text, int offset)
    {
        var i = offset - 1;
        while (i >= 0 && char.IsWhiteSpace(text[i])) i--;
        // Start of text or a preceding ., !, ?, colon or newline counts as a sentence start, where
        // capitalization tells nothing about a name.
        return i < 0 || ".!?:\n".IndexOf(text[i]) >= 0;
    }

    static int Levenshtein(string a, string b)
    {
        var row = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) row[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            var diagonal = row[0];
            row[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var above = row[j];
                // Classic single-row Levenshtein: diagonal holds the previous row's value at j-1
                // before it is overwritten. Example: "kitten" vs "sitting" gives 3.
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                diagonal = above;
            }
        }
        return row[b.Length];
    }

    static int SoundCode(char c) => c switch
    {
        'b' or 'f' or 'p' or 'v' => 1,
        'c' or 'g' or 'j' or 'k' or 'q' or 's' or 'x' or 'z' => 2,
        'd' or 't' => 3,
        'l' => 4,
        'm' or 'n' => 5,
        'r' => 6,
        _ => 0 // vowels, h, w, y
    };

    /// <summary>Consonant skeleton after the first letter: vowels are dropped and look-alike consonants fold together.</summary>
    static string SoundSkeleton(string word)
    {
        // Only ASCII a–z survive, so a word in another script yields an empty skeleton and two
        // such words always compare equal on skeleton alone.
        var letters = new string(word.ToLowerInvariant().Where(c => c is >= 'a' and <= 'z').ToArray());
        if (letters.Length == 0) return "";
        var sb = new StringBuilder();
        var previous = SoundCode(letters[0]);
        foreach (var c in letters.Skip(1))
        {
            var code = SoundCode(c);
            // Zero codes are dropped and a code equal to the previous one is not repeated.
            // Example: "Smith" gives "53", "Smyth" also "53".
            if (code != 0 && code != previous) sb.Append(code);
            // Like Soundex, h and w do not separate equal codes, so "Ashcroft" folds the s and c
            // into one 2; a vowel does reset previous, so a repeated code after a vowel is
            // appended again.
            if (c is not ('h' or 'w')) previous = code;
        }
        return sb.ToString();
    }

    /// <summary>Strict match for automatic replacement: same or confusable opening letter,
    /// same sound skeleton and a small edit distance.</summary>
    static bool IsAutoFixMatch(string heard, string word)
    {
        var a = heard.ToLowerInvariant();
        var b = word.ToLowerInvariant();
        // Words shorter than four letters are never auto-replaced; identical words (ignoring case)
        // are not a fix.
        if (a == b || Math.Min(a.Length, b.Length) < 4) return false;
        var sameOpening = a[0] == b[0]
            || ConfusableStarts.Any(p => p.IndexOf(a[0]) >= 0 && p.IndexOf(b[0]) >= 0);
        if (!sameOpening) return false;
        // Edit budget: 2 when the longer word has five or more letters, else 1. Example: "Jonn" vs
        // "John" (length 4) allows 1.
        var allowed = Math.Max(a.Length, b.Length) >= 5 ? 2 : 1;
        return SoundSkeleton(a) == SoundSkeleton(b) && Levenshtein(a, b) <= allowed;
    }

    /// <summary>Generous match for SUGGESTIONS: the user decides, so err toward offering.</summary>
    static bool SoundsAlike(string heard, string word)
    {
        var a = heard.ToLowerInvariant();
        var b = word.ToLowerInvariant();
        if (a == b || Math.Min(a.Length, b.Length) < 3) return false;
        var distance = Levenshtein(a, b);
        var allowed = Math.Max(a.Length, b.Length) >= 5 ? 2 : 1;
        // One edit beyond the budget is still considered, so suggestions reach further than
        // automatic fixes.
        if (distance > allowed + 1) return false;
        var sameSkeleton = SoundSkeleton(a) == SoundSkeleton(b);
        // Within budget needs a matching skeleton or first letter; one edit over budget needs
        // both.
        return distance <= allowed && (sameSkeleton || a[0] == b[0])
            || (distance == allowed + 1 && sameSkeleton && a[0] == b[0]);
    }

    static List<string> DictWords(IEnumerable<DictionaryEntry>? entries)
        => (entries ?? Enumerable.Empty<DictionaryEntry>())
            .Select(e => (e?.Word ?? "").Trim()).Where(w => w.Length > 0).ToList();

    static HashSet<string> DictTokens(IEnumerable<string> words)
        => new(words.SelectMany(w => WordRe.Matches(w).Select(m => m.Value.ToLowerInvariant())), StringComparer.Ordinal);

    /// <summary>Replace a capitalized transcribed word when exactly one single-word dictionary
    /// entry sounds like it. Emitted as "sound" changes; a matching exceptions-list entry
    /// keeps the word as it was.</summary>
    static DictionaryResult ApplySoundAlike(string text, IEnumerable<DictionaryEntry>? entries,
        IEnumerable<string>? exceptions)
    {
        var changes = new List<DictionaryChange>();
        var blocked = new HashSet<string>((exceptions ?? Enumerable.Empty<string>()).Select(NormalizeKey), StringComparer.Ordinal);
        var words = DictWords(entries);
        var dictTokens = DictTokens(words);
        // Entries holding whitespace are never sound-alike targets.
        var singles = words.Where(w => !WhitespaceRe.IsMatch(w)).ToList();
        if (singles.Count == 0) return new DictionaryResult(text, changes);

        var corrected = WordRe.Replace(text, match =>
        {
            var token = StripPossessive(match.Value);
            var key = token.ToLowerInvariant();
            // Only mid-sentence capitalized words that are neither part of a dictionary word nor a
            // common capitalized word are candidates.
            if (IsSentenceStart(text, match.Index) || !StartsUpper(token) || dictTokens.Contains(key) || NotNames.Contains(key))
                return match.Value;
            var candidates = singles.Where(w => IsAutoFixMatch(token, w)).ToList();
            // Zero or several sound-alike entries leave the word alone, so an ambiguous hearing is
            // never guessed.
            if (candidates.Count != 1) return match.Value;
            var word = candidates[0];
            // Exception keys have the form "heard>word", both lower-cased, matching
            // SoundAlikeExceptionKey.
            if (blocked.Contains(key + ">" + word.ToLowerInvariant())) return match.Value;
            changes.Add(new DictionaryChange(token, word, "sound"));
            // Re-attaches whatever followed the stripped possessive, so "Jonn's" becomes "John's".
            return word + match.Value[token.Length..];
        });
        return new DictionaryResult(corrected, changes);
    }

    // ---------- the main pass ----------

    public const double SureConfidence = 0.7;

    /// <summary>Normalize known words and misspellings against the saved dictionary.</summary>
    public static DictionaryResult EnforceDictionary(string? text, IEnumerable<DictionaryEntry>? entries,
        IEnumerable<string>? exceptions = null)
    {
        var input = text ?? "";
        if (input.Length == 0) return new DictionaryResult(input, Array.Empty<DictionaryChange>());

        // Entries are materialized once so all three passes see the same list even from a one-shot
        // sequence.
        List<DictionaryEntry>? list = entries != null ? entries.ToList() : null;
        // Order matters: saved misspellings first, then format variants, then sound-alike, each
        // working on the previous pass's output; changes are reported in the same order.
        var rules = ApplySavedMisspellings(input, list);
        var variants = ApplyFormatVariants(rules.Text, list);
        var sound = ApplySoundAlike(variants.Text, list, exceptions);
        return new DictionaryResult(sound.Text, rules.Changes.Concat(variants.Changes).Concat(sound.Changes).ToList());
    }

    /// <summary>Correct one recognized word everywhere, exact spelling and all.</summary>
    public static string ReplaceWord(string? text, string? from, string? to)
    {
        // Reuses the saved-misspellings pass, so the replacement is whole-word, case-insensitive
        // and skips "'t" contractions.
        var rule = new DictionaryEntry(to, new[] { from });
        return ApplySavedMisspellings(text ?? "", new[] { rule }).Text;
    }

    /// <summary>Suggestions for the checker. "near": a capitalized word that sounds like a
    /// single-word dictionary entry. "name": a run of capitalized words, not at a sentence
    /// start, holding an unknown word, not already in the dictionary and not heard with sure
    /// confidence. Ignored words and duplicates are skipped; at most <paramref name="max"/>
    /// suggestions are returned.</summary>
    public static List<DictionarySuggestion> FindSpellingSuggestions(string? text, IEnumerable<DictionaryEntry>? entries,
        IEnumerable<string>? ignored = null, int max = 4, IReadOnlyDictionary<string, double>? confidence = null)
    {
        var source = text ?? "";
        var output = new List<DictionarySuggestion>();
        if (source.Trim().Length == 0) return output;

        var ignoredKeys = new HashSet<string>((ignored ?? Enumerable.Empty<string>()).Select(NormalizeKey), StringComparer.Ordinal);

        var list = DictWords(entries);
        var dictionaryKeys = new HashSet<string>(list.Select(NormalizeKey), StringComparer.Ordinal);
        var dictTokens = DictTokens(list);
        var singles = list.Where(w => !WhitespaceRe.IsMatch(w)).ToList();

        var tokens = WordRe.Matches(source)
            .Select(m => (Raw: StripPossessive(m.Value), Start: IsSentenceStart(source, m.Index), Upper: StartsUpper(m.Value),
                          Index: m.Index, End: m.Index + m.Length))
            .ToList();

        var seen = new HashSet<string>(StringComparer.Ordinal);
        void Add(DictionarySuggestion item)
        {
            var key = NormalizeKey(item.Word);
            // Suggestions are unique by normalized word, ignored words are dropped, and nothing is
            // added once max is reached.
            if (seen.Contains(key) || ignoredKeys.Contains(key) || output.Count >= max) return;
            seen.Add(key);
            output.Add(item);
        }
        bool UncheckedName(string t) => !dictTokens.Contains(t.ToLowerInvariant()) && !NotNames.Contains(t.ToLowerInvariant());

        // capitalized words that sound like a saved dictionary word
        foreach (var tok in tokens)
        {
            var key = tok.Raw.ToLowerInvariant();
            if (!tok.Upper || dictTokens.Contains(key) || NotNames.Contains(key)) continue;
            // Takes the first sound-alike entry in dictionary order; unlike automatic fixes,
            // several matches still produce a suggestion.
            var savedAs = singles.FirstOrDefault(w => SoundsAlike(tok.Raw, w));
            if (savedAs != null) Add(new DictionarySuggestion("near", tok.Raw, savedAs, confidence != null ? ConfidenceOf(tok.Raw, confidence) : null));
        }

        // runs of capitalized words joined by single spaces that hold an unknown word;
        // skipped when a "near" suggestion already covers a word of the run or when the
        // unknown words were all heard with sure confidence
        for (var i = 0; i < tokens.Count; i++)
        {
            var tok = tokens[i];
            // A run only starts on a capitalized word that is not at a sentence start; later words
            // in the run may follow any single space.
            if (!tok.Upper || tok.Start) continue;
            var j = i;
            while (j + 1 < tokens.Count && tokens[j + 1].Upper
                   && source.Substring(tokens[j].End, tokens[j + 1].Index - tokens[j].End) == " ") j++;
            var run = tokens.GetRange(i, j - i + 1).Select(t => t.Raw).ToList();
            // Skips past the run so its words are not reconsidered as the start of another run.
            i = j;
            var candidate = string.Join(" ", run);
            if (!run.Any(UncheckedName)) continue;
            if (dictionaryKeys.Contains(NormalizeKey(candidate))) continue;
            // A name run is dropped if any of its words already produced a "near" suggestion.
            if (output.Any(s => s.Type == "near" && run.Contains(s.Word))) continue;
            // The run's score is its least confident unknown word, so one doubtful word keeps it
            // suggested.
            var confidenceScores = confidence != null ? run.Where(UncheckedName).Min(t => ConfidenceOf(t, confidence)) : (double?)null;
            // With no confidence scores the value is null and the comparison is false, so the run
            // is still suggested.
            if (confidenceScores >= SureConfidence) continue;
            Add(new DictionarySuggestion("name", candidate, null, confidenceScores));
        }
        return output;
    }
}
