/*
 * Maps the /api/license routes under one authorized group: a status read that merges the license
 * validation result with the trial snapshot, a fingerprint read, an import of an uploaded
 * license.dat, and a delete of the installed license. The fingerprint route and all write routes
 * first call RequireSettingsManage, which throws ForbiddenException instead of returning a result.
 * Each handler builds its own LicenseStore rooted at the parent of the database directory. After
 * any write, the license provider is refreshed before the trial provider, so the returned status
 * reflects the change.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Licensing;

namespace Alnerio.Api.Endpoints;

/// <summary>
/// License and machine-fingerprint operations. Reading the fingerprint and every write are
/// gated on <c>settings:manage</c>.
/// </summary>
public static class LicenseEndpoints
{
    public static void MapLicenseEndpoints(this IEndpointRouteBuilder app)
    {
        // Reading the license status is intentionally not permission-gated here; the
        // machine fingerprint on /fingerprint and all mutations require settings:manage.
        var group = app.MapGroup("/api/license")
            .WithTags("License")
            .RequireAuthorization();

        // Uses the providers' Current values as they stand, with no refresh and no permission
        // check.
        group.MapGet("", (LicenseStateProvider license, TrialStateProvider trial) =>
        {
            var result = license.Current;
            var status = BuildStatus(result, trial.Current);

            return Results.Ok(ApiResponse<LicenseStatusDto>.Ok(status));
        })
            .WithName("GetLicenseStatus");

        group.MapGet("/fingerprint", (IConfiguration config, ICurrentTenantService tenant) =>
        {
            // The check runs before the store is built, so a caller without the permission never
            // causes any store work.
            RequireSettingsManage(tenant, "read this machine's licence fingerprint");
            var store = StoreFor(config);

            return Results.Ok(ApiResponse<FingerprintDto>.Ok(new FingerprintDto(CurrentFingerprint(store))));
        })
            .WithName("GetMachineFingerprint");

        // Installs an uploaded license.dat after validating it for this machine; this is also
        // the recovery path for a corrupt or mismatched install.
        group.MapPost("/import", (
            ImportLicenseRequest request,
            IConfiguration config,
            ICurrentTenantService tenant,
            LicenseStateProvider license,
            TrialStateProvider trial) =>
        {
            RequireSettingsManage(tenant, "import a license");

            // Empty or whitespace content gets the same error code as a malformed file and is
            // rejected before any store work.
            if (string.IsNullOrWhiteSpace(request.LicenseDat))
            {
                return Results.BadRequest(ApiResponse.Fail(
                    LicenseRejectionCodes.ErrorCode(LicenseRejection.Malformed),
                    "license.dat content is required"));
            }

            var store = StoreFor(config);
            // The fingerprint comes from the same store, so its install id path sits under the
            // root that the license is installed into.
            var result = store.Install(request.LicenseDat, CurrentFingerprint(store));

            if (!result.Installed)
            {
                return Results.BadRequest(ApiResponse.Fail(
                    LicenseRejectionCodes.ErrorCode(result.Rejection),
                    result.Detail ?? "Uploaded license.dat did not validate for this machine."));
            }

            // Re-reads the license state after a successful install so the status and the trial
            // decision below are based on the new file.
            var status = license.Refresh();

            // Only a Valid result moves the trial's time anchor; any other state leaves the anchor
            // as it was, though the trial is still refreshed.
            if (status.State == LicenseState.Valid)
            {
                // A newly accepted valid licence resets the trial's time anchor.
                trial.AcceptTimeAnchor(DateTime.UtcNow);
            }

            // The trial refresh comes after the anchor update so the returned snapshot includes
            // the new anchor.
            trial.Refresh();

            return Results.Ok(ApiResponse<LicenseStatusDto>.Ok(BuildStatus(status, trial.Current)));
        })
            .WithName("ImportLicense");

        group.MapDelete("", (
            IConfiguration config,
            ICurrentTenantService tenant,
            LicenseStateProvider license,
            TrialStateProvider trial,
            ILogger<LicenseRemovalLog> logger) =>
        {
            RequireSettingsManage(tenant, "remove the license");

            var store = StoreFor(config);
            // The outcome is not checked here; refresh, logging and the response happen either
            // way, and the Removed flag tells the caller what happened.
            var result = store.Remove();

            var status = license.Refresh();
            trial.Refresh();

            // The log entry is written at Warning level, with "(unreadable)" and "(none)" standing
            // in for a missing license id or backup path.
            logger.LogWarning(
                "License removed by user {UserId}: {Outcome} (license {LicenseId}, backup {Backup}); install is now {State}",
                tenant.UserId,
                result.Outcome,
                result.Payload?.LicenseId ?? "(unreadable)",
                result.BackupPath ?? "(none)",
                status.State);

            return Results.Ok(ApiResponse<LicenseRemovalDto>.Ok(
                new LicenseRemovalDto(result.Removed, result.BackupPath, result.Payload?.LicenseId, BuildStatus(status, trial.Current))));
        })
            .WithName("RemoveLicense");
    }

    /// <summary>
    /// The empty type serves only as the category type argument for the removal logger.
    /// </summary>
    private sealed class LicenseRemovalLog
    {
    }

    private static void RequireSettingsManage(ICurrentTenantService tenant, string action)
    {
        if (!tenant.HasPermission("settings:manage"))
        {
            throw new ForbiddenException($"Permission 'settings:manage' is required to {action}.");
        }
    }

    /// <summary>
    /// Example: DbPath "./data/pos.db" run from /srv/app resolves to /srv/app/data/pos.db, so
    /// dataDir is /srv/app/data and appRoot is /srv/app. If dataDir has no parent, the root falls
    /// back to dataDir.
    /// </summary>
    private static LicenseStore StoreFor(IConfiguration config)
    {
        var dbPath = Path.GetFullPath(config["DbPath"] ?? "./data/pos.db");
        var dataDir = Path.GetDirectoryName(dbPath) ?? ".";
        var appRoot = Directory.GetParent(dataDir)?.FullName ?? dataDir;

        return new LicenseStore(appRoot);
    }

    /// <summary>
    /// Off Windows a fixed string is used, so installs there are checked against that constant
    /// rather than a computed machine value.
    /// </summary>
    private static string CurrentFingerprint(LicenseStore store)
        => OperatingSystem.IsWindows()
            ? new MachineFingerprint(store.InstallIdPath).Compute()
            : "non-windows-dev";

    /// <summary>
    /// Enum states become strings, and the trial's ExpiresAtUtc is exposed as EffectiveExpiresAt
    /// beside the other Sales-prefixed fields.
    /// </summary>
    private static LicenseStatusDto BuildStatus(
        LicenseValidationResult license,
        SalesAuthorizationSnapshot trial)
    {
        return new LicenseStatusDto(
            license.State.ToString(),
            license.Payload?.Plan,
            license.Payload?.CustomerName,
            license.ExpiresAt,
            license.EffectiveTerminalCap,
            license.EffectiveUserCap,
            license.EffectivePrinterCap,
            license.ActiveEntitlements,
            license.ActiveSupportTier,
            license.ReasonDetail,
            trial.State.ToString(),
            trial.ReasonCode,
            trial.BlockedSinceUtc,
            trial.ExpiresAtUtc,
            trial.DaysRemaining,
            trial.WarningLevel.ToString());
    }

    private record LicenseStatusDto(
        string State,
        string? Plan,
        string? CustomerName,
        DateTime? ExpiresAt,
        int? TerminalCap,
        int? UserCap,
        int? PrinterCap,
        IReadOnlyList<string> Entitlements,
        string? SupportTier,
        string? Detail,
        string SalesState,
        string? SalesReasonCode,
        DateTime? SalesBlockedSince,
        DateTime? EffectiveExpiresAt,
        int DaysRemaining,
        string WarningLevel);

    private record FingerprintDto(string Fingerprint);

    private record LicenseRemovalDto(
        bool Removed,
        string? BackupPath,
        string? RemovedLicenseId,
        LicenseStatusDto Status);

    /// <summary>
    /// LicenseDat carries the full license.dat content as a string.
    /// </summary>
    private record ImportLicenseRequest(string LicenseDat);
}
