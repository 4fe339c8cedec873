namespace Alnerio.Application.Database;

/// <summary>The verdict of one connection-test stage.</summary>
public enum CheckStatus
{
    Unknown,
    Ok,
    Fail
}

/// <summary>What the operator means to do with the tested database.</summary>
public enum DatabaseSetupIntent
{
    NewInstallation,
    InitShared,
    JoinShared
}

/// <summary>The overall verdict of a database assessment.</summary>
public enum DatabaseAssessmentOverall
{
    Blocked,
    Required,
    CanInitialize,
    CanJoin,
    Ready
}

/// <summary>Local (SQLite) or shared (PostgreSQL) database.</summary>
public enum DesktopDatabaseMode
{
    Local,
    Shared
}

/// <summary>The operational mode selected for the desktop process.</summary>
public enum DesktopDatabaseStatus
{
    Local,
    Shared,
    SharedMaintenance
}

/// <summary>Why a desktop database selection was made.</summary>
public enum DesktopDatabaseReason
{
    None,
    DefaultLocal,
    CommittedLocal,
    DefaultModeNotApplied,
    SharedConfigMissing,
    SharedConfigCorrupt,
    SharedConfigUnreadable,
    SharedConfigUnsupported,
    RuntimeCredentialsMissing,
    MigratorCredentialsMissing
}

/// <summary>Historical commit state of the desktop database config.</summary>
public enum DesktopDatabaseCommitState
{
    NeverCommitted,
    LocalCommitted,
    SharedCommitted
}

/// <summary>Whether the current desktop database config payload is usable.</summary>
public enum DesktopDatabaseConfigOutcome
{
    Valid,
    Missing,
    FileMissing,
    Corrupt,
    DecryptionFailed,
    ProtectorUnavailable,
    UnsupportedVersion,
    UnsupportedFutureFormat
}

/// <summary>Whether the shared database is in maintenance (requests are gated while it is).</summary>
public interface IDesktopMaintenanceState
{
    bool IsInMaintenance { get; }
    string? Reason { get; }
}

/// <summary>Assesses a PostgreSQL database for shared use.</summary>
public interface IDatabaseAssessmentService
{
    Task<DatabaseConnectionTestResult> AssessAsync(DatabaseConnectionTestRequest request, CancellationToken ct = default);
}
