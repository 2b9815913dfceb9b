/*
 * The coarse description of the computer a batch comes from: its memory rounded to whole
 * gigabytes, the processor type and the number of cores, as the disclosure promises and no more.
 * Current reads them once for the process.
 */
using System.Runtime.InteropServices;

namespace LorvoLix.Core.Telemetry;

/// <summary>The machine, in the three coarse figures the disclosure names.</summary>
/// <param name="MemoryGb">Physical memory, rounded to whole gigabytes.</param>
/// <param name="Processor">The processor type, such as "x64" or "arm64".</param>
/// <param name="Cores">Logical processors.</param>
public sealed record TelemetryDevice(int MemoryGb, string Processor, int Cores)
{
    /// <summary>This machine, read once.</summary>
    public static TelemetryDevice Current { get; } = new(
        (int)Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024d * 1024 * 1024), MidpointRounding.AwayFromZero),
        RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
        Environment.ProcessorCount);

    /// <summary>The device as it is sent.</summary>
    public Dictionary<string, object?> Wire() => new(StringComparer.Ordinal)
    {
        ["memoryGb"] = MemoryGb,
        ["processor"] = Processor,
        ["cores"] = Cores,
    };
}
