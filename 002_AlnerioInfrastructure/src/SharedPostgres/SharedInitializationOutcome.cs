namespace Alnerio.Infrastructure.SharedPostgres;

/// <summary>
/// The result of a shared-database initialisation attempt.
///
/// Kept apart from <see cref="SharedUpgradeOutcome"/>: initialisation is the first-run act rather than
/// an upgrade.
/// </summary>
public enum SharedInitializationOutcome
{
    /// <summary>The installation identity is now in place and the database is ready.</summary>
    Ready,

    /// <summary>
    /// The database had already been initialised.
    /// </summary>
    AlreadyInitialized,

    /// <summary>
    /// Initialisation is in progress elsewhere right now; the caller should retry shortly.
    /// </summary>
    InitializationInProgress,

    /// <summary>The shared database has not been initialised.</summary>
    NotInitialized,

    /// <summary>The database is a PostgreSQL alnerio version this build does not support.</summary>
    ServerUpgradeRequired,

    /// <summary>The shared schema is not at the version this build expects.</summary>
    MigrationRequired,

    /// <summary>Initialisation failed.</summary>
    Failed,
}
