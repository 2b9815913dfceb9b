/*
 * Holds the library filter's two states: all documents, or starred only.
 */
namespace LorvoLix.Core.Library;

/// <summary>
/// The library's filter bar — every document or only starred.
/// </summary>
public enum LibraryFilter
{
    All,
    Starred,
}
