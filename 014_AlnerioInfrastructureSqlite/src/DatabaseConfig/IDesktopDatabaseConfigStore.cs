using Alnerio.Application.Database;

namespace Alnerio.Infrastructure.Sqlite.DatabaseConfig;

/// <summary>
/// The desktop's chosen database mode and its encrypted shared-mode settings.
/// </summary>
public interface IDesktopDatabaseConfigStore
{
    DesktopDatabaseConfigReadResult Read();
    DatabaseConfigPayload? TryReadPayload();
    DatabaseConfigCommitResult CommitShared(DatabaseConfigPayload payload);
    void CommitLocal();
}

