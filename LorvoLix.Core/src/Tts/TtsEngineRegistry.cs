/*
 * Holds the speech provider descriptors and answers three questions about a request, using the
 * user's settings, secret store and licence: which provider to build for, what to fall back to,
 * and why the chosen provider is refused. Select, SelectionAwaitsSignIn and Refusal each take the
 * first descriptor whose kind matches settings.TtsEngine. They then apply the same two gates,
 * entitlement and then IsConfigured. The own-device descriptor is held apart from the list and is
 * always the last resort. TtsProviders builds the descriptors whose delegates those gates call.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Tts;

/// <summary>
/// The app’s speech providers: the always-present own-device speaker plus the configured providers.
/// Answers which provider a request uses, which one it falls back to, and why a selection is refused.
/// </summary>
public sealed class TtsEngineRegistry
{
    private readonly TtsProviderDescriptor _onDevice;
    private readonly IReadOnlyList<TtsProviderDescriptor> _providers;
 
    public TtsEngineRegistry(TtsProviderDescriptor onDevice, IEnumerable<TtsProviderDescriptor> providers)
    {
        _onDevice = onDevice;
        // ToList copies the providers once so later lookups see a fixed set; if two descriptors
        // share a kind, the FirstOrDefault lookups only ever find the first.
        _providers = providers.ToList();
    }

    /// <summary>The always-present own-device speaker.</summary>
    public ITtsEngine OnDeviceEngine => _onDevice.Engine;

    /// <summary>
    /// The fallback for the provider a request used. A cloud choice falls back to Edge when Edge
    /// reads offline; every other case falls back to the own-device provider.
    /// </summary>
    public TtsProviderDescriptor FallbackFor(TtsEngineKind chosen)
    {
        if (chosen is TtsEngineKind.CloudMedium or TtsEngineKind.CloudBest)
        {
            var edge = _providers.FirstOrDefault(p => p.Kind == TtsEngineKind.Edge);
            // ReadsOffline is called on every request, so the answer follows the current offline
            // state. A missing Edge descriptor or a null probe leaves the pattern unmatched, so
            // CloudBest falls through to own-device.
            if (edge?.ReadsOffline is { } offline && offline())
                return edge;
        }

        return _onDevice;
    }

    /// <summary>
    /// Every engine the app renders with — own-device and configured alike — each exactly once, own-device first.
    /// </summary>
    public IReadOnlyList<ITtsEngine> AllEngines =>
        new[] { _onDevice }.Concat(_providers).Select(p => p.Engine).Distinct().ToList();

    /// <summary>
    /// The provider a request is built for: the selected provider when the entitlement allows it and it
    /// is configured — own-device otherwise.
    /// </summary>
    public TtsProviderDescriptor Select(AppSettings settings, ISecretStore secrets, ILicense license)
    {
        // If no descriptor has the selected kind, the lookup gives null and the request lands on
        // own-device.
        var provider = _providers.FirstOrDefault(p => p.Kind == settings.TtsEngine);
        // The && chain short-circuits, so a CloudBest choice without PremiumVoices never calls the
        // signed-in probe in IsConfigured.
        if (provider is not null
            && (!provider.RequiredEntitlement.HasValue || license.IsEntitled(provider.RequiredEntitlement.Value))
            && provider.IsConfigured(settings, secrets))
            return provider;
        return _onDevice;
    }

    /// <summary>
    /// True when the selected provider is configured by sign-in, the user is entitled to it, and it is
    /// not configured yet — the selection waits on a sign-in.
    /// </summary>
    public bool SelectionAwaitsSignIn(AppSettings settings, ISecretStore secrets, ILicense license)
    {
        var provider = _providers.FirstOrDefault(p => p.Kind == settings.TtsEngine);
        // The property pattern also rejects null, and providers not configured by sign-in never
        // count. For example, CloudMedium that is entitled but signed out gives true, while the
        // same choice without the entitlement gives false.
        return provider is { ConfiguredBySignIn: true }
               && (!provider.RequiredEntitlement.HasValue || license.IsEntitled(provider.RequiredEntitlement.Value))
               && !provider.IsConfigured(settings, secrets);
    }

    /// <summary>
    /// The reason the selected provider cannot be used right now, or <c>null</c> when it can (or when
    /// no configured provider is selected).
    /// </summary>
    public TtsSelectionRefusal? Refusal(AppSettings settings, ISecretStore secrets, ILicense license)
    {
        var provider = _providers.FirstOrDefault(p => p.Kind == settings.TtsEngine);
        if (provider is null)
            return null;
        // Entitlement is checked ahead of configuration, so a user who is signed out and lacks
        // PremiumVoices sees NotEntitled, not NotConfigured.
        if (provider.RequiredEntitlement is { } feature && !license.IsEntitled(feature))
            return TtsSelectionRefusal.NotEntitled;
        return provider.IsConfigured(settings, secrets) ? null : TtsSelectionRefusal.NotConfigured;
    }
}

/// <summary>
/// The descriptors of the speech providers. The own-device speaker is always configured; Edge is
/// configured when either of its voice slots is set; the premium providers are configured while
/// signed in and require the Premium Voices entitlement.
/// </summary>
public static class TtsProviders
{
    /// <summary>
    /// Always configured and never entitlement-gated, which is what lets Select and FallbackFor
    /// return it without checks.
    /// </summary>
    public static TtsProviderDescriptor OnDevice(ITtsEngine engine) => new(
        TtsEngineKind.OnDevice, engine, RequiresNetwork: false, ConfiguredBySignIn: false,
        IsConfigured: (_, _) => true,
        RequiredEntitlement: null,
        ClipsAreKept: false,
        ReadsOffline: null);

    /// <summary>
    /// Counts as configured when either language's voice id is non-empty. With readsOffline left
    /// null, FallbackFor never chooses Edge. Because ConfiguredBySignIn is true, an Edge choice
    /// with both ids empty makes SelectionAwaitsSignIn true.
    /// </summary>
    public static TtsProviderDescriptor Edge(ITtsEngine engine, Func<bool>? readsOffline = null) => new(
        TtsEngineKind.Edge, engine, RequiresNetwork: true, ConfiguredBySignIn: true,
        IsConfigured: (settings, _) => !string.IsNullOrEmpty(settings.EdgeHebrewVoiceId)
                                       || !string.IsNullOrEmpty(settings.EdgeEnglishVoiceId),
        RequiredEntitlement: null,
        ClipsAreKept: false,
        ReadsOffline: readsOffline);

    /// <summary>
    /// The signedIn delegate is called at each check, so signing in or out takes effect without
    /// rebuilding the registry.
    /// </summary>
    public static TtsProviderDescriptor CloudMedium(ITtsEngine engine, Func<bool> signedIn) => new(
        TtsEngineKind.CloudMedium, engine, RequiresNetwork: true,
        // Configured while signed in; requires the Premium Voices entitlement.
        ConfiguredBySignIn: true, IsConfigured: (_, _) => signedIn(),
        RequiredEntitlement: PremiumFeature.PremiumVoices,
        ClipsAreKept: true, ReadsOffline: null);

    public static TtsProviderDescriptor CloudBest(ITtsEngine engine, Func<bool> signedIn) => new(
        TtsEngineKind.CloudBest, engine, RequiresNetwork: true,
        // Configured while signed in; requires the Premium Voices entitlement.
        ConfiguredBySignIn: true, IsConfigured: (_, _) => signedIn(),
        RequiredEntitlement: PremiumFeature.PremiumVoices,
        ClipsAreKept: true, ReadsOffline: null);
}
