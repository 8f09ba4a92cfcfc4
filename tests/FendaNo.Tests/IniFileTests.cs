using Xunit;

namespace FendaNo.Tests;

// config.ini as clsHelper writes it at first start (writeConfig) and reads it back (readConfig).
public class IniFileTests
{
    /// <summary>
    /// The directory is new and not created here; the first test relies on Flush to create it.
    /// </summary>
    static string NewConfigPath() =>
        Path.Combine(Path.GetTempPath(), $"fendano-{Guid.NewGuid():N}", "config.ini");

    [Fact]
    public void FirstStartConfigReadsBackWithItsTypesAndDefaults()
    {
        var path = NewConfigPath();
        var written = new INIFile(path);
        written.SetValue("UserLogin", "UserToken", "");
        written.SetValue("OtherSettings", "PlaySound", true);
        written.SetValue("OtherSettings", "AudioVolume", 25);
        written.SetValue("HotKeys", "QuickRecording_Mods", "6");
        written.Flush();

        var ini = new INIFile(path);
        Assert.True(Convert.ToBoolean(ini.GetValue("OtherSettings", "PlaySound", false)));
        Assert.Equal(25, Convert.ToInt32(ini.GetValue("OtherSettings", "AudioVolume", 0)));
        // A stored empty string reads back as empty, not as the default.
        Assert.Equal("", ini.GetValue("UserLogin", "UserToken", "unset"));
        // A missing key returns the caller's default, here -1.
        Assert.Equal(-1, ini.GetValue("OtherSettings", "DefaultAudioDevice", -1));
        Assert.Equal("6", ini.GetValue("HotKeys", "QuickRecording_Mods", (string)null));
        // A missing key with a null default reads back as null.
        Assert.Null(ini.GetValue("HotKeys", "QuickRecording_Key", (string)null));
    }

    [Fact]
    public void HandEditedValuesKeepTheirEqualsSignsAndBadNumbersFallBack()
    {
        var path = NewConfigPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, new[]
        {
            "; edited by hand",
            "[OtherSettings]",
            "AudioVolume = loud",
            "[userlogin]",
            "UserImage=iVBORw0KGgo=",
            "UserName = Ann Lee ",
        });

        var ini = new INIFile(path);
        // "loud" is not a number, so the default 25 comes back.
        Assert.Equal(25, ini.GetValue("OtherSettings", "AudioVolume", 25));
        // Section names match ignoring case, and only the first '=' splits the line, so base64
        // padding survives.
        Assert.Equal("iVBORw0KGgo=", ini.GetValue("UserLogin", "UserImage", ""));
        // Spaces around the key and the value are trimmed.
        Assert.Equal("Ann Lee", ini.GetValue("UserLogin", "UserName", ""));
    }

    [Fact]
    public void AWriterOpenedEarlierKeepsWhatAnotherWriterSavedMeanwhile()
    {
        // frmLogin opens config.ini before sign-in; the sign-in saves the profile through its own
        // INIFile; then frmLogin saves the tokens.
        var path = NewConfigPath();
        // This writer takes its snapshot before the other writer's save.
        var login = new INIFile(path);

        var profile = new INIFile(path);
        profile.SetValue("UserLogin", "UserAuth", "g-123");
        profile.Flush();

        login.SetValue("UserLogin", "UserToken", "jwt");
        // Flush has to merge with the file on disk; writing the stale snapshot back would lose
        // UserAuth.
        login.Flush();

        var ini = new INIFile(path);
        Assert.Equal("g-123", ini.GetValue("UserLogin", "UserAuth", ""));
        Assert.Equal("jwt", ini.GetValue("UserLogin", "UserToken", ""));
        // After its own Flush, the earlier writer also sees the other writer's key.
        Assert.Equal("g-123", login.GetValue("UserLogin", "UserAuth", ""));
    }
}
