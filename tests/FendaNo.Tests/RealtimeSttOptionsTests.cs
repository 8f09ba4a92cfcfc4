using FendaNo.Helper;
using Xunit;

namespace FendaNo.Tests;

// The Audio Processing page of the settings window checks its radio buttons by these normalised
// values (CheckByTag) and saves what its handlers normalise from the button tags.
public class RealtimeSttOptionsTests
{
    [Fact]
    public void SampleRateOutsideTheFourSupportedFallsBackTo24k()
    {
        Assert.Equal(48000, RealtimeSttOptions.NormalizeSampleRate(48000));
        // An unparsable tag reaches the normaliser as 0.
        Assert.Equal(24000, RealtimeSttOptions.NormalizeSampleRate(0));
        Assert.Equal(24000, RealtimeSttOptions.NormalizeSampleRate(44100));
    }

    [Fact]
    public void ChunkDurationIsClampedToTenAndThreeThousandMs()
    {
        Assert.Equal(10, RealtimeSttOptions.ClampChunkDurationMs(5));
        Assert.Equal(3000, RealtimeSttOptions.ClampChunkDurationMs(5000));
        Assert.Equal(40, RealtimeSttOptions.ClampChunkDurationMs(40));
    }

    [Fact]
    public void UnknownTagsFallBackToTheDefaultOption()
    {
        Assert.Equal("near_field", RealtimeSttOptions.NormalizeNoiseReduction("near_field"));
        Assert.Equal("disabled", RealtimeSttOptions.NormalizeNoiseReduction("Near_Field"));
        Assert.Equal("manual", RealtimeSttOptions.NormalizePromptMode("manual"));
        Assert.Equal("dynamic", RealtimeSttOptions.NormalizePromptMode(null));
        Assert.Equal("en-AU", RealtimeSttOptions.NormalizeSpelling("en-AU"));
        Assert.Equal("auto", RealtimeSttOptions.NormalizeSpelling("en-NZ"));
    }

    [Fact]
    public void CountryDecidesTheSpellingAndUnknownCountriesGetUkEnglish()
    {
        Assert.Equal("CA", RealtimeSttOptions.NormalizeCountry(" ca "));
        Assert.Null(RealtimeSttOptions.NormalizeCountry("USA"));
        Assert.Null(RealtimeSttOptions.NormalizeCountry("C1"));
        Assert.Equal("en-CA", RealtimeSttOptions.SpellingForCountry("CA"));
        Assert.Equal("en-US", RealtimeSttOptions.SpellingForCountry("PH"));
        Assert.Equal("en-GB", RealtimeSttOptions.SpellingForCountry(null));
        Assert.Equal("UK English", RealtimeSttOptions.SpellingLabel(null));
        Assert.Contains("Australian English", RealtimeSttOptions.EnglishSpellingPrompt("en-AU"));
    }
}

// The log viewer's raw-vs-processed section colours the words of these diffs.
public class RealtimeSettingsLogDiffTests
{
    [Fact]
    public void WordsMatchIgnoringCaseAndPunctuationAndDeletionsComeFirst()
    {
        var diff = RealtimeSettingsLog.DiffWords("Hello, world", "hello there world");
        Assert.Equal(new[] { ("Hello,", 0), ("there", 2), ("world", 0) }, diff.Select(t => (t.Word, t.Side)));

        var tie = RealtimeSettingsLog.DiffWords("a b", "a c");
        Assert.Equal(new[] { ("a", 0), ("b", 1), ("c", 2) }, tie.Select(t => (t.Word, t.Side)));
    }
}
