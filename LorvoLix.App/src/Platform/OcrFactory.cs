/*
 * Composes the text recognizer a session reads with. Tesseract is looked for with Hebrew and
 * English data; without it the device has no engine of its own. The on-device engine is chained
 * to the cloud one, which reads in its place when Tesseract is missing or fails (and says so once
 * through the stand-in callback). On top sits the settings-driven choice, which runs the cloud
 * engine first when the user picked it and holds it, falling back to the device chain.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Ocr;
using LorvoLix.Core.Ocr.Cloud;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.Platform;

/// <summary>Builds the app's text recognizer.</summary>
public static class OcrFactory
{
    /// <param name="settings">Read on every recognition, so a changed engine applies at the next read.</param>
    /// <param name="makeCloud">The cloud recognizer, or null when none can be had (signed out).</param>
    /// <param name="appDir">Where the bundled Tesseract is looked for; the app's folder when null.</param>
    /// <param name="onCloudStoodIn">Called after the cloud engine read in Tesseract's place.</param>
    /// <param name="onCloudFailure">Called when the chosen cloud engine failed and the device read instead.</param>
    /// <param name="onLargeRead">Called with the run of every Tesseract read that was not small.</param>
    public static async Task<ITextRecognizer> MakeRecognizerAsync(
        Func<AppSettings> settings,
        ILicense license,
        Func<ICloudTextRecognizer?> makeCloud,
        string? appDir,
        IConnectivity connectivity,
        Action onCloudStoodIn,
        Action<Exception> onCloudFailure,
        Action<TesseractOcrRun> onLargeRead)
    {
        ITextRecognizer? tesseract = await TesseractTextRecognizer.DetectAsync(appDir, onLargeRead).ConfigureAwait(false);
        if (tesseract is null)
            Diagnostics.Log("[ocr] Tesseract with Hebrew and English was not found; the cloud engine reads when it can");
        var onDevice = new CompositeTextRecognizer(
            tesseract ?? new UnavailableTextRecognizer(), () => makeCloud(), "the cloud engine", onCloudStoodIn);
        return new SettingsDrivenTextRecognizer(onDevice, settings, license, makeCloud, connectivity, null, onCloudFailure);
    }

    /// <summary>Whether Tesseract reads Hebrew and English on this PC.</summary>
    public static Task<bool> HebrewAvailableAsync(string? appDir) => TesseractLocator.SupportsHebrewAsync(appDir);
}
