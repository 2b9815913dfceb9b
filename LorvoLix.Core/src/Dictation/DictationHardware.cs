/*
 * Describes the machine dictation runs on, in the figures the tier choice reads: logical and
 * physical processor cores, memory rounded to gigabytes and the processor architecture. The
 * fingerprint changes when any of them does, so a health record kept for other hardware is not
 * applied to this one. Current reads this machine once.
 */
using System.Runtime.InteropServices;

namespace LorvoLix.Core.Dictation;

/// <summary>The machine, as the dictation tiers see it.</summary>
/// <param name="Cores">Logical processors.</param>
/// <param name="PhysicalCores">Physical cores; the same as <paramref name="Cores"/> where they cannot be told apart.</param>
/// <param name="MemoryGb">Memory, rounded to whole gigabytes.</param>
/// <param name="Architecture">The processor architecture, such as "x64".</param>
public sealed record DictationHardware(int Cores, int PhysicalCores, int MemoryGb, string Architecture)
{
    /// <summary>Names this hardware: "x64-8c16t-32g".</summary>
    public string Fingerprint => $"{Architecture}-{PhysicalCores}c{Cores}t-{MemoryGb}g";

    /// <summary>This machine, read once.</summary>
    public static DictationHardware Current { get; } = new(
        Environment.ProcessorCount,
        PhysicalCoreCount() ?? Environment.ProcessorCount,
        (int)Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024d * 1024 * 1024), MidpointRounding.AwayFromZero),
        RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());

    /// <summary>Windows' count of processor cores, or null where it cannot be read.</summary>
    private static int? PhysicalCoreCount()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            uint length = 0;
            GetLogicalProcessorInformation(IntPtr.Zero, ref length);
            if (length == 0) return null;
            var buffer = Marshal.AllocHGlobal((int)length);
            try
            {
                if (!GetLogicalProcessorInformation(buffer, ref length)) return null;
                // SYSTEM_LOGICAL_PROCESSOR_INFORMATION: a pointer-sized mask, the relationship
                // (0 is a processor core), then a 16-byte union.
                var size = IntPtr.Size == 8 ? 32 : 24;
                var cores = 0;
                for (var offset = 0; offset + size <= length; offset += size)
                    if (Marshal.ReadInt32(buffer, offset + IntPtr.Size) == 0) cores++;
                return cores > 0 ? cores : null;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformation(IntPtr buffer, ref uint length);
}
