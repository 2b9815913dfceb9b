/*
 * The published build the feed describes: its version, where its archive is, its size and
 * SHA-256, the release notes in both languages and the oldest Windows it runs on. Verify is the
 * only way to get one from the feed: it checks the Ed25519 signature over the exact bytes first
 * and parses only what verified, then refuses a manifest whose version, address, host, checksum,
 * size or minimum Windows is unusable, naming the reason.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LorvoLix.Core.Security;

namespace LorvoLix.Core.Updates;

/// <summary>One published build, as its signed manifest describes it.</summary>
/// <param name="Version">The build's version, the feed's three parts with its build number.</param>
/// <param name="Url">The https address of the archive, on one of <see cref="UpdateEndpoints.AllowedDownloadHosts"/>.</param>
/// <param name="Size">The archive's exact length in bytes.</param>
/// <param name="Sha256">The archive's SHA-256, as 64 hex digits.</param>
/// <param name="MinimumOs">The oldest Windows version the build runs on; null for any.</param>
public sealed record UpdateManifest(
    AppVersion Version,
    Uri Url,
    long Size,
    string Sha256,
    string NotesHebrew = "",
    string NotesEnglish = "",
    Version? MinimumOs = null)
{
    /// <summary>True when <paramref name="archive"/> hashes to <see cref="Sha256"/>.</summary>
    public bool Matches(Stream archive)
    {
        var digest = SHA256.HashData(archive);
        return Convert.ToHexString(digest).Equals(Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The manifest in <paramref name="json"/> when <paramref name="signature"/> is a valid
    /// Ed25519 signature over exactly those bytes by <paramref name="publicKey"/> and every field
    /// is usable; otherwise null, with <paramref name="rejection"/> saying why. Nothing is parsed
    /// before the signature has verified.
    /// </summary>
    public static UpdateManifest? Verify(byte[] json, byte[] signature, byte[] publicKey, out UpdateManifestRejection rejection)
    {
        rejection = Check(json, signature, publicKey, out var manifest);
        return rejection == UpdateManifestRejection.None ? manifest : null;
    }

    private static UpdateManifestRejection Check(byte[] json, byte[] signature, byte[] publicKey, out UpdateManifest? manifest)
    {
        manifest = null;
        if (publicKey is not { Length: Ed25519Signature.PublicKeyLength })
            return UpdateManifestRejection.NoSigningKey;
        if (!Ed25519Signature.Verify(publicKey, json, SignatureBytes(signature)))
            return UpdateManifestRejection.BadSignature;

        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(json);
            root = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return UpdateManifestRejection.MalformedJson;
        }
        if (root.ValueKind != JsonValueKind.Object)
            return UpdateManifestRejection.MalformedJson;

        // Three parts in "version", the fourth from "build".
        if (Text(root, "version") is not { } versionText || versionText.Split('.').Length > 3
            || !AppVersion.TryParse(versionText, out var version))
            return UpdateManifestRejection.BadVersion;
        var build = 0;
        if (root.TryGetProperty("build", out var buildValue)
            && (buildValue.ValueKind != JsonValueKind.Number || !buildValue.TryGetInt32(out build) || build < 0))
            return UpdateManifestRejection.BadVersion;

        if (!Uri.TryCreate(Text(root, "url"), UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
            return UpdateManifestRejection.InsecureUrl;
        if (!UpdateEndpoints.AllowedDownloadHosts.Contains(url.Host))
            return UpdateManifestRejection.UnexpectedHost;

        if (Text(root, "sha256") is not { Length: 64 } sha256 || !sha256.All(char.IsAsciiHexDigit))
            return UpdateManifestRejection.BadChecksum;

        if (!root.TryGetProperty("size", out var sizeValue) || sizeValue.ValueKind != JsonValueKind.Number
            || !sizeValue.TryGetInt64(out var size) || size <= 0)
            return UpdateManifestRejection.BadSize;

        Version? minimumOs = null;
        if (Text(root, "minimumOs") is { } os && !System.Version.TryParse(os, out minimumOs))
            return UpdateManifestRejection.BadMinimumOs;

        manifest = new UpdateManifest(version.WithBuild(build), url, size, sha256,
            Text(root, "notesHebrew") ?? "", Text(root, "notesEnglish") ?? "", minimumOs);
        return UpdateManifestRejection.None;
    }

    /// <summary>A string property, or null when it is absent or not a string.</summary>
    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// The signature as published: its 64 raw bytes, or the same as base64 text (what a signing
    /// tool writes to a .sig file). Anything else is returned as is and fails the check.
    /// </summary>
    private static byte[] SignatureBytes(byte[] signature)
    {
        if (signature.Length == Ed25519Signature.SignatureLength) return signature;
        var decoded = new byte[Ed25519Signature.SignatureLength];
        return Convert.TryFromBase64String(Encoding.ASCII.GetString(signature).Trim(), decoded, out var written)
               && written == Ed25519Signature.SignatureLength
            ? decoded
            : signature;
    }
}
