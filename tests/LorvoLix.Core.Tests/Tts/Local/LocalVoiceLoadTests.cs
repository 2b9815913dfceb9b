/*
 * Loading the local voice: what a models folder that lacks a file or holds a damaged one reports,
 * which is the reason a read falls back with, and the noise the acoustic model samples from.
 */
using LorvoLix.Core.Tts.Local;
using LorvoLix.Core.Tts.Local.Synthesis;

namespace LorvoLix.Core.Tests.Tts.Local;

/// <summary>
/// Each test gets its own temporary folder, created when xUnit builds the class instance for that
/// test and deleted with everything in it on Dispose, so files written by one test never reach
/// another. Write places text files under that folder. The tests then load the voice's layout or
/// acoustic model from those files and check which unavailability reason comes back, or they check
/// the seeded Gaussian noise against its expected statistics.
/// </summary>
public sealed class LocalVoiceLoadTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("lorvolix-voice").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        // A name may hold a subfolder, such as "LocalVoice/cmudict.dict", so that folder is
        // created before writing; the ! holds because a path combined under _dir always has a
        // parent.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// The models folder is empty in both cases and only the dictionary text differs, so the reason
    /// changes with the dictionary: one with an entry gives model_missing, and one with only a
    /// comment line gives model_corrupt.
    /// </summary>
    [Theory]
    [InlineData("hello HH AH0 L OW1\n", "model_missing")]
    [InlineData(";;; no entry\n", "model_corrupt")]
    public void TheFrontEndOfAnEmptyModelsFolderIsRefusedWithItsReason(string dictionary, string reason)
    {
        var dictionaryPath = Write("LocalVoice/cmudict.dict", dictionary);
        var models = Directory.CreateDirectory(Path.Combine(_dir, "models")).FullName;

        var error = Assert.Throws<LocalVoiceUnavailableException>(() => LocalVoiceLayout.Load(models, dictionaryPath));

        Assert.Equal(reason, error.Reason);
    }

    [Fact]
    public void AnIncompleteAcousticModelNamesEverythingItLacks()
    {
        // Only vocab.json is present, so the message must name what is still lacking, vocoder.onnx
        // and the voices/ folder, and must leave out the file that exists.
        Write("vocab.json", "{}");

        var error = Assert.Throws<LocalVoiceUnavailableException>(() => new LightBlueAcousticModel(_dir));

        Assert.Equal(LocalVoiceUnavailableReason.ModelMissing, error.Reason);
        Assert.Contains("vocoder.onnx", error.Message);
        Assert.Contains("voices/", error.Message);
        Assert.DoesNotContain("vocab.json", error.Message);
    }

    [Fact]
    public void ADamagedAcousticModelFileIsReportedCorrupt()
    {
        // Every required file exists and the voices folder exists too, so nothing is missing;
        // because each file holds plain text, the failure can only come from reading the files.
        foreach (var file in LightBlueAcousticModel.RequiredFiles) Write(file, "not a model");
        Directory.CreateDirectory(Path.Combine(_dir, "voices"));

        var error = Assert.Throws<LocalVoiceUnavailableException>(() => new LightBlueAcousticModel(_dir));

        Assert.Equal(LocalVoiceUnavailableReason.ModelCorrupt, error.Reason);
    }

    [Fact]
    public void TheSamplerNoiseIsStandardNormalAndRepeatsForASeed()
    {
        // With 20,001 samples the standard error of a standard normal mean is about 1/√20001 ≈
        // 0.007, so the ±0.03 range and the 0.95–1.05 variance range leave wide margins.
        var first = new float[20_001];
        var second = new float[20_001];
        new BoxMullerGaussian(7).Fill(first);
        new BoxMullerGaussian(7).Fill(second);

        var mean = first.Average();
        var variance = first.Average(x => (x - mean) * (x - mean));
        Assert.InRange(mean, -0.03, 0.03);
        Assert.InRange(variance, 0.95, 1.05);
        // Two generators built with the same seed must produce identical sequences.
        Assert.Equal(first, second);
    }
}
