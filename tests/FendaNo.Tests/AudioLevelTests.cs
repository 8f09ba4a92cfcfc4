/*
 * Tests AudioTools and SpeechLevelStats against synthetic 16 kHz, 16-bit WAV files written to the
 * temp folder. Each test builds a 440 Hz tone or silence at a known level, runs it through the
 * helper and checks the result's format, length or sample values. The tests cover blank and voice
 * detection, level statistics, trimming and per-channel noise reduction.
 */
using FendaNo.Helper;
using NAudio.Wave;
using Xunit;

namespace FendaNo.Tests;

public class AudioLevelTests
{
    /// <summary>
    /// Writes a mono sine wave whose peak is amplitude, for the given number of seconds, to a
    /// uniquely named temp file.
    /// </summary>
    static string WriteWav(float amplitude, int seconds = 1)
    {
        var path = Path.Combine(Path.GetTempPath(), $"fendano-{Guid.NewGuid():N}.wav");
        using var writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1));
        for (int i = 0; i < 16000 * seconds; i++)
            writer.WriteSample(amplitude * (float)Math.Sin(i * 2 * Math.PI * 440 / 16000));
        return path;
    }

    [Fact]
    public void SilenceIsBlankAndHoldsNoVoice()
    {
        // A peak of 0.0005 gives an RMS of about 0.00035 (0.0005/√2).
        var path = WriteWav(0.0005f);
        Assert.True(AudioTools.IsBlankAudio(path));
        Assert.False(AudioTools.ContainsHumanVoice(path));
    }

    [Fact]
    public void SpeechLevelIsNotBlankAndHoldsVoice()
    {
        // A peak of 0.2 gives an RMS of about 0.14.
        var path = WriteWav(0.2f);
        Assert.False(AudioTools.IsBlankAudio(path));
        Assert.True(AudioTools.ContainsHumanVoice(path));
    }

    [Fact]
    public void LevelStatsCountFramesAboveEachLimitCumulatively()
    {
        var stats = new SpeechLevelStats();
        // With no frames added, min and max print as zero.
        Assert.StartsWith("frames=0 minRms=0.0000 maxRms=0.0000", stats.ToString());

        stats.Add(0.0015f);
        stats.Add(0.03f);
        stats.Add(0.0001f);
        var text = stats.ToString();

        Assert.StartsWith("frames=3 minRms=0.0001 maxRms=0.0300", text);
        // Two of the three values, 0.0015 and 0.03, exceed 0.001: 2/3 prints as 66%, so the
        // percentage is truncated rather than rounded.
        Assert.Contains(">0.001=66%", text);
        Assert.Contains(">0.020=33%", text);
        Assert.Contains(">0.040=0%", text);

        stats.Reset();
        Assert.StartsWith("frames=0 ", stats.ToString());
    }

    // One second of a 440 Hz tone on the first channel, then silence; other channels stay silent.
    static string WriteToneThenSilence(int channels, int silentSeconds)
    {
        var path = Path.Combine(Path.GetTempPath(), $"fendano-{Guid.NewGuid():N}.wav");
        using var writer = new WaveFileWriter(path, new WaveFormat(16000, 16, channels));
        // Samples are interleaved, one per channel per frame; only channel 0 carries the tone, for
        // the first 16000 frames.
        for (int i = 0; i < 16000 * (1 + silentSeconds); i++)
            for (int c = 0; c < channels; c++)
                writer.WriteSample(c == 0 && i < 16000 ? 0.2f * (float)Math.Sin(i * 2 * Math.PI * 440 / 16000) : 0f);
        return path;
    }

    [Fact]
    public void PreprocessingAMonoRecordingTrimsItsTrailingSilence()
    {
        var output = AudioTools.PreprocessAudio(WriteToneThenSilence(1, 2));

        using var reader = new WaveFileReader(output);
        Assert.Equal(new WaveFormat(16000, 16, 1), reader.WaveFormat);
        // Three seconds of input should come out near one second.
        Assert.InRange(reader.TotalTime.TotalSeconds, 0.9, 1.1);
    }

    [Fact]
    public void NoiseReductionFiltersEachStereoChannelApart()
    {
        var output = AudioTools.ApplyNoiseReduction(WriteToneThenSilence(2, 0));

        using var reader = new AudioFileReader(output);
        // Length is in bytes, and each float sample takes four of them.
        var samples = new float[reader.Length / sizeof(float)];
        int read = reader.Read(samples, 0, samples.Length);
        // Even indices are channel 0, whose tone must survive; odd indices are channel 1, which
        // must stay exactly zero.
        Assert.Contains(samples.Take(read).Where((_, i) => i % 2 == 0), s => Math.Abs(s) > 0.1f);
        Assert.All(samples.Take(read).Where((_, i) => i % 2 == 1), s => Assert.Equal(0f, s));
    }
}
