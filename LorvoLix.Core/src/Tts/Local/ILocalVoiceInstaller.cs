/*
 * Describes how the local voice's model files are installed. Callers check IsInstalled and
 * CannotRunHere, treat InstallBytes as unknown while it is zero, and start InstallAsync.
 * InstallProgress runs from 0 to 1 while the install works, and the returned bool reports the
 * outcome.
 */
namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// Installs the local voice's model files.
/// </summary>
public interface ILocalVoiceInstaller
{
    bool IsInstalled { get; }

    /// <summary>0–1 while the model is installing, 0 when idle.</summary>
    double InstallProgress { get; }

    /// <summary>
    /// True when the local voice cannot run on this computer.
    /// </summary>
    bool CannotRunHere { get; }

    /// <summary>
    /// The size of what the install needs. Zero when it is not yet known.
    /// </summary>
    long InstallBytes { get; }

    /// <summary>
    /// Installs the model files, reporting progress meanwhile; false when it failed.
    /// </summary>
    Task<bool> InstallAsync();
}
