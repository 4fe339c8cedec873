/*
 * Holds the outcome of a database connection test as one immutable record of per-area checks. Each
 * check is a nested record with a CheckStatus, area-specific flags or values, and a string Code.
 * Every check property and Overall are required, so an instance can only be built with all of them
 * set. AllUnknown supplies a complete instance for when no check result is available.
 */
namespace Alnerio.Application.Database;

public sealed record DatabaseConnectionTestResult
{
    public required Reachability Reachable { get; init; }
    public required AuthCheck Authentication { get; init; }
    public required ServerVersionCheck ServerVersion { get; init; }
    public required PresenceCheck ExpectedDatabase { get; init; }
    public required SchemaCheck Schema { get; init; }
    public required TenantCheck Tenant { get; init; }
    public required InitializationCheck Initialization { get; init; }
    public required OwnershipCheck Ownership { get; init; }
    public required RuntimeRoleCheck RuntimeRole { get; init; }
    public required MigratorRoleCheck MigratorRole { get; init; }
    public required DatabaseAssessmentOverall Overall { get; init; }
    /// <summary>
    /// Optional and not set by AllUnknown, so it stays null in that result.
    /// </summary>
    public string? CommitToken { get; init; }
    /// <summary>
    /// Sets each check to CheckStatus.Unknown with code "UNKNOWN", every bool to false and nullable
    /// values to null. Schema compatibility and initialization state get the text "Unknown".
    /// Overall is Blocked unless the caller passes another value, so AllUnknown() yields Blocked.
    /// </summary>
    public static DatabaseConnectionTestResult AllUnknown(DatabaseAssessmentOverall overall = DatabaseAssessmentOverall.Blocked) => new()
    {
        Reachable = new(CheckStatus.Unknown, "UNKNOWN"),
        Authentication = new(CheckStatus.Unknown, "UNKNOWN"),
        ServerVersion = new(CheckStatus.Unknown, null, false, "UNKNOWN"),
        ExpectedDatabase = new(CheckStatus.Unknown, false, "UNKNOWN"),
        Schema = new(CheckStatus.Unknown, false, null, null, "Unknown", "UNKNOWN"),
        Tenant = new(CheckStatus.Unknown, null, false, false, false, "UNKNOWN"),
        Initialization = new(CheckStatus.Unknown, "Unknown", false, "UNKNOWN"),
        Ownership = new(CheckStatus.Unknown, false, false, "UNKNOWN"),
        RuntimeRole = new(CheckStatus.Unknown, false, false, false, "UNKNOWN"),
        MigratorRole = new(CheckStatus.Unknown, false, "UNKNOWN"),
        Overall = overall
    };

    public sealed record Reachability(CheckStatus Status, string Code);
    public sealed record AuthCheck(CheckStatus Status, string Code);
    /// <summary>
    /// Alnerio is null when the server version was not read, and Supported is then false.
    /// </summary>
    public sealed record ServerVersionCheck(CheckStatus Status, int? Alnerio, bool Supported, string Code);
    public sealed record PresenceCheck(CheckStatus Status, bool Present, string Code);
    /// <summary>
    /// CatalogMigration and TenantMigration are nullable and left null by AllUnknown, with
    /// Initialized false.
    /// </summary>
    public sealed record SchemaCheck(CheckStatus Status, bool Initialized, string? CatalogMigration, string? TenantMigration, string Compatibility, string Code);
    /// <summary>
    /// ManifestTenantId is nullable; AllUnknown leaves it null and sets all three match flags to
    /// false.
    /// </summary>
    public sealed record TenantCheck(CheckStatus Status, Guid? ManifestTenantId, bool MatchesExpectedTenantId, bool CatalogMatchesManifest, bool CanaryMatchesManifest, string Code);
    public sealed record InitializationCheck(CheckStatus Status, string State, bool OwnedByAnotherInitializer, string Code);
    public sealed record OwnershipCheck(CheckStatus Status, bool ActiveServerDetected, bool LeaseExpired, string Code);
    public sealed record RuntimeRoleCheck(CheckStatus Status, bool CanRead, bool CanWrite, bool HasDdl, string Code);
    public sealed record MigratorRoleCheck(CheckStatus Status, bool CanMigrate, string Code);
}
