/*
 * Starts an external tool with redirected pipes, optionally writes a byte payload to its stdin,
 * and collects stdout, stderr and the exit code as raw bytes. RunAsync starts both read tasks
 * before it writes any input. It also registers a cancellation callback that runs KillTree on the
 * started process. ReadAllAsync buffers a whole stream in memory, so the captured output is
 * limited only by available memory.
 */
using System.Diagnostics;

namespace LorvoLix.Core.Support;

/// <summary>
/// Runs an external tool and returns what it gives back: raw bytes and an exit
/// code. Nothing in here parses the tool's output.
///
/// Two things that are easy to get wrong and would strand the process:
///  - stdout and stderr are drained while stdin is being written. A child that
///    fills a pipe while we are still writing to it, and not reading back,
///    deadlocks both sides.
///  - cancellation kills the whole process tree, including anything the tool
///    spawned itself.
///
/// The optional environment adds or replaces variables for the child only.
/// </summary>
public static class ProcessRunner
{
    public static async Task<ProcessResult> RunAsync(
        string exe,
        IReadOnlyList<string> args,
        byte[]? input = null,
        CancellationToken ct = default,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = input is not null,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var a in args)
        {
            // ArgumentList passes each argument separately and the runtime does the quoting, so
            // arguments containing spaces or quotes need no escaping here.
            psi.ArgumentList.Add(a);
        }
        if (environment is not null)
        {
            foreach (var (key, value) in environment)
            {
                // Indexer assignment replaces an inherited variable of the same name instead of
                // throwing on a duplicate key.
                psi.Environment[key] = value;
            }
        }

        using var process = new Process { StartInfo = psi };
        process.Start();

        // Registered only after Start, so the callback always has a started process. The
        // registration is declared after the process, so it is disposed first, and a late
        // cancellation cannot reach a disposed Process.
        using var registration = ct.Register(static state => KillTree((Process)state!), process);
        try
        {
            var stdoutTask = ReadAllAsync(process.StandardOutput.BaseStream, ct);
            var stderrTask = ReadAllAsync(process.StandardError.BaseStream, ct);

            if (input is not null)
            {
                await process.StandardInput.BaseStream.WriteAsync(input, ct).ConfigureAwait(false);
                await process.StandardInput.BaseStream.FlushAsync(ct).ConfigureAwait(false);
                // Closing stdin sends end-of-input. A tool that reads until EOF would otherwise
                // never exit, and WaitForExitAsync would not return.
                process.StandardInput.Close();
            }

            // The read tasks finish once the child's pipes close, so awaiting them after exit
            // returns the complete output.
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);
            return new ProcessResult(process.ExitCode, stdout, stderr);
        }
        catch (Exception ex) when (ct.IsCancellationRequested && ex is not OperationCanceledException)
        {
            // Killing the tree mid-write or mid-read surfaces as I/O or other exceptions. When the
            // token is cancelled, these are rewrapped so callers see one cancellation type, with
            // the original kept as the inner exception.
            throw new OperationCanceledException("The process was stopped because the work was cancelled.", ex, ct);
        }
    }

    private static void KillTree(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                // This also stops processes the tool spawned. It runs inside the cancellation
                // callback, so errors such as the process exiting between the check and Kill are
                // swallowed instead of escaping the callback.
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception or AggregateException)
        {
        }
    }

    private static async Task<byte[]> ReadAllAsync(Stream s, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        await s.CopyToAsync(ms, ct).ConfigureAwait(false);
        return ms.ToArray();
    }
}
