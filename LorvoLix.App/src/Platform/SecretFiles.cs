/*
 * Performs the disk work behind the secret store: reading a file's bytes, writing a new file
 * straight to disk, moving one file over another, deleting, and listing old temporary files. Read,
 * Replace and Delete go through Retry, which repeats an operation when it throws IOException or
 * UnauthorizedAccessException; WriteDurably and StaleTemporaries do not retry.
 * SecretStoreFaultException wraps a SecretStoreProblem, and its For factory throws and catches the
 * exception so the returned instance already has a stack trace.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace LorvoLix.App.Platform;

/// <summary>
/// Windows file effects for the Windows secret store. Core decides which bytes
/// and names to use; this adapter keeps Directory and File out of Core.
/// </summary>
internal sealed class SecretFiles : ISecretFiles
{
    /// <summary>Replacement files keep this suffix while they are incomplete.</summary>
    public const string TemporarySuffix = ".tmp";

    private static readonly TimeSpan Pause = TimeSpan.FromMilliseconds(60);
    private const int Attempts = 4;

    public byte[]? Read(string path)
    {
        // A missing file yields null instead of an exception, and each retry runs the existence
        // check and the read again together.
        return Retry(() => File.Exists(path) ? File.ReadAllBytes(path) : null);
    }

    public void WriteDurably(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // CreateNew throws IOException if the path already exists, so this method never overwrites
        // a file; WriteThrough and Flush(true) push the bytes past the OS caches before the stream
        // closes.
        using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            bufferSize: 4096, FileOptions.WriteThrough);
        file.Write(bytes, 0, bytes.Length);
        file.Flush(true);
    }

    public void Replace(string source, string destination)
    {
        // With overwrite set, an existing destination is replaced instead of causing an error.
        Retry(() => { File.Move(source, destination, overwrite: true); return true; });
    }

    public void Delete(string path)
    {
        // Deleting a path that does not exist does nothing.
        Retry(() => { if (File.Exists(path)) File.Delete(path); return true; });
    }

    public IEnumerable<string> StaleTemporaries(string directory, TimeSpan age)
    {
        if (!Directory.Exists(directory)) return Array.Empty<string>();
        // For example, an age of ten minutes at 12:00 UTC gives a cutoff of 11:50, so only
        // temporaries last written before 11:50 are returned.
        var cutoff = DateTime.UtcNow - age;
        return Directory.EnumerateFiles(directory, "*" + TemporarySuffix)
            .Where(p => File.GetLastWriteTimeUtc(p) < cutoff)
            .ToList();
    }

    private static T Retry<T>(System.Func<T> action)
    {
        // Attempts 1 to 3 catch the exception and sleep; on attempt 4 the filters are false and
        // the exception propagates. That allows at most four calls and about 180 ms of pauses, and
        // any other exception type escapes at once.
        for (var attempts = 1; ; attempts++)
        {
            try
            {
                return action();
            }
            catch (IOException) when (attempts < Attempts)
            {
                Thread.Sleep(Pause);
            }
            catch (UnauthorizedAccessException) when (attempts < Attempts)
            {
                Thread.Sleep(Pause);
            }
        }
    }
}

/// <summary>
/// A Windows secret-store failure, carrying the portable
/// <see cref="SecretStoreProblem"/> it stands for.
/// </summary>
public sealed class SecretStoreFaultException : Exception
{
    private SecretStoreFaultException(SecretStoreProblem problem)
        : base("Secret store: " + problem)
    {
        Problem = problem;
    }

    public SecretStoreProblem Problem { get; }

    /// <summary>
    /// Returns the fault for the problem, thrown and caught at its own site
    /// so that it carries a stack trace.
    /// </summary>
    public static SecretStoreFaultException For(SecretStoreProblem problem)
    {
        try
        {
            switch (problem)
            {
                case SecretStoreProblem.WriteFailed: WriteFailed(); break;
                case SecretStoreProblem.ReadFailed: ReadFailed(); break;
                // Any problem other than WriteFailed or ReadFailed is reported as LegacyValueTorn.
                default: LegacyValueTorn(); break;
            }
        }
        catch (SecretStoreFaultException fault)
        {
            return fault;
        }

        return new SecretStoreFaultException(problem);
    }

    /// <summary>
    /// NoInlining keeps each throwing helper as its own frame in the captured stack trace.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void WriteFailed() => throw new SecretStoreFaultException(SecretStoreProblem.WriteFailed);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ReadFailed() => throw new SecretStoreFaultException(SecretStoreProblem.ReadFailed);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void LegacyValueTorn() => throw new SecretStoreFaultException(SecretStoreProblem.LegacyValueTorn);
}
