namespace Alnerio.Domain.SharedDatabase;

/// <summary>
/// A stable reason-code vocabulary for a shared-database initialization failure.
/// </summary>
public enum SharedInitFailureCode
{
    /// <summary>
    /// None means no failure has been recorded.
    /// </summary>
    None = 0,
    MigrationFailed = 1,
    SeedFailed = 2,

    /// <summary>
    /// Tenant database rows are in states a shared server never writes.
    /// </summary>
    TenantPairingMismatch = 3,

    /// <summary>
    /// More than one active tenant while the shared database is uninitialized.
    /// </summary>
    MultipleTenants = 4,

    /// <summary>A refused compatibility verdict.</summary>
    CompatibilityRefused = 5,

    /// <summary>A strict re-acquire of the lease failed.</summary>
    LeaseLost = 6,

    /// <summary>A different live lease owner already holds the registry.</summary>
    AnotherServerActive = 7,

    /// <summary>The connection factory could not reach the server at all.</summary>
    DatabaseUnreachable = 8,

    /// <summary>
    /// The fallback for any failure that matches no other code; existing numbers must never be
    /// reused, since these are stable reason codes.
    /// </summary>
    Unknown = 9,
}
