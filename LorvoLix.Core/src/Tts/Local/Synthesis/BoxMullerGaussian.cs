/*
 * Draws standard-normal noise for the acoustic model's sampler with the Box-Muller transform: each
 * pair of uniform draws gives two independent Gaussian values, the cosine one and the sine one. A
 * seed makes the stream repeat exactly, which the benchmark relies on; without one every instance
 * starts from its own random state.
 */
namespace LorvoLix.Core.Tts.Local.Synthesis;

/// <summary>
/// Gaussian noise (mean zero, variance one) from a <see cref="Random"/> through the Box-Muller
/// transform. Not thread-safe: the model draws from it under its own lock.
/// </summary>
public sealed class BoxMullerGaussian : IGaussianSource
{
    private readonly Random _random;

    /// <summary>A source with a fresh random state.</summary>
    public BoxMullerGaussian() => _random = new Random();

    /// <summary>A source that yields the same values for the same <paramref name="seed"/>.</summary>
    public BoxMullerGaussian(int seed) => _random = new Random(seed);

    public void Fill(Span<float> destination)
    {
        for (var i = 0; i < destination.Length; i += 2)
        {
            // 1 - NextDouble lies in (0, 1], so the logarithm is always finite.
            var radius = Math.Sqrt(-2.0 * Math.Log(1.0 - _random.NextDouble()));
            var angle = 2.0 * Math.PI * _random.NextDouble();
            destination[i] = (float)(radius * Math.Cos(angle));
            // An odd length leaves the sine value of the last pair unused.
            if (i + 1 < destination.Length)
                destination[i + 1] = (float)(radius * Math.Sin(angle));
        }
    }
}
