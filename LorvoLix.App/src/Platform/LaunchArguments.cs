namespace LorvoLix.App.Platform;

/// <summary>
/// Program modes selected from the executable's command line. Kept platform-neutral so the switch
/// names can be covered without constructing the WPF application or desktop window shell.
/// </summary>
internal static class LaunchArguments
{
    /// <summary>
    /// Opens the settings window.
    /// </summary>
    public const string Setup = "--setup";

    /// <summary>
    /// Whether <see cref="Setup"/> is among the command-line arguments, compared without regard to
    /// case because there is no reason to make the mode depend on how it was typed.
    /// </summary>
    public static bool WantsSetup(IEnumerable<string> arguments) =>
        arguments.Any(argument => string.Equals(argument, Setup, StringComparison.OrdinalIgnoreCase));
}
