/*
 * Holds a process's exit code and raw output bytes, decoded as UTF-8 on each access.
 */
namespace LorvoLix.Core.Support;

public sealed record ProcessResult(int ExitCode, byte[] StdOut, byte[] StdErr)
{
    public string StdOutText => System.Text.Encoding.UTF8.GetString(StdOut);
    public string StdErrText => System.Text.Encoding.UTF8.GetString(StdErr);
}
