/*
 * Creates PKCE verifiers and their challenges for the Google sign-in. GoogleSignInState stores the
 * verifier from NewVerifier and sends the ChallengeOf result through GoogleOAuthFlow.AuthorizeUrl,
 * and IsVerifier is how the stored blob's verifier is checked when it is loaded back.
 */
using System.Security.Cryptography;
using System.Text;
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Cloud;

/// <summary>
/// RFC 7636 — the verifier and <c>s256</c> challenge that make the authorization-code
/// flow safe for a client that cannot keep a secret.
/// </summary>
public static class Pkce
{
    /// <summary>
    /// 32 bytes is <b>43 characters</b> once unpadded base64url-encoded — the floor of the
    /// 43–128 window RFC 7636 fixes for the verifier.
    /// </summary>
    public const int VerifierBytes = 32;

    /// <summary>
    /// The only transform offered.
    /// </summary>
    public const string Method = "s256";

    /// <summary>
    /// A verifier drawn from the platform CSPRNG.
    /// </summary>
    public static string NewVerifier() =>
        Base64Url.Encode(RandomNumberGenerator.GetBytes(VerifierBytes));

    /// <summary>
    /// What is put into the authorize address: <c>base64url(sha256(ascii(verifier)))</c>.
    /// </summary>
    public static string ChallengeOf(string verifier) =>
        Base64Url.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Whether <paramref name="verifier"/> may be a PKCE verifier at all: 43–128
    /// characters from A–Z a–z 0–9 - . _ ~.
    /// </summary>
    public static bool IsVerifier(string? verifier)
    {
        // Null fails this pattern as well, so no separate null check is needed.
        if (verifier is not { Length: >= 43 and <= 128 })
        {
            return false;
        }

        foreach (var c in verifier)
        {
            // Only ASCII passes, so a verifier accepted here encodes byte for byte under the ASCII
            // encoding ChallengeOf uses.
            var unreserved = c is
                (>= 'A' and <= 'Z') or
                (>= 'a' and <= 'z') or
                (>= '0' and <= '9') or
                '-' or '.' or '_' or '~';
            if (!unreserved)
            {
                return false;
            }
        }

        return true;
    }
}
