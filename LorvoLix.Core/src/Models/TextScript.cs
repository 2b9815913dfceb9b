/*
 * Classifies a run of text as Hebrew, Latin or neutral to script.
 */
namespace LorvoLix.Core.Models;

/// <summary>
/// The writing system a run of text is in, or none of those.
///
/// Everything else — digits, punctuation, symbols, currency, whitespace — is <see cref="Neutral"/>.
/// </summary>
public enum TextScript
{
    Hebrew,
    Latin,
    Neutral,
}
