/*
 * Wraps a platform voice identifier string.
 */
namespace LorvoLix.Core.Models;

/// <summary>Opaque identifier for a system voice across platforms.</summary>
public readonly record struct VoiceId(string Identifier)
{
    /// <summary>
    /// A default instance holds null, which also counts as empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(Identifier);
    public override string ToString() => Identifier;
}
