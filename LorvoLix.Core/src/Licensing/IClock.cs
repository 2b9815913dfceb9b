/*
 * Supplies the current UTC time through an interface so tests can fix it.
 */
namespace LorvoLix.Core.Licensing;

/// <summary>Wall-clock source; overridden in tests.</summary>
public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
