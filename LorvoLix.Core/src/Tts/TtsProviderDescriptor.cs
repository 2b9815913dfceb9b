using LorvoLix.Core.Settings;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Tts;

/// <summary>
/// One synthesis provider as the router sees it: which voice it is, the engine that performs
/// it, whether it needs the network, and whether the reader has finished setting it up.
/// <see cref="ClipsAreKept"/> says whether the audio it plays is paid for and kept, as the cloud
/// voices' is, rather than made again at will.
/// </summary>
/// <remarks>
/// Deliberately has no service URLs, keys, or account tokens in it. It surfaces a fact to the
/// UI ("is this voice ready?"), and that fact is all the rest of the app needs to know.
/// </remarks>
public sealed record TtsProviderDescriptor(
    TtsEngineKind Kind,
    ITtsEngine Engine,
    bool RequiresNetwork,
    Func<AppSettings, ISecretStore, bool> IsConfigured,
    PremiumFeature? RequiredEntitlement = null,
    bool ConfiguredBySignIn = false,
    Func<bool>? ReadsOffline = null,
    bool ClipsAreKept = false)
{
    /// <summary>
    /// Whether reading with this voice needs a connection <em>right now</em>: a provider that
    /// <see cref="RequiresNetwork"/> does not when <see cref="ReadsOffline"/> says it can read
    /// without one.
    /// </summary>
    public bool NeedsNetworkNow => RequiresNetwork && !(ReadsOffline?.Invoke() ?? false);
}
