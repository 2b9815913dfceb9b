/*
 * Holds one synthesis's token ids, predicted and final durations, latent frame count and per-step
 * latent arrays. Begin overwrites the first four, keeping the caller's id array itself, and clears
 * Steps, so one instance can be reused.
 */
namespace LorvoLix.Core.Tts.Local.Synthesis;

using System;
using System.Collections.Generic;

/// <summary>Records the inputs and per-step latents of one acoustic synthesis.</summary>
internal sealed class LightBlueTrace
{
    public float PredictedDuration { get; private set; }

    public float Seconds { get; private set; }

    public int LatentFrames { get; private set; }

    public long[] Ids { get; private set; } = Array.Empty<long>();

    public List<float[]> Steps { get; } = new();

    internal void Begin(long[] ids, float predicted, float seconds, int frames)
    {
        Ids = ids;
        PredictedDuration = predicted;
        Seconds = seconds;
        LatentFrames = frames;
        Steps.Clear();
    }
}
