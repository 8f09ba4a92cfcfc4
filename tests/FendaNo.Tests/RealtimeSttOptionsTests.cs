using FendaNo.Helper;
using Xunit;

namespace FendaNo.Tests;

// The realtime options as readConfig normalises what config.ini holds.
public class RealtimeSttOptionsTests
{
    [Fact]
    public void StoredOptionsReadBackAsAValidOne()
    {
        Assert.Equal(16000, RealtimeSttOptions.NormalizeSampleRate(16000));
        // A rate outside the supported set becomes 24000, not the nearest supported rate.
        Assert.Equal(24000, RealtimeSttOptions.NormalizeSampleRate(44100));
        // Chunk length is clamped to 10..3000 ms.
        Assert.Equal(10, RealtimeSttOptions.ClampChunkDurationMs(5));
        Assert.Equal(3000, RealtimeSttOptions.ClampChunkDurationMs(5000));
        Assert.Equal("far_field", RealtimeSttOptions.NormalizeNoiseReduction("far_field"));
        // Matching is case-sensitive, so a mixed-case value falls back to "disabled".
        Assert.Equal("disabled", RealtimeSttOptions.NormalizeNoiseReduction("Near_Field"));
        Assert.Equal("disabled", RealtimeSttOptions.NormalizeNoiseReduction(null));
        Assert.Equal("manual", RealtimeSttOptions.NormalizePromptMode("manual"));
        // Any unknown mode becomes "dynamic".
        Assert.Equal("dynamic", RealtimeSttOptions.NormalizePromptMode("custom"));
        Assert.Equal("en-CA", RealtimeSttOptions.NormalizeSpelling("en-CA"));
        // Only full tags such as "en-CA" are kept; a bare country code becomes "auto".
        Assert.Equal("auto", RealtimeSttOptions.NormalizeSpelling("US"));
        Assert.Equal("auto", RealtimeSttOptions.NormalizeSpelling(null));
    }

    [Fact]
    public void ACountryPicksItsSpellingAndAnythingElseUkSpelling()
    {
        // The country code is trimmed and case-folded before lookup.
        Assert.Equal("en-CA", RealtimeSttOptions.SpellingForCountry(RealtimeSttOptions.NormalizeCountry(" ca ")));
        Assert.Equal("en-US", RealtimeSttOptions.SpellingForCountry(RealtimeSttOptions.NormalizeCountry("PR")));
        Assert.Equal("en-GB", RealtimeSttOptions.SpellingForCountry(RealtimeSttOptions.NormalizeCountry("DE")));
        // Only two-letter alphabetic codes are accepted; "USA" and "U1" give null.
        Assert.Null(RealtimeSttOptions.NormalizeCountry("USA"));
        Assert.Null(RealtimeSttOptions.NormalizeCountry("U1"));
        // No country, or any unlisted one, gets UK spelling.
        Assert.Equal("en-GB", RealtimeSttOptions.SpellingForCountry(null));
        Assert.Contains("Australian English", RealtimeSttOptions.EnglishSpellingPrompt("en-AU"));
        Assert.Contains("UK English", RealtimeSttOptions.EnglishSpellingPrompt("xx"));
    }
}

// The log viewer's raw-vs-processed section colours the words of these diffs.
public class RealtimeSettingsLogDiffTests
{
    [Fact]
    public void WordsMatchIgnoringCaseAndPunctuationAndDeletionsComeFirst()
    {
        // Side 0 is in both texts, 1 only in the first, 2 only in the second. "Hello," matches
        // "hello" and keeps the first text's form.
        var diff = RealtimeSettingsLog.DiffWords("Hello, world", "hello there world");
        Assert.Equal(new[] { ("Hello,", 0), ("there", 2), ("world", 0) }, diff.Select(t => (t.Word, t.Side)));

        var tie = RealtimeSettingsLog.DiffWords("a b", "a c");
        // When a word is replaced, the deletion is listed before the insertion.
        Assert.Equal(new[] { ("a", 0), ("b", 1), ("c", 2) }, tie.Select(t => (t.Word, t.Side)));
    }
}
