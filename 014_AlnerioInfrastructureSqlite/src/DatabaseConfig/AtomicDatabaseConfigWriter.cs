namespace Alnerio.Infrastructure.Sqlite.DatabaseConfig;

/// <summary>
/// The four-step safe apply: temp-write+flush, validate the temp, copy the current live file to .lkg, then replace.
/// Never truncates the live file, and never replaces it before the candidate has verified. A failure at any step leaves
/// the live file untouched and throws.
/// Transient file locks (antivirus, Windows indexing) are retried with short backoff.
/// </summary>
public sealed class AtomicDatabaseConfigWriter
{
    private const int MaxAttempts = 3;

    /// <summary>
    /// validate sees the bytes read back from disk, not the in-memory candidate, so a bad write is
    /// caught before anything is replaced.
    /// </summary>
    public void Write(string primaryPath, byte[] candidate, Func<byte[], bool> validate)
    {
        var tmpPath = primaryPath + ".new";
        var lkgPath = primaryPath + ".lkg";
        RetryOnIo(() => WriteAllBytesFlushed(tmpPath, candidate));

        var written = File.ReadAllBytes(tmpPath);
        if (!validate(written))
        {
            TryDelete(tmpPath);
            throw new InvalidOperationException("Candidate database config failed validation after write; primary left unchanged.");
        }

        // On first install there is no live file, so no .lkg backup is made.
        if (File.Exists(primaryPath))
            RetryOnIo(() => File.Copy(primaryPath, lkgPath, overwrite: true));

        // The live file is replaced last, only after the candidate has validated and the backup
        // exists.
        RetryOnIo(() => File.Move(tmpPath, primaryPath, overwrite: true));
    }

    private static void WriteAllBytesFlushed(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        stream.Write(bytes, 0, bytes.Length);
        // flushToDisk pushes the data through the OS cache, so the read-back and move work on
        // durable bytes.
        stream.Flush(flushToDisk: true);
    }

    private static void RetryOnIo(Action action)
    {
        // There are at most 3 attempts, with waits of 50 ms and then 100 ms. On the third failure
        // the exception propagates.
        for (var attempt = 1; ; attempt++)
        {
            try { action(); return; }
            catch (IOException) when (attempt < MaxAttempts) { Thread.Sleep(50 * attempt); }
            catch (UnauthorizedAccessException) when (attempt < MaxAttempts) { Thread.Sleep(50 * attempt); }
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best-effort */ }
    }
}
