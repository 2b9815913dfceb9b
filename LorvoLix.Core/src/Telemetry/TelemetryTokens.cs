/*
 * Maps app enums, booleans, character counts and file names to the fixed strings that telemetry
 * events carry, so payloads use a closed vocabulary rather than enum names or raw values. Each
 * mapper is a pure switch or lookup with a catch-all default, so an unlisted value still yields a
 * token instead of throwing.
 */
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Telemetry;

/// <summary>The fixed string values telemetry events carry for kinds, engines, triggers, sizes and formats.</summary>
public static class TelemetryTokens
{
    public const string KindTts = "tts";
    public const string KindOcr = "ocr";
    /// <summary>
    /// Also returned by ProxyEngine for the Best tier, so both kinds of event report "best".
    /// </summary>
    public const string OcrProxyEngine = "best";
    public const string OtherFormat = "other";

    /// <summary>Document extensions reported as themselves; any other extension is reported as <see cref="OtherFormat"/>.</summary>
    public static readonly IReadOnlySet<string> KnownFormats = new HashSet<string>(StringComparer.Ordinal)
    {
        "pdf", "epub", "docx", "doc", "rtf", "txt", "md", "html", "htm", "odt", "text", "markdown",
        "png", "jpg", "jpeg", "heic", "heif", "tiff", "tif"
    };

    /// <summary>
    /// The default arm covers Document and any other value, all reported as "document".
    /// </summary>
    public static string ReadKind(TelemetryReadKind kind) => kind switch
    {
        TelemetryReadKind.FullScreen => "fullScreen",
        TelemetryReadKind.Region => "region",
        TelemetryReadKind.Translate => "translate",
        TelemetryReadKind.Selection => "selection",
        _ => "document"
    };

    /// <summary>
    /// Any kind not listed, not only the top cloud tier, falls to "cloudBest".
    /// </summary>
    public static string Engine(TtsEngineKind engine) => engine switch
    {
        TtsEngineKind.OnDevice => "onDevice",
        TtsEngineKind.Edge => "edge",
        TtsEngineKind.CloudMedium => "cloudMedium",
        _ => "cloudBest"
    };

    /// <summary>
    /// Only CloudPremium is told apart; every other OCR engine reports "onDevice".
    /// </summary>
    public static string OcrEngine(OcrEngineKind engine)
        => engine == OcrEngineKind.CloudPremium ? "cloudPremium" : "onDevice";

    public static string ProxyEngine(ProxyTtsTier tier)
        => tier == ProxyTtsTier.Best ? OcrProxyEngine : "medium";

    /// <summary>
    /// Any trigger other than SignIn or Manual reports "background".
    /// </summary>
    public static string Trigger(ActivationTrigger trigger) => trigger switch
    {
        ActivationTrigger.SignIn => "sign_in",
        ActivationTrigger.Manual => "manual",
        _ => "background"
    };

    public static string Language(AppLanguage language) => AppLanguages.Tag(language);

    /// <summary>
    /// Lower-case literals, unlike bool.ToString, which yields "True"/"False".
    /// </summary>
    public static string Flag(bool value) => value ? "true" : "false";

    /// <summary>Buckets a character count so events carry a coarse size rather than an exact length.</summary>
    public static string TextSize(int characters) => characters switch
    {
        < 0 => "0",
        < 500 => "0_500",
        < 2000 => "500_2k",
        < 10000 => "2k_10k",
        < 50000 => "10k_50k",
        _ => "50k_plus"
    };

    /// <summary>The lower-case extension of <paramref name="fileNameOrPath"/> when it is one of <see cref="KnownFormats"/>, otherwise <see cref="OtherFormat"/>.</summary>
    public static string DocumentFormat(string fileNameOrPath)
    {
        // Null, empty and whitespace input is rejected before Path is called.
        if (string.IsNullOrWhiteSpace(fileNameOrPath)) return OtherFormat;
        // For example, "Book.PDF" becomes "pdf", which is a known format, while "a.tar.gz" becomes
        // "gz" and a name with no extension becomes "", and both of those map to other.
        var extension = Path.GetExtension(fileNameOrPath).TrimStart('.').ToLowerInvariant();
        return KnownFormats.Contains(extension) ? extension : OtherFormat;
    }
}
