/*
 * Decides whether a paid feature may run: with the wall armed the answer is the licence's IsPro,
 * and with it off everything passes. Whether the wall is armed is fixed at construction, from the
 * test argument when one is given and otherwise from SubscriptionRequirement.IsEnabled, which is
 * set to true.
 */
namespace LorvoLix.Core.Licensing;

/// <summary>
/// The commercial wall for the cross-platform SDK. One named switch, one place where a
/// paying feature asks "may I run" — so the day the subscription system lands, everything is
/// plumbed in one change, not eight.
/// </summary>
public sealed class SubscriptionGate
{
    private readonly ILicense _license;

    /// <param name="license">The reader's license store — the gate has no opinion of its own.</param>
    /// <param name="isRequired">
    /// Test hook. Null means read the compiled-in constant — nothing else, so a shipped build
    /// cannot have this bypassed at runtime even by someone who knows the type's name.
    /// </param>
    public SubscriptionGate(ILicense license, bool? isRequired = null)
    {
        _license = license;
        // Read once here, so afterwards IsAllowed changes only through the licence's IsPro, never
        // by switching the wall.
        IsRequired = isRequired ?? SubscriptionRequirement.IsEnabled;
    }

    public bool IsRequired { get; }

    /// <summary>
    /// Whether the wall currently lets something through. Always true while it is off — the
    /// pre-subscription app is exactly this with the wall down.
    /// </summary>
    public bool IsAllowed => !IsRequired || _license.IsPro;
}

/// <summary>The one named switch. Flip it to ship the subscription wall.</summary>
public static class SubscriptionRequirement
{
    /// <summary>The switch's name — the same one .NET reads from runtimeconfig.json.</summary>
    public const string SwitchName = "LorvoLix.RequireSubscription";

    /// <summary>Release metadata key naming how the wall is enforced.</summary>
    public const string MetadataKey = "LorvoLix.SubscriptionWall";
    /// <summary>Release metadata values. Fixed strings so an installer or installer test can assert them exactly.</summary>
    public const string CompiledIn = "compiled-in";
    public const string DebugOverridable = "debug-overridable";
    /// <summary>
    /// Enforcement holds the same string as CompiledIn, so the release metadata reports the
    /// compiled-in form.
    /// </summary>
    public const string Enforcement = "compiled-in";

    /// <summary>Armed, unless the one override is configured as exactly false.</summary>
    public static bool ArmedUnlessSwitchedOff(bool? configured) => configured is not false;

    /// <summary>Mirrors LorvoLix.app's RequireSubscription = true.</summary>
    public static bool IsEnabled { get; } = true;
}
