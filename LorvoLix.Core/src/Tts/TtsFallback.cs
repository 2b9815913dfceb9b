/*
 * Records why speech fell back to another engine and at what point in the read the fallback
 * happened.
 */
namespace LorvoLix.Core.Tts;

/// <summary>
/// Why a fallback was taken.
/// </summary>
public enum TtsFallbackCause
{
    SignedOut,
    OutOfCredit,
    Offline,
    TimedOut,
    NotEntitled,
    Unavailable,
}

/// <summary>
/// When the fallback is carried out.
/// </summary>
public enum TtsFallbackStage
{
    Selection,
    BeforeAudio,
    MidRead,
}
