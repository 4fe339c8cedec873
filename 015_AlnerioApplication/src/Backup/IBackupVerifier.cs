namespace Alnerio.Application.Backup;

/// <summary>Verifies that a backup file can be restored.</summary>
public interface IBackupVerifier
{
    bool Verify(string filePath);
}
