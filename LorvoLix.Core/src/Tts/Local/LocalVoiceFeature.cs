/*
 * Holds a read-only flag that turns the bundled local voice on.
 */
namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// Compile-time switch for the bundled local voice.
/// </summary>
public static class LocalVoiceFeature
{
    public static readonly bool Enabled = true;
}
