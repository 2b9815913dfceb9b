/*
 * What GoogleOAuthFlow.Inspect made of one callback: its kind, and the code with the verifier to
 * redeem it, or the provider's error.
 */
namespace LorvoLix.Core.Cloud;

/// <param name="Code">The one-time code; set only for <see cref="GoogleCallbackKind.Code"/>.</param>
/// <param name="Verifier">The PKCE verifier the code is redeemed with, beside the code.</param>
/// <param name="Error">The provider's error text, for <see cref="GoogleCallbackKind.ProviderError"/>.</param>
public sealed record GoogleCallback(GoogleCallbackKind Kind, string? Code, string? Verifier, string? Error)
{
    // Keeps the code and verifier out of anything that prints the record.
    public override string ToString() => $"GoogleCallback {{ Kind = {Kind} }}";
}
