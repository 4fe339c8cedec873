/*
 * Serves the desktop installer's database setup over four HTTP endpoints: test, commit, status and
 * upgrade. Test, commit and upgrade first run RequireWriteAccessAsync before doing any work. A
 * usable test stores a shared-mode DatabaseConfigPayload in the candidate store under a token, and
 * commit consumes that token and hands the payload to the Windows config store. Status only reads
 * the config store and the maintenance state. Commit and upgrade call IServerRestarter only when
 * the database or configuration actually changed.
 */
using System.Text.Json;
using Alnerio.Api.Desktop;
using Alnerio.Application.Backup;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Common.Security;
using Alnerio.Application.Database;
using Alnerio.Application.Identity;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Infrastructure.Sqlite.DatabaseConfig;
using Alnerio.Infrastructure.SharedPostgres;

namespace Alnerio.Api.Endpoints;

/// <summary>
/// The desktop installer's database interface: test a connection, commit a configuration, read
/// status, and upgrade a shared database that needs it.
///
/// The mutating endpoints require authorization even in maintenance mode: the caller needs the
/// settings:manage permission or, where the write gate allows it, proof of presence through the
/// setup code. The service listens on a loopback port that any local process can reach.
/// </summary>
public static class DesktopDatabaseEndpoints
{
    /// <summary>
    /// Registers the four routes on the given builder; each route uses AllowAnonymous, so endpoint
    /// authorization never rejects a caller, and the guarded routes do their own check through
    /// RequireWriteAccessAsync.
    /// </summary>
    public static void MapDesktopDatabaseEndpoints(this IEndpointRouteBuilder app)
    {
        // Shares the "auth" rate-limit policy with commit and upgrade, so repeated tests count
        // against the same limiter as the other guarded calls.
        app.MapPost("/api/desktop/database/test", async (
            DatabaseConnectionTestRequest request,
            IDatabaseAssessmentService assessment,
            WindowsDatabaseConfigStore configStore,
            IDatabaseCandidateStore candidates,
            ICurrentTenantService tenant,
            IDesktopMaintenanceState maintenance,
            ISetupCodeVerifier setupCode,
            IServiceProvider services,
            HttpContext http,
            CancellationToken ct) =>
        {
            // The gate runs before AssessAsync, so the supplied host and credentials are only
            // assessed for a caller who passes it.
            await RequireWriteAccessAsync(http, services, tenant, maintenance, setupCode, ct);
            var result = await assessment.AssessAsync(request, ct);

            if (result.Overall is DatabaseAssessmentOverall.CanInitialize or DatabaseAssessmentOverall.CanJoin or DatabaseAssessmentOverall.Ready)
            {
                // A commit token is issued only for a usable assessment, so a failed test can
                // never be committed. The existing payload is read now so the candidate's revision
                // and installation id follow the configuration on disk at test time.
                var candidate = BuildCandidate(request, result, configStore.TryReadPayload());
                // The issue time is recorded here, and Consume later receives its own current
                // time, so the store can judge token expiry between test and commit.
                var token = candidates.Issue(candidate, DateTime.UtcNow);
                // The with-expression yields a copy of the result record carrying the token;
                // results that are not usable are returned without one.
                result = result with { CommitToken = token };
            }

            // Every assessment outcome, usable or not, returns 200; the caller reads Overall and
            // the presence of CommitToken to decide what to do next.
            return Results.Ok(ApiResponse<DatabaseConnectionTestResult>.Ok(result));
        })
        .RequireRateLimiting("auth")
        .AllowAnonymous()
        .WithName("TestDatabaseConnection")
        .WithTags("DesktopDatabase");

        app.MapPost("/api/desktop/database/commit", async (
            DesktopDatabaseCommitRequest request,
            WindowsDatabaseConfigStore configStore,
            IDatabaseCandidateStore candidates,
            IServerRestarter restarter,
            ICurrentTenantService tenant,
            IDesktopMaintenanceState maintenance,
            ISetupCodeVerifier setupCode,
            IServiceProvider services,
            HttpContext http,
            CancellationToken ct) =>
        {
            await RequireWriteAccessAsync(http, services, tenant, maintenance, setupCode, ct);
            // Confirmation is checked before Consume, so an unconfirmed request leaves the token
            // unused and a confirmed retry can still spend it.
            if (!request.Confirm)
            {
                return Results.Json(
                    ApiResponse<DesktopDatabaseCommitResultDto>.Fail("CONFIRMATION_REQUIRED",
                        "Commit requires explicit confirmation."),
                    statusCode: 400);
            }

            // Consume returns null for an unknown, already used or expired token, so each token
            // can complete at most one commit.
            var consumed = candidates.Consume(request.Token, DateTime.UtcNow);
            if (consumed is null)
            {
                return Results.Json(
                    ApiResponse<DesktopDatabaseCommitResultDto>.Fail("INVALID_OR_EXPIRED_TOKEN",
                        "The commit token is invalid, already used, or expired. Test the connection again."),
                    statusCode: 400);
            }

            // The consumed payload is the one built at test time, so the request body cannot
            // change host, credentials or revision between test and commit.
            var outcome = configStore.CommitShared(consumed);
            switch (outcome)
            {
                case DatabaseConfigCommitResult.Committed:
                    // The restart is only requested after a Committed outcome, and the response
                    // reports Restarting: true without waiting for it.
                    restarter.RequestRestart();
                    return Results.Ok(ApiResponse<DesktopDatabaseCommitResultDto>.Ok(
                        new DesktopDatabaseCommitResultDto("Shared", Restarting: true, Code: "COMMITTED")));

                // The candidate's revision was fixed at test time (an on-disk revision of 3 gives
                // 4), so a commit that lands after that test can leave this candidate behind and
                // produces this 409.
                case DatabaseConfigCommitResult.RevisionRollback:
                    return Results.Json(
                        ApiResponse<DesktopDatabaseCommitResultDto>.Fail("REVISION_ROLLBACK",
                            "A newer shared configuration is already committed."),
                        statusCode: 409);

                // This branch also catches any commit outcome that is neither Committed nor
                // RevisionRollback.
                default:
                    // Desktops must not silently commit a plaintext password.
                    return Results.Json(
                        ApiResponse<DesktopDatabaseCommitResultDto>.Fail("UNSUPPORTED_PLATFORM",
                            "Shared storage requires Windows DPAPI protection, which is unavailable here."),
                        statusCode: 500);
            }
        })
        .RequireRateLimiting("auth")
        .AllowAnonymous()
        .WithName("CommitDatabaseConfiguration")
        .WithTags("DesktopDatabase");

        // Status has no write check and no rate limiting, so any local caller can read it.
        app.MapGet("/api/desktop/database/status", (
            IDesktopDatabaseConfigStore store,
            IDesktopMaintenanceState maintenance) =>
        {
            var read = store.Read();
            // Any commit state other than SharedCommitted reports as "Local", including states
            // where a shared commit was attempted but did not take effect.
            var configOutcome = read.CommitState == DesktopDatabaseCommitState.SharedCommitted
                ? "Shared"
                : "Local";

            // The reason must equal "MigrationRequired" exactly (ordinal, case-sensitive);
            // maintenance for any other reason reports no upgrade available.
            var upgradeAvailable = maintenance.IsInMaintenance
                && maintenance.Reason == "MigrationRequired";

            // CommitState and Outcome are sent as enum member names via ToString, not as numbers.
            var dto = new DesktopDatabaseStatusDto(
                Mode: configOutcome,
                CommitState: read.CommitState.ToString(),
                ConfigOutcome: read.Outcome.ToString(),
                RecoveryAvailable: read.RecoveryAvailable,
                Maintenance: maintenance.IsInMaintenance,
                MaintenanceReason: maintenance.Reason,
                UpgradeAvailable: upgradeAvailable);

            return Results.Ok(ApiResponse<DesktopDatabaseStatusDto>.Ok(dto));
        })
        .AllowAnonymous()
        .WithName("GetDesktopDatabaseStatus")
        .WithTags("DesktopDatabase");
        app.MapPost("/api/desktop/database/upgrade", async (
            DesktopDatabaseUpgradeRequest request,
            IServiceProvider services,
            IServerRestarter restarter,
            ICurrentTenantService tenant,
            IDesktopMaintenanceState maintenance,
            ISetupCodeVerifier setupCode,
            HttpContext http,
            CancellationToken ct) =>
        {
            await RequireWriteAccessAsync(http, services, tenant, maintenance, setupCode, ct);
            // This second check runs after the general gate, so skipping the backup must pass
            // both, with a fixed requirement that does not depend on owner or maintenance state.
            // It also runs before the confirmation check, so a denied skip is rejected even
            // without confirmation.
            if (request.ProceedWithoutBackup)
            {
                // Skipping the pre-upgrade backup needs settings:manage or proof of presence.
                DesktopDatabaseWriteGate.Enforce(
                    DatabaseWriteRequirement.SettingsManageOrPresence,
                    tenant.HasPermission("settings:manage"),
                    () => ProofOfPresence.Evaluate(http, setupCode));
            }

            if (!request.Confirm)
            {
                return Fail("CONFIRMATION_REQUIRED", "The upgrade requires explicit confirmation.", 400);
            }

            // GetService returns null when SharedUpgradeService is not registered, and that
            // absence is what marks this server as not using a shared database.
            var service = services.GetService<SharedUpgradeService>();
            if (service is null)
            {
                return Fail("NOT_SHARED", "This server does not use a shared database.", 400);
            }

            // The skip flag passes straight through; whether a backup is attempted, and its set
            // id, come from the service.
            var result = await service.UpgradeAsync(request.ProceedWithoutBackup, ct);
            switch (result.Outcome)
            {
                case SharedUpgradeOutcome.Upgraded:
                    restarter.RequestRestart();
                    return Results.Ok(ApiResponse<DesktopDatabaseUpgradeResultDto>.Ok(
                        new DesktopDatabaseUpgradeResultDto("UPGRADED", result.BackupSetId, Restarting: true)));

                // Already current is a success with no backup id and no restart.
                case SharedUpgradeOutcome.AlreadyCurrent:
                    return Results.Ok(ApiResponse<DesktopDatabaseUpgradeResultDto>.Ok(
                        new DesktopDatabaseUpgradeResultDto("NOT_REQUIRED", null, Restarting: false)));

                case SharedUpgradeOutcome.BackupUnavailable:
                    return Fail("BACKUP_UNAVAILABLE", "A pre-upgrade backup could not be taken.", 409);

                case SharedUpgradeOutcome.AnotherServerActive:
                    return Fail("ANOTHER_SERVER_ACTIVE", "Another server is using this database.", 409);

                case SharedUpgradeOutcome.UpgradeInProgress:
                    return Fail("UPGRADE_IN_PROGRESS", "Another server is already upgrading this database.", 409);

                case SharedUpgradeOutcome.SchemaTooNew:
                    return Fail("SERVER_UPGRADE_REQUIRED", "The database was written by a newer Alnerio.", 409);

                case SharedUpgradeOutcome.NotInitialised:
                    return Fail("NOT_INITIALIZED", "The shared database is not an initialized Alnerio installation.", 409);

                // Uses the non-generic ApiResponse so the failure can carry per-branch details; a
                // null Orphans list becomes an empty array so Details always gets a collection.
                case SharedUpgradeOutcome.OrphanBranchRows:
                    return Results.Json(
                        ApiResponse.Fail(
                            "MIGRATION_ORPHAN_BRANCH_ROWS",
                            "Stock rows name branches that do not exist; the database was not upgraded.",
                            StoreMigrationPrecheck.Details(result.Orphans ?? System.Array.Empty<OrphanBranchRows>())),
                        statusCode: 409);

                // Any outcome not named above, including Failed-type results, ends here with a
                // 500.
                default:
                    return Fail("MIGRATION_FAILED", "The upgrade did not complete. The database still reports that it needs upgrading.", 500);
            }
        })
        .RequireRateLimiting("auth")
        .AllowAnonymous()
        .WithName("UpgradeSharedDatabase")
        .WithTags("DesktopDatabase");
    }

    /// <summary>
    /// Builds failures typed to the upgrade result DTO, so it is used by the upgrade endpoint and
    /// not by test or commit.
    /// </summary>
    private static IResult Fail(string code, string message, int statusCode) =>
        Results.Json(
            ApiResponse<DesktopDatabaseUpgradeResultDto>.Fail(code, message),
            statusCode: statusCode);

    /// <summary>
    /// The one question the guarded endpoints answer: may this caller do this, right now?
    ///
    /// Owner existence and maintenance state decide WHICH requirement applies; tenant permission
    /// and proof of presence decide whether the caller meets it. Both rules live in
    /// DesktopDatabaseWriteGate.
    /// </summary>
    private static async Task RequireWriteAccessAsync(
        HttpContext http, IServiceProvider services,
        ICurrentTenantService tenant, IDesktopMaintenanceState maintenance,
        ISetupCodeVerifier setupCode, CancellationToken ct)
    {
        // In maintenance mode the catalog is not queried for an owner.
        var inMaintenance = maintenance.IsInMaintenance;

        // Stays false in maintenance mode, so the requirement is then chosen as if no owner
        // existed.
        var ownerExists = false;
        if (!inMaintenance)
        {
            // A fresh scope supplies its own ICatalogDbContext, and the using declaration disposes
            // it at the end of this block.
            using var scope = services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ICatalogDbContext>();
            // NeedsSetupAsync reports that onboarding is still needed; its negation means an owner
            // already exists.
            ownerExists = !await OwnerOnboarding.NeedsSetupAsync(db, ct);
        }

        // Proof of presence is passed as a delegate rather than a computed value, so the gate can
        // call it only when it needs it.
        DesktopDatabaseWriteGate.Enforce(
            DesktopDatabaseWriteGate.Requirement(ownerExists, inMaintenance),
            tenant.HasPermission("settings:manage"),
            () => ProofOfPresence.Evaluate(http, setupCode));
    }

    /// <summary>
    /// Assembles the payload that commit will write, combining the test request, the assessment
    /// result and the configuration read from disk at test time.
    /// </summary>
    private static DatabaseConfigPayload BuildCandidate(
        DatabaseConnectionTestRequest request,
        DatabaseConnectionTestResult result,
        DatabaseConfigPayload? existing)
    {
        // For a new installation, the manifest's tenant is expected, falling back to the requested one.
        var expectedTenantId = request.Intent == DatabaseSetupIntent.NewInstallation
            ? result.Tenant.ManifestTenantId ?? request.ExpectedTenantId
            : (Guid?)null;

        // Revision is one past the existing one (none gives 1, 3 gives 4), and InstallationId is
        // kept or newly generated once. ExpectedTenantId is null for every intent other than
        // NewInstallation. An unparsable or missing SslMode falls back to Prefer and is stored by
        // name.
        return new DatabaseConfigPayload
        {
            Mode = DesktopDatabaseMode.Shared,
            Revision = (existing?.Revision ?? 0) + 1,
            InstallationId = existing?.InstallationId ?? Guid.NewGuid(),
            ExpectedTenantId = expectedTenantId,
            Database = new DatabaseConnectionSettings
            {
                Host = request.Host,
                Port = request.Port,
                Name = request.Database,
                RuntimeUsername = request.RuntimeUsername,
                RuntimePassword = request.RuntimePassword,
                MigratorUsername = request.MigratorUsername,
                MigratorPassword = request.MigratorPassword,
                SslMode = (SharedPostgresTls.ParseMode(request.SslMode) ?? Npgsql.SslMode.Prefer).ToString(),
                RootCertificateThumbprint = SharedPostgresTls.NormalizeThumbprint(request.RootCertificateThumbprint),
            },
        };
    }

    /// <summary>
    /// Mode is "Shared" or "Local", while CommitState and ConfigOutcome carry the raw enum names
    /// for finer detail.
    /// </summary>
    public sealed record DesktopDatabaseStatusDto(
        string Mode,
        string CommitState,
        string ConfigOutcome,
        bool RecoveryAvailable,
        bool Maintenance,
        string? MaintenanceReason,
        bool UpgradeAvailable);

    /// <summary>
    /// ProceedWithoutBackup triggers the extra settings:manage-or-presence check before any
    /// confirmation is considered.
    /// </summary>
    public sealed record DesktopDatabaseUpgradeRequest(bool Confirm, bool ProceedWithoutBackup);

    public sealed record DesktopDatabaseUpgradeResultDto(string Code, string? BackupSetId, bool Restarting);

    /// <summary>
    /// Token is the value issued by the test endpoint; Confirm must be true or the token is left
    /// unspent.
    /// </summary>
    public sealed record DesktopDatabaseCommitRequest(string Token, bool Confirm);

    public sealed record DesktopDatabaseCommitResultDto(string Mode, bool Restarting, string Code);
}
