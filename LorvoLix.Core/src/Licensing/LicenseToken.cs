/*
 * Turns a licence token into one fixed JSON byte form, reads that form back, and packs payload and
 * signature into a compact payload.signature string of two Base64Url halves. Sign builds the
 * canonical bytes, passes them to the caller's signer and composes the result. Checking a token
 * goes the other way: TrySplit first, then ParsePayload over the payload half. The signature
 * covers these exact bytes, so any change to key order, field spelling or feature order in
 * CanonicalPayload changes what is signed at both ends.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LorvoLix.Core.Licensing;

/// <summary>An issued entitlement: the plan, the features it grants, and for how long.</summary>
/// <param name="PaidThroughUtc">What the customer has paid through — the end of the current paid period.</param>
/// <param name="GraceDays">Days of grace after the paid period ends.</param>
public sealed record LicenseToken(
    int Version,
    string LicenseId,
    string Plan,
    IReadOnlyList<PremiumFeature> Features,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset PaidThroughUtc,
    int GraceDays);

/// <summary>
/// The canonical serialization a licence signature covers. The vendor tool writes exactly this
/// form, and the app verifies the signature over exactly this form — one definition, both ends.
/// </summary>
public static class LicenseTokenCodec
{
    /// <summary>Canonical payload bytes: fixed key order, no whitespace, every field spelled out.</summary>
    public static byte[] CanonicalPayload(LicenseToken token)
    {
        using var buffer = new MemoryStream();
        using var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = false });
        writer.WriteStartObject();
        writer.WriteNumber("v", token.Version);
        writer.WriteString("lid", token.LicenseId);
        writer.WriteString("plan", token.Plan);
        writer.WriteStartArray("feat");
        // Features are written by name in ordinal order, so [Summary, Nikud] and [Nikud, Summary]
        // produce the same bytes; duplicates are not removed and appear twice.
        foreach (var feature in token.Features.Select(f => f.ToString()).OrderBy(s => s, StringComparer.Ordinal))
            writer.WriteStringValue(feature);
        writer.WriteEndArray();
        // Times are cut to whole Unix seconds, so a token parsed back has no sub-second part.
        writer.WriteNumber("iat", token.IssuedAtUtc.ToUnixTimeSeconds());
        writer.WriteNumber("pt", token.PaidThroughUtc.ToUnixTimeSeconds());
        writer.WriteNumber("grace", token.GraceDays);
        writer.WriteEndObject();
        // The writer buffers internally; without this flush ToArray could return a short or empty
        // payload.
        writer.Flush();
        return buffer.ToArray();
    }

    /// <summary>Parses a payload's bytes. Unknown feature names are dropped, not fatal —
    /// an older build must ignore a premium feature it does not know rather than refuse
    /// the token outright.</summary>
    public static LicenseToken ParsePayload(ReadOnlySpan<byte> payload)
    {
        using var document = JsonDocument.Parse(payload.ToArray());
        var root = document.RootElement;
        // Names that are not PremiumFeature members are filtered out before Enum.Parse, which
        // would otherwise throw; matching is case-sensitive.
        var features = (root.GetProperty("feat")).EnumerateArray()
            .Where(e => Enum.TryParse<PremiumFeature>(e.GetString(), ignoreCase: false, out _))
            .Select(e => Enum.Parse<PremiumFeature>(e.GetString()!))
            .ToArray();
        return new LicenseToken(
            root.GetProperty("v").GetInt32(),
            root.GetProperty("lid").GetString() ?? "",
            root.GetProperty("plan").GetString() ?? "",
            features,
            DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("iat").GetInt64()),
            DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("pt").GetInt64()),
            root.GetProperty("grace").GetInt32());
    }

    /// <summary>Splits a compact <c>payload.signature</c> token into its two raw halves.</summary>
    public static bool TrySplit(string? compact, out byte[] payload, out byte[] signature)
    {
        payload = Array.Empty<byte>();
        signature = Array.Empty<byte>();
        if (string.IsNullOrEmpty(compact)) return false;
        var dot = compact.IndexOf('.');
        // Exactly one dot with a non-empty half on each side: "a.b" passes, while ".b" and "a."
        // fail here and "a.b.c" fails on the next check.
        if (dot <= 0 || dot >= compact.Length - 1) return false;
        if (compact.IndexOf('.', dot + 1) >= 0) return false;
        try
        {
            payload = Base64Url.Decode(compact.AsSpan(0, dot));
            signature = Base64Url.Decode(compact.AsSpan(dot + 1));
            return true;
        }
        catch (FormatException)
        {
            // Reset so that a failed decode of the signature half never leaves the decoded payload
            // half in the out parameter.
            payload = Array.Empty<byte>();
            signature = Array.Empty<byte>();
            return false;
        }
    }

    /// <summary>Joins a payload and its signature back into the compact form.</summary>
    public static string Compose(byte[] payload, byte[] signature) =>
        Base64Url.Encode(payload) + "." + Base64Url.Encode(signature);

    /// <summary>
    /// Signs a token with a caller-supplied function — keeps every private key out of the core.
    /// </summary>
    public static string Sign(LicenseToken token, Func<byte[], byte[]> signer)
    {
        var payload = CanonicalPayload(token);
        return Compose(payload, signer(payload));
    }
}
