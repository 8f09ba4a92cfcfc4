using System.Reflection;
using FendaNo.Helper;
using Xunit;

namespace FendaNo.Tests;

// The update file as UpdateChecker.IsUpdateAvailableAsync parses it after downloading it.
public class UpdateFileTests
{
    /// <summary>
    /// ParseUpdateFile is private static and stores its results in UpdateChecker's static
    /// properties, so each assertion reads what the last Parse call left.
    /// </summary>
    static void Parse(string content)
    {
        try
        {
            typeof(UpdateChecker).GetMethod("ParseUpdateFile", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { content });
        }
        catch (TargetInvocationException ex)
        {
            // Unwrapping lets tests see the parser's own exception instead of
            // TargetInvocationException.
            throw ex.InnerException;
        }
    }

    [Fact]
    public void EveryFieldOfTheUpdateFileIsRead()
    {
        // CRLF line endings here, LF only in the next test; both must parse.
        Parse("Version=2.1.0.0\r\nURL=https://updates.test/FendaNo-2.1.msi\r\nServerFileName=FendaNo-2.1.msi\r\n" +
              "Feature=Faster start\r\nFeature1=Dictionary sync\r\nBugFix=Paste fix\r\nBugFix1=Tray fix\r\nSHA256=ABC123\r\n");

        Assert.Equal(new Version(2, 1, 0, 0), UpdateChecker.LatestVersion);
        Assert.Equal("https://updates.test/FendaNo-2.1.msi", UpdateChecker.DownloadUrl);
        Assert.Equal("FendaNo-2.1.msi", UpdateChecker.ServerFileName);
        Assert.Equal("Faster start", UpdateChecker.Feature);
        Assert.Equal("Dictionary sync", UpdateChecker.Feature1);
        Assert.Equal("Paste fix", UpdateChecker.BugFix);
        Assert.Equal("Tray fix", UpdateChecker.BugFix1);
        Assert.Equal("ABC123", UpdateChecker.Sha256);
    }

    [Fact]
    public void AnEmptyFieldStaysEmptyInsteadOfTakingTheNextLine()
    {
        // "SHA256=" and "Feature=" are empty; a parser that skips to the next non-empty line would
        // read the following field's value.
        Parse("Version=2.2.0.0\nURL=https://updates.test/FendaNo.msi\nSHA256=\nServerFileName=FendaNo.msi\nFeature=\nFeature1=Notes\n");

        Assert.Equal("", UpdateChecker.Sha256);
        Assert.Equal("FendaNo.msi", UpdateChecker.ServerFileName);
        Assert.Equal("", UpdateChecker.Feature);
        Assert.Equal("Notes", UpdateChecker.Feature1);
    }

    [Fact]
    public void AFileWithoutAVersionIsRefused()
    {
        // Any ArgumentException subtype passes.
        Assert.ThrowsAny<ArgumentException>(() => Parse("URL=https://updates.test/FendaNo.msi\n"));
    }
}
