/*
 * Defines the request and result records for shared-database initialization. The request carries
 * migrator and runtime connection strings, a server id and a business name. Each static factory on
 * the result fixes the outcome and fills only the fields that outcome uses, leaving the rest at
 * their defaults.
 */
using Alnerio.Domain.SharedDatabase;
using Npgsql;

namespace Alnerio.Infrastructure.SharedPostgres;

public sealed record SharedInitializationRequest
{
    public required string MigratorConnectionString { get; init; }
    public required string RuntimeConnectionString { get; init; }
    public required Guid ServerId { get; init; }
    /// <summary>
    /// Used when the caller sets no name.
    /// </summary>
    public string BusinessName { get; init; } = "My Business";
}

public sealed record SharedInitializationResult
{
    public required SharedInitializationOutcome Outcome { get; init; }
    public Guid InstallationId { get; init; }
    public Guid TenantId { get; init; }
    /// <summary>
    /// Left at the enum's default unless a factory sets it.
    /// </summary>
    public SharedInitFailureCode FailureCode { get; init; }
    /// <summary>The manifest's state when the outcome is NotInitialized.</summary>
    public SharedInitializationState InitializationState { get; init; }
    /// <summary>
    /// Fresh and existing installations both count as ready. Every other outcome gives false,
    /// including NotInitialized and MigrationRequired.
    /// </summary>
    public bool IsReady => Outcome is SharedInitializationOutcome.Ready
        or SharedInitializationOutcome.AlreadyInitialized;

    public static SharedInitializationResult Ready(Guid install, Guid tenant) =>
        new() { Outcome = SharedInitializationOutcome.Ready, InstallationId = install, TenantId = tenant };
    public static SharedInitializationResult AlreadyInitialized(Guid install, Guid tenant) =>
        new() { Outcome = SharedInitializationOutcome.AlreadyInitialized, InstallationId = install, TenantId = tenant };
    /// <summary>
    /// Installation and tenant ids stay Guid.Empty here, as they do for every factory except Ready
    /// and AlreadyInitialized.
    /// </summary>
    public static SharedInitializationResult InProgress() =>
        new() { Outcome = SharedInitializationOutcome.InitializationInProgress };
    public static SharedInitializationResult Failed(SharedInitFailureCode code) =>
        new() { Outcome = SharedInitializationOutcome.Failed, FailureCode = code };

    // No manifest row yet: not an error.
    public static SharedInitializationResult NotInitialized(SharedInitializationState state) =>
        new() { Outcome = SharedInitializationOutcome.NotInitialized, FailureCode = SharedInitFailureCode.None, InitializationState = state };

    /// <summary>
    /// The only non-Failed outcome that carries a failure code.
    /// </summary>
    public static SharedInitializationResult UpgradeRequired() =>
        new() { Outcome = SharedInitializationOutcome.ServerUpgradeRequired, FailureCode = SharedInitFailureCode.CompatibilityRefused };
    public static SharedInitializationResult MigrationRequired() =>
        new() { Outcome = SharedInitializationOutcome.MigrationRequired };
}
