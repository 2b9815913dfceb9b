/*
 * Decides whether this process is one that must never collect: a test host, a bench or another
 * tool that loads the library without being the program, or any run under a debugger. The
 * service reads it once when it is built.
 */
using System.Diagnostics;
using System.Reflection;

namespace LorvoLix.Core.Telemetry;

/// <summary>Which processes telemetry stays out of, whatever the consent says.</summary>
public static class TelemetryGate
{
    /// <summary>The program's own assembly name (LorvoLix.exe); any other entry assembly is a tool.</summary>
    private static readonly string[] ProgramAssemblies = ["LorvoLix"];

    /// <summary>
    /// True when the process is not the program itself (a test host, a bench) or a debugger is
    /// attached: what such a run does is not how anyone uses LorvoLix.
    /// </summary>
    public static bool IsDiagnosticProcess =>
        Debugger.IsAttached
        || Array.IndexOf(ProgramAssemblies, Assembly.GetEntryAssembly()?.GetName().Name) < 0;
}
