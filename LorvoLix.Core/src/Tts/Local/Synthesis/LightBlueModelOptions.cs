/*
 * Immutable synthesis settings; when IntraOpThreads is unset, half the processor count clamped to
 * 1–4 is used, and the effective count never drops below one.
 */
namespace LorvoLix.Core.Tts.Local.Synthesis;

public sealed record LightBlueModelOptions
{
    public int? IntraOpThreads { get; init; }

    public int Steps { get; init; } = 5;

    public float CfgScale { get; init; } = 4f;

    public bool IncludeUnclearedVoices { get; init; }

    public IGaussianSource? Noise { get; init; }

    public static int DefaultThreads => Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    internal int EffectiveThreads => Math.Max(1, IntraOpThreads ?? DefaultThreads);
}
