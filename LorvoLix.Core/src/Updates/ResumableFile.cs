/*
 * Names one file a ResumableDownloader fetches: where it lives, the size it must come to, and the
 * identity a leftover partial has to carry before its bytes are continued. Update archives and the
 * local voice's model files are both described this way.
 */
namespace LorvoLix.Core.Updates;

/// <summary>
/// A file pinned by address, size and identity.
/// </summary>
/// <param name="Url">Where the bytes are fetched from.</param>
/// <param name="Size">The exact length the finished file must have.</param>
/// <param name="Identity">What the bytes belong to; a partial written under another identity is
/// never resumed.</param>
public sealed record ResumableFile(Uri Url, long Size, string Identity);
