/*
 * Keeps the update-verification key as a base64 constant, decoded once into a private array when
 * the class is first used. The array is either exactly 32 bytes or empty, which is what
 * IsConfigured tests. Bytes hands out a copy, so no caller can change the shared array.
 */
using System;

namespace LorvoLix.Core.Updates;

/// <summary>
/// The public half of the update-signing key, compiled into the app.
/// This value is not a secret:
/// it ships inside every copy of the program. What lets a student trust an
/// installer they downloaded from a copied site is the signature on it,
/// so the key that checks that
/// signature travels with the program — and is checked by it.
/// </summary>
public static class UpdateSigningKey
{
    /// <summary>
    /// Raw Ed25519 public key, standard base64 with padding — the exact form the
    /// release tool (<c>src/tools/sign-release.mjs</c>) writes on the "(public
    /// half)" line of <c>minisign.pub</c>. It is never written in the binary's
    /// neighbours as hex or PEM: one format, one line, no conversion to get wrong.
    /// </summary>
    public const string Base64 = "G6VGj3FRlSyfPBdSWxs/gxxLqNJno2XXEsuzddON+AI=";

    private const int KeySize = 32;

    /// <summary>The key as bytes, or empty if <see cref="Base64"/> is not a key.</summary>
    public static byte[] Bytes => (byte[])_bytes.Clone();

    /// <summary>
    /// Is a key compiled in at all? A build with no key can still *check* for an
    /// update, but must never be offered one — every signature would fail.
    /// </summary>
    public static bool IsConfigured => _bytes.Length == KeySize;

    private static byte[] Decode(string base64)
    {
        if (string.IsNullOrWhiteSpace(base64))
            return Array.Empty<byte>();

        // The decode is checked rather than trusted: a mundane mistake here
        // ("not-a-key", a line wrapped on paste) would otherwise surface far
        // from its cause, as a build in which no update ever installs.
        var length = Convert.TryFromBase64String(base64, new byte[KeySize], out var n) ? n : -1;
        // Only a decode of exactly 32 bytes is kept. TryFromBase64String fails for input that
        // decodes to more than the 32-byte buffer, and reports a smaller count for shorter input.
        // Both cases, like malformed text, give an empty array instead of an exception.
        return length == KeySize ? Convert.FromBase64String(base64) : Array.Empty<byte>();
    }

    private static readonly byte[] _bytes = Decode(Base64);
}
