/*
 * Chooses the dictation tier. The ladder lists, best first, the tiers this machine earned on the
 * speed check: the large model when the processor is fast enough for it, the middle model on the
 * graphics card when that passed, the middle model on the processor when that passed, and always
 * the light model last. Hardware too small for whisper, or no check on file, leaves only the light
 * model. Each demotion the tier health recorded steps one rung down, and Effective then steps down
 * further to a tier whose model is on the disk.
 */
namespace LorvoLix.Core.Dictation;

/// <summary>Picks a tier from the hardware, the speed check and the tier health.</summary>
public static class DictationTierSelector
{
    /// <summary>The least hardware whisper is tried on at all.</summary>
    public const int MinimumPhysicalCores = 4;

    public const int MinimumMemoryGb = 8;


    /// <summary>True when the machine may run whisper, and so the speed check.</summary>
    public static bool Eligible(DictationHardware hardware) =>
        Environment.Is64BitProcess
        && hardware.PhysicalCores >= MinimumPhysicalCores
        && hardware.MemoryGb >= MinimumMemoryGb;

    /// <summary>The tiers this machine may run, best first; the light model is always the last.</summary>
    public static IReadOnlyList<DictationTier> Ladder(DictationHardware hardware, DictationSpeedResult? check)
    {
        var ladder = new List<DictationTier>();
        if (Eligible(hardware) && check is not null)
        {
            if (check.CpuSeconds is { } cpu && DictationSpeedCheck.Passes(cpu * DictationSpeedCheck.LargeModelCost, false))
                ladder.Add(DictationTier.WhisperLarge);
            if (check.GpuPasses) ladder.Add(DictationTier.WhisperCuda);
            if (check.CpuPasses) ladder.Add(DictationTier.WhisperCpu);
        }
        ladder.Add(DictationTier.Zipformer);
        return ladder;
    }

    /// <summary>
    /// The tier to run: the ladder's rung <paramref name="demotions"/> down (one more when
    /// <paramref name="demoted"/>), never below the light model.
    /// </summary>
    public static DictationTier Select(DictationHardware hardware, DictationSpeedResult? check, int demotions, bool demoted)
    {
        var ladder = Ladder(hardware, check);
        var step = Math.Max(0, demotions) + (demoted ? 1 : 0);
        return ladder[Math.Min(step, ladder.Count - 1)];
    }

    /// <summary>
    /// The tier that can run now: <paramref name="wanted"/> when its model is ready, else the middle
    /// model on the processor (which any whisper tier's machine passed), else the light model. A
    /// step down never moves onto the graphics card, which the wanted tier may not have earned.
    /// </summary>
    public static DictationTier Effective(DictationTier wanted, Func<DictationModel, bool> modelReady)
    {
        if (wanted == DictationTier.Zipformer) return wanted;
        foreach (var tier in new[] { wanted, DictationTier.WhisperCpu })
            if (DictationTiers.Model(tier) is { } model && modelReady(model))
                return tier;
        return DictationTier.Zipformer;
    }

    /// <summary>The processor threads whisper runs on: what won the speed check, else the physical cores.</summary>
    public static int WhisperThreads(DictationHardware hardware, DictationSpeedResult? check) =>
        check is { CpuSeconds: not null, CpuThreads: > 0 } ? check.CpuThreads : Math.Clamp(hardware.PhysicalCores, 1, 16);
}
