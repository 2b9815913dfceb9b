/*
 * Names why this copy of the app cannot update itself, with None as the zero value; the service
 * works it out once, before any network call, and Settings greys the button out for any other.
 */
namespace LorvoLix.App.Updates;

/// <summary>Why <see cref="UpdateService"/> is switched off, if it is.</summary>
internal enum UpdateUnavailableReason
{
    /// <summary>Updates can be checked for, downloaded and installed.</summary>
    None,
    /// <summary>The build carries no usable signing key, so no manifest could be trusted.</summary>
    NoSigningKey,
    /// <summary>The running version could not be read, so no build could be called newer.</summary>
    UnknownVersion,
    /// <summary>A packaged build, which its package keeps up to date.</summary>
    Packaged,
    /// <summary>The install folder cannot be written, so the swap could not happen.</summary>
    InstallFolderReadOnly,
}
