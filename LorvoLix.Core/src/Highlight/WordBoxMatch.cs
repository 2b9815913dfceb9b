namespace LorvoLix.Core.Highlight;

using LorvoLix.Core.Models;

/// <summary>One word deck: a range of the text and the boxes that cover it, in the order read.</summary>
public sealed record WordBoxMatch(
    TextRange Range,
    IReadOnlyList<int> SourceIndices);
