namespace Alnerio.Infrastructure.SharedPostgres;

/// <summary>
/// The committed shared-database connection of this server: the runtime login for normal traffic,
/// the migrator login for schema changes and dumps (when the operator gave one), and the
/// installation's tenant.
/// </summary>
public sealed class SharedPostgresOptions
{
    public required string RuntimeConnectionString { get; init; }

    /// <summary>Null when no separate migrator login was committed.</summary>
    public string? MigratorConnectionString { get; init; }

    /// <summary>Guid.Empty until the installation's tenant is known.</summary>
    public Guid TenantId { get; set; }
}
