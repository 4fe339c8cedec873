namespace Alnerio.Infrastructure.SharedPostgres;

/// <summary>
/// The supported PostgreSQL range and the schema and app-compatibility markers for a shared database.
/// </summary>
public static class SharedPostgresCompatibility
{
    /// <summary>
    /// Highest PostgreSQL alnerio version this build supports.
    /// </summary>
    public const int MaxSupportedServerAlnerio = 18;

    /// <summary>Lowest PostgreSQL alnerio version this build supports.</summary>
    public const int MinSupportedServerAlnerio = 15;

    /// <summary>
    /// Highest shared-schema version this build knows how to read.
    /// </summary>
    public const int CurrentSchemaVersion = 25;

    /// <summary>
    /// The newest tenant migration this build ships.
    /// </summary>
    public const string LastTenantMigration = "20261109115800_AddSetupImportDrafts";

    /// <summary>
    /// The newest catalog migration this build ships.
    /// </summary>
    public const string LastCatalogMigration = "20261007172129_RefreshTokenPerSession";

    /// <summary>
    /// This build's app-compatibility version — what the build claims it can handle.
    /// </summary>
    public const int BinaryAppCompatVersion = 12;

    /// <summary>
    /// The lowest app-compatibility version this build accepts.
    ///
    /// Distinct from <see cref="BinaryAppCompatVersion"/>, which is what a given build CLAIMS.
    /// </summary>
    public const int MinimumAppCompatVersion = 12;
}
