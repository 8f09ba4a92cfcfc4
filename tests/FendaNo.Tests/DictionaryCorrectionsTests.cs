using FendaNo.Helper;
using Xunit;

namespace FendaNo.Tests;

public class DictionaryCorrectionsTests
{
    /// <summary>
    /// Builds an entry from the dictionary word and the spellings it may be heard as.
    /// </summary>
    static DictionaryEntry Entry(string word, params string[] heardAs) => new(word, heardAs);

    [Fact]
    public void HeardAsSpellingBecomesItsDictionaryWord()
    {
        var result = DictionaryCorrections.EnforceDictionary("please ask fenda no about it",
            new[] { Entry("FendaNo", "fenda no") });

        Assert.Equal("please ask FendaNo about it", result.Text);
        Assert.Equal("rule", Assert.Single(result.Changes).Kind);
    }

    [Fact]
    public void HeardAsSpellingIsNotRewrittenInsideAContraction()
    {
        // "can" sits inside "can't", so it must not be treated as a whole word there.
        var result = DictionaryCorrections.EnforceDictionary("I can't go", new[] { Entry("Kan", "can") });

        Assert.Equal("I can't go", result.Text);
        Assert.Empty(result.Changes);
    }

    [Theory]
    [InlineData("I asked chat-gpt today")]
    [InlineData("I asked chat g p t today")]
    public void MultiPartWordIsWrittenInItsDictionaryShape(string heard)
    {
        // With no heard-as spellings, the hyphenated and spaced-letter forms still collapse to the
        // dictionary word, and this counts as one "format" change.
        var result = DictionaryCorrections.EnforceDictionary(heard, new[] { Entry("ChatGPT") });

        Assert.Equal("I asked ChatGPT today", result.Text);
        Assert.Equal("format", Assert.Single(result.Changes).Kind);
    }

    [Fact]
    public void CapitalizedSoundAlikeMidSentenceIsReplacedKeepingThePossessive()
    {
        // The trailing 's is kept, and the change records the bare word "Jonn", not "Jonn's".
        var result = DictionaryCorrections.EnforceDictionary("I met Jonn's brother", new[] { Entry("John") });

        Assert.Equal("I met John's brother", result.Text);
        Assert.Equal(new DictionaryChange("Jonn", "John", "sound"), Assert.Single(result.Changes));
    }

    [Fact]
    public void SoundAlikeIsLeftAloneAtSentenceStartWhenAmbiguousOrWhenExcepted()
    {
        var john = new[] { Entry("John") };

        // At a sentence start a capital letter says nothing about a name, so the word is left
        // alone.
        Assert.Equal("Jonn came.", DictionaryCorrections.EnforceDictionary("Jonn came.", john).Text);
        // Two entries sound like "Jonn", so neither is picked.
        Assert.Equal("I met Jonn", DictionaryCorrections.EnforceDictionary("I met Jonn",
            new[] { Entry("John"), Entry("Joan") }).Text);
        // An exception key for this word-and-target pair stops the replacement even though it
        // would otherwise apply.
        Assert.Equal("I met Jonn", DictionaryCorrections.EnforceDictionary("I met Jonn", john,
            new[] { DictionaryCorrections.SoundAlikeExceptionKey("Jonn", "John") }).Text);
    }

    [Fact]
    public void WordThatMatchesNothingStays()
    {
        var result = DictionaryCorrections.EnforceDictionary("I met Peter at the station",
            new[] { Entry("John", "jon"), Entry("ChatGPT") });

        Assert.Equal("I met Peter at the station", result.Text);
        Assert.Empty(result.Changes);
    }

    [Fact]
    public void SuggestionsOfferNearWordsAndUnknownNamesButNotSureOnes()
    {
        var suggestions = DictionaryCorrections.FindSpellingSuggestions(
            "Then I called Jonn and met Anna Kowalsky there", new[] { Entry("John") });

        Assert.Contains(suggestions, s => s.Type == "near" && s.Word == "Jonn" && s.Suggestion == "John");
        // "Anna Kowalsky" is one two-word name suggestion, not two single words.
        Assert.Contains(suggestions, s => s.Type == "name" && s.Word == "Anna Kowalsky");

        // Confidence is keyed by the lowercased word; at 0.9 "Anna" counts as sure and gets no
        // suggestion.
        var sure = DictionaryCorrections.FindSpellingSuggestions("I met Anna there", null,
            confidence: new Dictionary<string, double> { ["anna"] = 0.9 });
        Assert.Empty(sure);
    }

    [Fact]
    public void ReplaceWordIsWholeWordAndCaseInsensitive()
    {
        // The search word "Cube" matches the lowercase "cube" in the text.
        Assert.Equal("Kubernetes and kubectl", DictionaryCorrections.ReplaceWord("cube and kubectl", "Cube", "Kubernetes"));
    }
}
