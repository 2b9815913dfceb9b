/*
 * Reads Windows' microphone privacy switches from the capability consent store in the registry:
 * the device-wide switch, the user's switch and the user's switch for desktop apps. Any of them
 * set to "Deny" blocks this program from the microphone. A key that is missing or cannot be read
 * counts as allowed, so a machine without the store keeps dictation.
 */
using Microsoft.Win32;

namespace LorvoLix.App.Platform;

/// <summary>Whether Windows' privacy settings keep this program from the microphone.</summary>
internal static class MicrophonePrivacy
{
    private const string Store = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    /// <summary>True when Settings ▸ Privacy &amp; security ▸ Microphone denies this program.</summary>
    public static bool IsBlocked() =>
        Denied(Registry.LocalMachine, Store)
        || Denied(Registry.CurrentUser, Store)
        || Denied(Registry.CurrentUser, Store + @"\NonPackaged");

    /// <summary>Whether the key's "Value" reads "Deny".</summary>
    private static bool Denied(RegistryKey root, string path)
    {
        try
        {
            using var key = root.OpenSubKey(path);
            return string.Equals(key?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
