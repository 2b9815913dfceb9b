/*
 * Gives an engine a failure callback apart from OnError, so whoever built it can switch engines
 * first.
 */
namespace LorvoLix.Core.Abstractions;

/// <summary>
/// An engine that can fail without it being a spoken-speech error: it hands the reason to
/// whoever assembled it, who can fall back to another engine and then settle the read.
/// </summary>
public interface ITtsFailureSource
{
    Action<Exception>? OnFailure { get; set; }
}
