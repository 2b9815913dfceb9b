/*
 * Names why a voice choice was refused and which badge a picker shows on a voice family.
 */
namespace LorvoLix.Core.Tts;

/// <summary>
/// Why a voice selection was refused.
/// </summary>
public enum TtsSelectionRefusal
{
    NotEntitled,
    NotConfigured,
}

/// <summary>
/// The three labels a voice picker shows for a voice family.
/// </summary>
public enum VoiceBadge
{
    OnDevice,
    Cloud,
    Premium,
}
