/*
 * Positional records hold dictionary words with their heard-as variants, the changes applied to a
 * text, suggestions with an optional confidence, and the resulting text.
 */
using System.Collections.Generic;

namespace FendaNo.Helper;

public sealed record DictionaryEntry(string Word, IReadOnlyList<string> HeardAs);

public sealed record DictionaryChange(
    string From,
    string To,
    string Kind);

public sealed record DictionarySuggestion(
    string Type,
    string Word,
    string Suggestion,
    double? Confidence = null);

public sealed record DictionaryResult(
    string Text,
    IReadOnlyList<DictionaryChange> Changes);
