/*
 * Tells whether any of a fixed set of USB keypads is present. It lists the instance identifiers of
 * present USB devices through the configuration manager and matches each against the hardware
 * identifiers. PresentUsbInstanceIds makes the native calls and throws on failure; both
 * IsConnected overloads catch that, log it and answer false. AnyIs and Is are plain string
 * matching, so they work without any hardware attached.
 */
using System.Runtime.InteropServices;

namespace LorvoLix.App.Platform;

/// <summary>
/// Whether a known USB keypad is plugged in.
/// </summary>
internal static class KeypadDetector
{
    /// <summary>
    /// The hardware identifiers the keypad is recognised by.
    /// </summary>
    internal static readonly string[] HardwareIds = ["VID_1189&PID_8842", "VID_1189&PID_8890", "VID_0816&PID_246E"];

    internal const string HardwareId = "VID_1189&PID_8842";

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID_List_SizeW(out uint pulLen, string pszFilter, uint ulFlags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_Device_ID_ListW(string pszFilter, [Out] char[] buffer, uint bufferLen, uint ulFlags);

    /// <summary>
    /// Combined as 0x101, these limit both calls to devices that are present now under the
    /// enumerator named by the filter string, here "USB".
    /// </summary>
    private const uint CM_GETIDLIST_FILTER_ENUMERATOR = 1;
    private const uint CM_GETIDLIST_FILTER_PRESENT = 0x100;
    private const int CR_SUCCESS = 0;
    private const int CR_BUFFER_SMALL = 26;

    /// <summary>
    /// Whether a present USB device's instance identifier belongs to the keypad.
    /// </summary>
    /// <remarks>
    /// Matched on the parts Windows itself writes at the front, "USB" and the hardware identifier,
    /// and not on the rest of the path, which differs from one install to the next. The serial
    /// number is not required.
    /// </remarks>
    internal static bool AnyIs(string hardwareId, IEnumerable<string> instanceIds) =>
        instanceIds.Any(id => Is(hardwareId, id));

    /// <summary>
    /// Example: "USB\VID_1189&amp;PID_8842\" followed by a serial splits into three parts and
    /// matches on the second. An identifier with fewer than two parts, or with a first part other
    /// than "USB", never matches.
    /// </summary>
    private static bool Is(string hardwareId, string instanceId)
    {
        // A USB device's instance identifier starts with "USB", then the hardware identifier,
        // separated by a backslash.
        var parts = instanceId.Split('\\');
        // The ampersand after a prefix match accepts "VID_1189&PID_8842&MI_00". It rejects an
        // identifier that merely begins with the same characters, such as one whose product number
        // has an extra digit.
        if (parts.Length < 2 || !parts[0].Equals("USB", StringComparison.OrdinalIgnoreCase))
            return false;
        // The hardware identifier may be followed by more, separated by an ampersand.
        return parts[1].Equals(hardwareId, StringComparison.OrdinalIgnoreCase)
            || parts[1].StartsWith(hardwareId + "&", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether the keypad is plugged in right now. Answers false, and says why to the log, if the
    /// device list cannot be read.
    /// </summary>
    public static bool IsConnected()
    {
        try
        {
            var present = PresentUsbInstanceIds();
            // True as soon as any listed hardware identifier matches any present device; an empty
            // device list gives false.
            return HardwareIds.Any(id => AnyIs(id, present));
        }
        catch (Exception ex)
        {
            Diagnostics.Log("[keypad] could not list the USB devices: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Whether one specific keypad is plugged in.
    /// </summary>
    internal static bool IsConnected(string hardwareId)
    {
        try { return AnyIs(hardwareId, PresentUsbInstanceIds()); }
        catch (Exception ex)
        {
            Diagnostics.Log("[keypad] could not list the USB devices: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The instance identifier of every USB device present at this moment.
    /// </summary>
    internal static IReadOnlyList<string> PresentUsbInstanceIds()
    {
        // The list can change between measuring it and reading it, which the API reports rather
        // than truncating, so the read is retried; a list that keeps changing is given up on.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // The length comes back in characters, and the buffer is allocated from it directly.
            var sizing = CM_Get_Device_ID_List_SizeW(out var len, "USB", CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT);
            if (sizing != CR_SUCCESS)
                throw new InvalidOperationException($"CM_Get_Device_ID_List_Size returned {sizing}");

            var buffer = new char[(int)len];
            var read = CM_Get_Device_ID_ListW("USB", buffer, len, CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT);
            // Any code other than success or a too-small buffer ends the read with an exception. A
            // too-small buffer means the list grew after sizing, so the loop sizes again, at most
            // three times in all before the throw after the loop.
            if (read != CR_SUCCESS && read != CR_BUFFER_SMALL)
                throw new InvalidOperationException($"CM_Get_Device_ID_List returned {read}");
            // After a successful read, RemoveEmptyEntries drops the empty strings left by the
            // terminators and by any unused tail, so no devices yield an empty list rather than
            // one empty identifier.
            if (read == CR_BUFFER_SMALL)
                continue;

            // A multi-string: the instance identifiers separated by single zeroes, ended by a
            // double one.
            return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }
        throw new InvalidOperationException("the USB device list kept changing while it was read");
    }
}
