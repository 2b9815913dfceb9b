/*
 * Holds one shelf tile as an immutable record: the shelf builder sets the shared fields once, then
 * adds Meta and Progress per case through with expressions. Whether a tile is converting depends
 * on ConvertingFraction alone, so Progress and ConvertingFraction act as two separate bars.
 */
namespace LorvoLix.Core.Library;

/// <summary>The generic Library model shared by every build.</summary>
public sealed record LibraryBook
{
    public required Guid Id { get; init; }

    public required string Title { get; init; }

    public string? CoverPath { get; init; }

    /// <summary>Rendered in the localized reading-status line.</summary>
    public string Meta { get; init; } = string.Empty;

    /// <summary>
    /// This is true whenever a path is recorded, even if that file is gone. Whether the file exists
    /// only affects IsOpenable.
    /// </summary>
    public bool HasAudiobook { get; init; }

    public bool IsStarred { get; init; }

    public string? AudiobookPath { get; init; }

    /// <summary>Whether the book can be opened now — its file is reachable, or its audiobook's is.</summary>
    public bool IsOpenable { get; init; } = true;

    /// <summary>Reading progress as a 0–1 fraction, or <c>null</c> when the tile should show none.</summary>
    /// <remarks>A book <see cref="IsConverting"/> shows its <see cref="ConvertingFraction"/> instead;
    /// a finished book gets 1.</remarks>
    public double? Progress { get; init; }

    /// <summary>The preparation's own fraction, or <c>null</c> for an ordinary book.</summary>
    /// <remarks>
    /// Any non-null value marks a book still being prepared.
    /// </remarks>
    public double? ConvertingFraction { get; init; }

    /// <summary>Whether this element is a book still being prepared.</summary>
    public bool IsConverting => ConvertingFraction is not null;
}
