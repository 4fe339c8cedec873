namespace Alnerio.Infrastructure.SharedPostgres;

/// <summary>
/// The result of a shared-database upgrade attempt.
///
/// A closed set: a new failure mode should arrive as a new member rather than a free-text reason its
/// caller would have to pattern-match.
/// </summary>
public enum SharedUpgradeOutcome
{
    /// <summary>The schema was behind and this call ran the migration.</summary>
    Upgraded,

    /// <summary>Nothing to do.</summary>
    AlreadyCurrent,

    /// <summary>The database is a PostgreSQL alnerio version this build does not support.</summary>
    SchemaTooNew,

    /// <summary>The shared database has not been initialised yet.</summary>
    NotInitialised,

    /// <summary>
    /// Another server is active and performing the upgrade; the caller should poll again.
    /// </summary>
    AnotherServerActive,

    /// <summary>
    /// An upgrade is in progress without another server being identifiable; the caller should
    /// re-observe later.
    /// </summary>
    UpgradeInProgress,

    /// <summary>A backup could not be taken, so the upgrade was declined.</summary>
    BackupUnavailable,

    /// <summary>
    /// The upgrade itself failed.
    /// </summary>
    MigrationFailed,

    /// <summary>
    /// The shared database holds rows that do not belong to the recorded installation.
    /// </summary>
    OrphanBranchRows,
}
