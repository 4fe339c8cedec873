namespace Alnerio.Application.Backup;

// No restore verification: Verify(...) always returns false, so no backup is
// ever reported as verified.
public sealed class NoOpBackupVerifier : IBackupVerifier
{
    /// <summary>
    /// Takes no notice of the path and returns false even for files that exist.
    /// </summary>
    public bool Verify(string filePath) => false;
}
