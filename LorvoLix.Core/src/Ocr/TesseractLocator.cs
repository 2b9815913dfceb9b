/*
 * Finds the tesseract executable and its language data. BinaryPath tries the copy under the app's
 * tesseract folder, then fixed install locations, then a which/where lookup. TessdataDir points at
 * the app's tessdata only when that bundled copy was chosen. AvailableLanguagesAsync lists
 * languages from that folder's traineddata files or by asking the binary, and SupportsHebrewAsync
 * chains all three to require both Hebrew and English.
 */
using LorvoLix.Core.Support;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace LorvoLix.Core.Ocr;

/// <summary>Which tesseract to invoke and its tessdata. The binary is bundled in the app under tesseract/.</summary>
public static class TesseractLocator
{
    static string ExeName =>
        OperatingSystem.IsWindows() ? "tesseract.exe" : "tesseract";

    static string[] SystemCandidates()
    {
        if (OperatingSystem.IsWindows())
            return new[]
            {
                @"C:\Program Files\Tesseract-OCR\tesseract.exe",
                @"C:\Program Files (x86)\Tesseract-OCR\tesseract.exe",
            };

        // Apple-silicon homebrew first, then intel, then a plain prefix install.
        return new[] { "/opt/homebrew/bin/tesseract", "/usr/local/bin/tesseract", "/usr/bin/tesseract" };
    }

    public static string DefaultAppDir => AppContext.BaseDirectory;
    /// <summary>
    /// Existence is checked on disk, so null means the app folder holds no tesseract binary.
    /// </summary>
    public static string? BundledBinary(string appDir)
    {
        var candidate = Path.Combine(appDir, "tesseract", ExeName);
        return File.Exists(candidate) ? candidate : null;
    }

    public static string? BundledTessdata(string appDir)
    {
        var candidate = Path.Combine(appDir, "tesseract", "tessdata");
        return Directory.Exists(candidate) ? candidate : null;
    }

    /// <summary>Bundled build first; PATH and known installs only as a dev/test aid.</summary>
    public static string? BinaryPath(string? appDir = null)
    {
        appDir ??= DefaultAppDir;
        var bundled = BundledBinary(appDir);
        if (bundled != null)
            return bundled;

        // FirstOrDefault stops at the first existing path, so an earlier candidate wins even when
        // a later one is also installed. The PATH lookup runs only when none exists.
        return SystemCandidates().FirstOrDefault(File.Exists) ?? ResolveOnPath();
    }

    /// <summary>The app's own tessdata for the bundled build; null means tesseract's own default.</summary>
    public static string? TessdataDir(string binary, string? appDir = null)
    {
        appDir ??= DefaultAppDir;
        // Compares against the path BundledBinary builds for the same app folder, so any other
        // binary gets null and falls back to its own default data.
        return binary == BundledBinary(appDir) ? BundledTessdata(appDir) : null;
    }

    public static async Task<IReadOnlySet<string>> AvailableLanguagesAsync(string binary, string? tessdataDir)
    {
        // Each language is the file name without its extension, so heb.traineddata gives heb.
        if (tessdataDir != null)
            return Directory.EnumerateFiles(tessdataDir, "*.traineddata")
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .ToHashSet(StringComparer.Ordinal);

        try
        {
            var langs = await ProcessRunner.RunAsync(binary, ["--list-langs"]).ConfigureAwait(false);
            // Both output streams are read together, so the list is found whichever one the binary
            // writes it to.
            var combined = langs.StdOutText + "\n" + langs.StdErrText;
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (var line in combined.Split('\n'))
            {
                var t = line.Trim();
                // Blank lines, lines with spaces and lines starting with "List" are skipped as
                // headers or messages rather than language codes.
                if (t.Length == 0 || t.Contains(' ') || t.StartsWith("List", StringComparison.Ordinal))
                    continue;
                result.Add(t);
            }
            return result;
        }
        catch
        {
            // Any failure to run the binary yields no languages, so callers see every language as
            // unsupported instead of an exception.
            return new HashSet<string>();
        }
    }

    public static async Task<bool> SupportsHebrewAsync(string? appDir = null)
    {
        var binary = BinaryPath(appDir);
        if (binary == null)
            return false;
        var langs = await AvailableLanguagesAsync(binary, TessdataDir(binary, appDir)).ConfigureAwait(false);
        return langs.Contains("heb") && langs.Contains("eng");
    }

    static string? ResolveOnPath()
    {
        try
        {
            var result = ProcessRunner.RunAsync(
                OperatingSystem.IsWindows() ? "where" : "which", ["tesseract"]).GetAwaiter().GetResult();
            if (result.ExitCode != 0)
                return null;
            // Only the first line of the lookup's output is used, trimmed so a trailing carriage
            // return is dropped, and it must exist as a file.
            var first = result.StdOutText.Split('\n').FirstOrDefault()?.Trim() ?? "";
            return File.Exists(first) ? first : null;
        }
        catch
        {
            return null;
        }
    }
}
