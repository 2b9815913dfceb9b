/*
 * Checks an Ed25519 signature over a message with a raw 32-byte public key, using BouncyCastle's
 * Ed25519Signer. Null arguments or wrong key or signature lengths return false before the signer
 * runs, and any library exception also becomes false, so callers only get true or false.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace LorvoLix.Core.Security;

public static class Ed25519Signature
{
    public const int PublicKeyLength = 32;
    public const int SignatureLength = 64;

    public static bool Verify(byte[]? publicKey, byte[]? message, byte[]? signature)
    {
        if (publicKey is null || message is null || signature is null)
        {
            return false;
        }
        if (publicKey.Length != PublicKeyLength || signature.Length != SignatureLength)
        {
            return false;
        }
        try
        {
            var verifier = new Ed25519Signer();
            // Passing false to Init sets the signer to verify rather than sign; the key bytes are
            // read from offset 0.
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch
        {
            // A malformed key must not come back as an exception.
            return false;
        }
    }
}
