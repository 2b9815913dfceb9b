/*
 * Asks Windows whether a screen reader is running, through the system-wide screen-reader flag that
 * Narrator, NVDA and JAWS raise while they run. The answer is read at every call, so a reader
 * started or stopped meanwhile is seen; a refused query counts as no reader.
 */
using System.Runtime.InteropServices;

namespace LorvoLix.App.Platform;

/// <summary>Whether someone is listening through a screen reader.</summary>
internal static class ScreenReaderPresence
{
    private const uint SpiGetScreenReader = 0x0046;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SystemParametersInfo(uint action, uint param, [MarshalAs(UnmanagedType.Bool)] ref bool value, uint winIni);

    /// <summary>True while a screen reader has the system flag raised.</summary>
    public static bool IsRunning
    {
        get
        {
            var running = false;
            return SystemParametersInfo(SpiGetScreenReader, 0, ref running, 0) && running;
        }
    }
}
