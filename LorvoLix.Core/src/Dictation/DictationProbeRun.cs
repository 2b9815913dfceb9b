namespace LorvoLix.Core.Dictation;

/// <summary>One timed run of the transcriber, as the companion reported it.</summary>
/// <param name="Seconds">How long the run took.</param>
/// <param name="Gpu">What the run used — its label.</param>
public sealed record DictationProbeRun(double Seconds, string Gpu);
