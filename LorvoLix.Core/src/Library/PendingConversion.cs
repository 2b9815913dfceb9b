namespace LorvoLix.Core.Library;

/// <summary>A conversion submitted but not yet finished, with its title and progress fraction.</summary>
public sealed record PendingConversion(Guid Token, string Title, double Fraction);
