/*
 * Checks a compact licence token against the vendor's Ed25519 public key: the signature must cover
 * the exact payload bytes, and only then is the payload read. No licence public key ships with
 * this build, so Default holds none and refuses every token; the app then runs unlicensed, as for
 * a user without a plan.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LorvoLix.Core.Security;

namespace LorvoLix.Core.Licensing;

public sealed class Ed25519LicenseVerifier : ILicenseVerifier
{
    /// <summary>The verifier the app uses. It has no key, so no token verifies.</summary>
    public static readonly Ed25519LicenseVerifier Default = new(publicKey: null);

    private readonly byte[]? _publicKey;

    /// <param name="publicKey">The raw 32-byte key; null verifies nothing.</param>
    public Ed25519LicenseVerifier(byte[]? publicKey) => _publicKey = publicKey?.ToArray();

    /// <summary>
    /// The token's contents once its signature verifies. Throws <see cref="FormatException"/> for
    /// a token that is not payload.signature or whose payload cannot be read, and
    /// <see cref="CryptographicException"/> for a signature that does not verify.
    /// </summary>
    public LicenseToken Verify(string compactToken)
    {
        if (!LicenseTokenCodec.TrySplit(compactToken, out var payload, out var signature))
            throw new FormatException("The licence token is not payload.signature in base64url.");
        if (!Ed25519Signature.Verify(_publicKey, payload, signature))
            throw new CryptographicException("The licence signature does not verify.");
        try
        {
            return LicenseTokenCodec.ParsePayload(payload);
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new FormatException("The licence payload cannot be read.", error);
        }
    }
}
