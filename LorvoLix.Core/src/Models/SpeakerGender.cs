/*
 * Holds a voice-gender preference, with Unspecified as the zero default.
 */
namespace LorvoLix.Core.Models;

/// <summary>Voice-gender preference.</summary>
public enum SpeakerGender
{
    Unspecified,
    Female,
    Male,
}
