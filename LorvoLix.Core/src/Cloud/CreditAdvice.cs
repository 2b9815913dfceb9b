/*
 * Tells the messages about spent or missing credit whether the account is in its free trial, so a
 * trial speaks of premium-voice words rather than of a reading credit to top up. The host wires
 * TrialActive to the account state once it exists; until then nobody is on a trial.
 */
namespace LorvoLix.Core.Cloud;

public static class CreditAdvice
{
    /// <summary>Asked each time a message is built; null until the host wires it.</summary>
    public static Func<bool>? TrialActive { get; set; }

    /// <summary>Whether the credit now being spent is the free trial's.</summary>
    public static bool IsTrial => TrialActive?.Invoke() == true;
}
