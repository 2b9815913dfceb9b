/*
 * Lets a reader change the speed of a read that is already sounding, without restarting it. An
 * engine that cannot answers false and the reader re-speaks instead.
 */
namespace LorvoLix.Core.Abstractions;

/// <summary>
/// An engine that can change its speed in the middle of a read.
/// </summary>
public interface ILiveSpeedEngine
{
    /// <summary>
    /// Applies the normalized speech rate to the read in progress. False when there is no read or
    /// the engine cannot change it live; the caller then leaves the rate for the next read.
    /// </summary>
    bool TryApplyLiveSpeed(float rate);
}
