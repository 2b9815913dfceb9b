/*
 * Loads the embedded voice manifest JSON once into the static Compiled instance, and Parse refuses
 * the whole manifest with a FormatException on the first bad entry rather than skipping it. Each
 * file's path must be a plain relative path, its size must be positive and within MaxFileSize, and
 * its checksum must be 64 hex digits. Identity then hashes the version and every checked entry
 * into one lowercase hex key that names the install on disk.
 */
using System.Text;
using System.Text.Json;

namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// The list of local voice model files, compiled into the binary as an embedded
/// resource. Every file is named, sized and hashed here.
/// </summary>
public sealed record LocalVoiceManifest(string Version, IReadOnlyList<LocalVoiceModelFile> Files)
{
    /// <summary>No model file may claim to be bigger than this.</summary>
    public const long MaxFileSize = 1L * 1024 * 1024 * 1024;

    internal const string ResourceName = "LorvoLix.Core.LocalVoiceManifest.json";
    /// <summary>
    /// Comments in the JSON are refused, and property names match whatever their case.
    /// </summary>
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Disallow };

    /// <summary>
    /// The manifest compiled into the binary.
    /// </summary>
    public static LocalVoiceManifest Compiled { get; } = Parse(ReadCompiledJson());

    /// <summary>True when there is a downloadable voice set at all.</summary>
    public bool IsConfigured => Files.Count > 0;

    /// <summary>
    /// The one key an installed voice set is filed under on disk. It changes
    /// whenever a byte in the set changes, so installs from two different sets
    /// can never share a directory — not even a partially-shared one.
    /// </summary>
    public string Identity
    {
        get
        {
            // The version goes in first, so two sets with identical files but different versions
            // still get different keys.
            var sb = new StringBuilder(Version).Append('\n');
            // Ordinal sorting by path makes the key independent of the order the manifest lists
            // files in, so reordering entries never moves an install.
            foreach (var f in Files.OrderBy(f => f.Path, StringComparer.Ordinal))
                sb.Append(f.Path).Append('|').Append(f.Size).Append('|').Append(f.Sha256).Append('\n');
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
        }
    }

    /// <summary>Parses the manifest JSON, validating every field we will later use as a security boundary.</summary>
    /// <remarks>Anything that could escape the install directory is refused here rather than later.</remarks>
    public static LocalVoiceManifest Parse(string json)
    {
        Dto dto;
        try { dto = JsonSerializer.Deserialize<Dto>(json, Options) ?? throw new FormatException("local voice manifest is empty"); }
        catch (JsonException e) { throw new FormatException("local voice manifest is not valid JSON: " + e.Message, e); }

        if (!IsToken(dto.Version))
            throw new FormatException("local voice manifest has no usable version");

        var files = new List<LocalVoiceModelFile>();
        // Paths are compared ignoring case, so "A.onnx" and "a.onnx" count as a duplicate and are
        // refused.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in dto.Files ?? [])
        {
            // A null entry becomes an empty path, which IsSafeRelativePath rejects, so f is known
            // to be non-null by the size check below.
            var path = f?.Path ?? "";
            if (!IsSafeRelativePath(path))
                throw new FormatException($"local voice manifest: unsafe path '{path}'");
            if (!seen.Add(path))
                throw new FormatException($"local voice manifest: '{path}' is listed twice");
            if (f!.Size is <= 0 or > MaxFileSize)
                throw new FormatException($"local voice manifest: bad size for '{path}'");
            // The checksum is lowercased before checking, so uppercase hex is accepted and always
            // stored lowercase.
            var sha = (f.Sha256 ?? "").ToLowerInvariant();
            if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
                throw new FormatException($"local voice manifest: bad sha256 for '{path}'");
            files.Add(new LocalVoiceModelFile(path, f.Size, sha));
        }
        return new LocalVoiceManifest(dto.Version, files);
    }

    internal static string ReadCompiledJson()
    {
        using var stream = typeof(LocalVoiceManifest).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException($"{ResourceName} is not embedded in LorvoLix.Core.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>True if <paramref name="path"/> is a relative path that cannot climb out of its parent directory.</summary>
    internal static bool IsSafeRelativePath(string path)
    {
        // Paths longer than 200 characters are refused outright.
        if (string.IsNullOrEmpty(path) || path.Length > 200) return false;
        // Only '/' separates segments; a backslash or colon fails the character check, so Windows
        // separators and drive letters are refused.
        foreach (var part in path.Split('/'))
        {
            // Empty segments catch leading, trailing or doubled slashes, and "." or ".." segments
            // could step out of the install directory.
            if (part.Length == 0 || part == "." || part == "..") return false;
            if (!part.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')) return false;
        }
        return true;
    }

    /// <summary>
    /// A version must be 1 to 64 characters of ASCII letters, digits, '-', '.' or '_', the same set
    /// allowed in path segments.
    /// </summary>
    static bool IsToken(string? value) =>
        !string.IsNullOrEmpty(value) && value.Length <= 64
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    sealed class Dto
    {
        public string Version { get; set; } = "";
        public List<FileDto>? Files { get; set; }
    }

    sealed class FileDto
    {
        public string Path { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
    }
}
