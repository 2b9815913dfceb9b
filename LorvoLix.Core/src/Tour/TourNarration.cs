/*
 * Builds the tour's narration script and maps each line to a recorded clip. Lines walks the tour
 * steps, then adds the proofread follow-up and one line per permission, all in one language. Each
 * line's clip name is a hash of the voice and the text after SpokenForm rewrites the listed Hebrew
 * words. ExpectedClips gathers the clip names for both languages. MissingClips and Clip then look
 * for those names under the FolderName folder of the app directory.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Tour;

/// <summary>The tour's narration lines and the recorded clips that play them.</summary>
public static class TourNarration {
    /// <summary>
    /// Subfolder of the app directory that MissingClips and Clip both look in for clip files.
    /// </summary>
    public const string FolderName = "TourNarration";

    /// <summary>The one cloud voice a line is read in.</summary>
    public static string VoiceId(string text) =>
        PremiumVoiceCatalog.VoiceIdFor(null, ProxyTtsTier.Best, TextScript.Hebrew);

    /// <summary>Every line the tour narrates, in the given language (the current one by default).</summary>
    public static IReadOnlyList<Line> Lines(AppLanguage? language = null)
    {
        // When no language is given, the current Loc.Language is read at the time of the call.
        var contentLanguage = language ?? Loc.Language;
        var lines = new List<Line>();
        foreach (var step in TourSteps.Flow)
        {
            var copy = TourCopy.Of(step, contentLanguage);
            lines.Add(new Line($"step.{TourSteps.WireName(step)}", copy.Narration));
            // A step gets a success line only when its success text is non-empty, so steps without
            // one add no clip.
            if (copy.Success.Length > 0)
                lines.Add(new Line($"success.{TourSteps.WireName(step)}", copy.Success));
        }
        lines.Add(new Line("followup.proofread", TourCopy.ProofreadReplace(contentLanguage).Text));
        // One line per TourPermission value, in the order Enum.GetValues returns them. The id
        // lower-cases only the first letter of the name, so a member named AbcDef becomes
        // permission.abcDef.
        foreach (TourPermission permission in Enum.GetValues(typeof(TourPermission)))
            lines.Add(new Line(
                $"permission.{char.ToLowerInvariant(permission.ToString()[0])}{permission.ToString()[1..]}",
                TourCopy.PermissionLine(permission, contentLanguage)));
        return lines;
    }

    /// <summary>The text as it should be spoken, with each listed Hebrew word (and its prefixes) replaced by its spoken form.</summary>
    public static string SpokenForm(string text)
    {
        foreach (var (written, spoken) in Pronunciations)
        {
            // The lookbehind and lookahead reject a match next to any Hebrew letter, so a listed
            // word inside a longer word is left alone. Up to two prefix letters from the set are
            // captured and kept in front of the spoken form.
            var pattern = $"(?<![\u05d0-\u05ea])([ובכלמשה]{{0,2}}){Regex.Escape(written)}(?![\u05d0-\u05ea])";
            text = Regex.Replace(text, pattern, match => match.Groups[1].Value + spoken);
        }
        return text;
    }

    /// <summary>The asset name of a line's clip from its spoken form and the voice, so changing either re-records.</summary>
    public static string FileName(string text)
    {
        var spoken = SpokenForm(text);
        // Only the first 8 bytes of the SHA-1 hash are kept, giving a 16-character lowercase hex
        // name. A change to the voice id or to the spoken form gives a different name.
        var bytes = SHA1.HashData(Encoding.UTF8.GetBytes($"{VoiceId(text)}|{spoken}"))[..8];
        return $"{Convert.ToHexStringLower(bytes)}.mp3";
    }

    /// <summary>Expected clip names for both narration languages.</summary>
    public static IReadOnlySet<string> ExpectedClips() =>
        new[] { AppLanguage.Hebrew, AppLanguage.English }.SelectMany(language => Lines(language)).Select(line => FileName(line.Text)).ToHashSet(StringComparer.Ordinal);

    /// <summary>Expected clips that are absent or empty in the app folder, sorted.</summary>
    public static IReadOnlyList<string> MissingClips(string appDirectory)
    {
        // A file that exists but has zero length counts as missing, so a failed or empty download
        // is reported too.
        return ExpectedClips()
            .Where(name =>
            {
                var file = new FileInfo(Path.Combine(appDirectory, FolderName, name));
                return !(file.Exists && file.Length > 0);
            })
            .Order(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>The clip's path for the given text, or null if there is none.</summary>
    public static string? Clip(string text, string appDirectory)
    {
        // Empty or null text returns null at once, before any hashing or disk access.
        if (string.IsNullOrEmpty(text))
            return null;
        var path = Path.Combine(appDirectory, FolderName, FileName(text));
        // Only existence is checked here, so a zero-length file is still returned although
        // MissingClips would list it.
        return File.Exists(path) ? path : null;
    }

    /// <summary>The spoken form of a Hebrew word, keyed by its written one.</summary>
    public static IReadOnlyList<(string written, string spoken)> Pronunciations { get; } =
    [
        ("קלי", "קַל לִי"),
        ("מתקנים", "מְתַקְּנִים"),
    ];

    /// <summary>
    /// Id is the stable key, such as step.&lt;wire name&gt; or followup.proofread. Text is the
    /// narration in the chosen language.
    /// </summary>
    public sealed record Line(string Id, string Text);
}
