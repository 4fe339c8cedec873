/*
 * Wraps backup write failures in a coded domain exception, and turns an IOException into one of
 * two codes based on the low 16 bits of its HResult. The original IOException is kept as the inner
 * exception.
 */
using Alnerio.Domain.Common;

namespace Alnerio.Application.Backup;

/// <summary>Stable-coded backup failure (BACKUP_FAILED / BACKUP_DISK_FULL).</summary>
public sealed class BackupFailedException : DomainException
{
    public BackupFailedException(string code, string message) : base(code, message) { }
    public BackupFailedException(string code, string message, Exception innerException)
        : base(code, message, innerException) { }
}

/// <summary>Map an IOException to a stable backup failure code (disk-full codes => BACKUP_DISK_FULL).</summary>
public static class BackupErrorClassifier
{
    public static BackupFailedException Classify(IOException ex)
    {
        // Masking keeps only the low 16 bits. For example, HResult 0x12340027 gives 0x27, which is
        // 39, so the code becomes BACKUP_DISK_FULL; any other low value gives BACKUP_FAILED.
        var os = ex.HResult & 0xFFFF;
        bool enospc = os == 39 || os == 112;
        var code = enospc ? "BACKUP_DISK_FULL" : "BACKUP_FAILED";
        var message = code == "BACKUP_DISK_FULL"
            ? "Not enough disk space to write the backup."
            : "The backup could not be written.";
        return new BackupFailedException(code, message, ex);
    }
}
