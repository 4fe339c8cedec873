using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.Queries;
using Alnerio.Application.Identity.Services;
using Alnerio.Application.Setup;
using Alnerio.Application.Settings.WorkflowBundles;
using Alnerio.Domain.Common;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System.Data;
using Alnerio.Application.Common.Services;
using System.Text.Json;

namespace Alnerio.Application.Identity.Commands;

/// <summary>
/// One-shot finish of guided shop setup. Runs inside a
/// transaction, asserting the tenant's IsSetupComplete flag is still
/// false in the WHERE clause so a concurrent call from a second device
/// can't rewrite the row. Every business-type-specific seeder runs
/// exactly once because it's behind that CAS gate.
/// </summary>
public class CompleteTenantSetupCommandHandler
    : IRequestHandler<CompleteTenantSetupCommand, TenantSettingsDto>
{
    /// <summary>
    /// The stored outcome uses the web (camelCase) shape the wire carries
    /// (<see cref="SetupOutcomeDto"/>): a retry after a lost race answers
    /// the same body.
    /// </summary>
    private static readonly JsonSerializerOptions OutcomeJson =
        new(JsonSerializerDefaults.Web);

    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IEnumerable<IVerticalSeeder> _seeders;
    private readonly IMemoryCache _cache;
    private readonly ILogger<CompleteTenantSetupCommandHandler> _logger;
    private readonly WorkflowBundleApplier _applier;
    private readonly Alnerio.Application.Common.Audit.IAuditOutcome _audit;
    private readonly IWorkflowBundleCollisionDetector _collisions;
    private readonly DesktopFirstRunFlag? _firstRunFlag;

    public CompleteTenantSetupCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IEnumerable<IVerticalSeeder> seeders,
        IMemoryCache cache,
        ILogger<CompleteTenantSetupCommandHandler> logger,
        WorkflowBundleApplier applier,
        Alnerio.Application.Common.Audit.IAuditOutcome audit,
        IWorkflowBundleCollisionDetector collisions,
        DesktopFirstRunFlag? firstRunFlag = null)
    {
        _tenant = tenant;
        _db = db;
        _seeders = seeders;
        _cache = cache;
        _logger = logger;
        _applier = applier;
        _audit = audit;
        _collisions = collisions;
        _firstRunFlag = firstRunFlag;
    }

    public async Task<TenantSettingsDto> Handle(CompleteTenantSetupCommand request, CancellationToken ct)
    {
        var tenantId = _tenant.TenantId;

        _logger.LogInformation("Completing tenant setup for tenant {TenantId}", tenantId);

        // SERIALIZABLE closes the read-then-write window: two concurrent
        // first finishes serialize on the shared range lock instead of
        // surfacing a 500 on the unique-name / bundle-key race — the loser
        // is recognized as a lost race and answered from the committed row.
        // The CAS flip stays in the transaction as defense in depth.
        (TenantSettings Settings, SetupOutcomeDto Outcome)? done = null;
        await using var tx = await _db.Database.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);

        try
        {
            // Flips only a row still marked incomplete, so at most one caller gets a non-zero
            // count; a tenant with no settings row also reads as zero and falls to the repeat
            // path, which then throws NotFound.
            var flipped = await _db.TenantSettings
                .Where(s => s.TenantId == tenantId && !s.IsSetupComplete)
                .ExecuteUpdateAsync(
                    u => u.SetProperty(s => s.IsSetupComplete, true),
                    ct);

            if (flipped > 0)
            {
                done = await LayOutShopAsync(request, tenantId, ct);
                await tx.CommitAsync(ct);
            }
            else
            {
                // Already complete — nothing to write; release the
                // transaction before answering the repeat.
                await tx.RollbackAsync(ct);
            }
        }
        catch (Exception ex) when (LostTheRace(ex, _collisions))
        {
            await RollbackQuietlyAsync(tx);
            // Drop whatever the aborted writes left tracked: the repeat
            // answer rebuilds settings from the committed row, and an
            // aborted tracked entity must not haunt the next SaveChanges.
            _db.ChangeTracker.Clear();
            // Clearing done matters: whatever the aborted lay-out returned must never be answered
            // as success, so the answer is rebuilt from the committed row.
            done = null;

            // A concurrent finish committed between the CAS read and the
            // transaction — answer from its committed row. A failed commit
            // with NOTHING committed is a real conflict, never a success.
            if (!await _db.TenantSettings.AsNoTracking()
                    .AnyAsync(s => s.TenantId == tenantId && s.IsSetupComplete, ct))
            {
                throw new ConflictException(
                    "CONCURRENCY_CONFLICT",
                    "The shop's configuration changed while setup was running; refresh and try again.");
            }
        }
        catch
        {
            // Any other failure rolls back the flip too, leaving the tenant incomplete so setup
            // can be retried.
            await RollbackQuietlyAsync(tx);
            throw;
        }

        // Reached with done null after a matched-zero flip or a recognized lost race; both answer
        // from the stored outcome.
        if (done is not { } result)
        {
            return await AnswerRepeatAsync(tenantId, ct);
        }

        var (settings, outcome) = result;

        // Post-commit follow-throughs (caches, first-run seed).
        _cache.Remove(FeatureFlagCache.Key(tenantId));
        // Runs after commit only, so a rolled-back setup never clears the first-run flag; the flag
        // is optional and absent hosts skip this.
        _firstRunFlag?.Clear();
        // Audit recording happens after commit and reads the department outside the transaction;
        // the default department is looked up only when one was created.
        await RecordOutcomeAsync(outcome, ct);

        _logger.LogInformation(
            "Tenant setup completed for tenant {TenantId}: departments {Starter}",
            tenantId, outcome.Starter);

        return new TenantSettingsDto(
            settings.BusinessName,
            settings.BusinessNameAr,
            settings.Address,
            settings.AddressAr,
            settings.Phone,
            settings.TaxId,
            settings.LogoUrl,
            settings.ReceiptFooter,
            settings.ReceiptFooterAr,
            settings.BaseCurrency,
            settings.DefaultLanguage,
            settings.RequireShiftForSales,
            settings.IsSetupComplete,
            settings.BusinessType,
            settings.TelemetryOptIn,
            outcome);
    }

    /// <summary>
    /// Lays the shop out inside the setup transaction: settings and
    /// vertical features first, then the shop-type starter and its stored
    /// outcome, then the optional sample data.
    /// </summary>
    private async Task<(TenantSettings Settings, SetupOutcomeDto Outcome)> LayOutShopAsync(
        CompleteTenantSetupCommand request, Guid tenantId, CancellationToken ct)
    {
        var settings = await _db.TenantSettings
            .FirstAsync(s => s.TenantId == tenantId, ct);

        // Form values are UI-language-derived, so the
        // wizard's English and Arabic halves ride explicitly — a missing
        // half stores null instead of mislabeling the other language.
        settings.Update(
            request.BusinessNameEn ?? request.BusinessNameAr,
            request.BusinessNameAr,
            null,
            request.Address,
            request.Phone,
            request.TaxId,
            request.LogoUrl,
            request.ReceiptFooterEn,
            request.ReceiptFooterAr,
            settings.BaseCurrency,
            request.Language ?? settings.DefaultLanguage,
            settings.RequireShiftForSales);

        settings.SetBusinessType(request.BusinessType);
        settings.MarkSetupComplete();
        settings.SetTelemetryOptIn(request.TelemetryOptIn);

        // Business type is setup metadata, not a third entitlement source:
        // its profile seeds FeatureFlag rows (base + overlay), never
        // FeatureBinding — so the two ledgers can never disagree.
        await TenantInitializer.UpdateFeaturesForVerticalAsync(_db, tenantId, request.BusinessType, ct);

        // Saves settings and feature rows before the starter runs, so the starter reads the
        // business type and features already in this transaction.
        await _db.SaveChangesAsync(ct);

        // The lay-out itself: the chosen shop type starts every selected
        // serving mode in one pass and applies the type's default bundles.
        var outcome = await ShopTypeStarter.StartAsync(_db, tenantId,
            new ShopTypeStart(
                request.BusinessType, request.ServingModes, request.TableCount,
                _tenant.UserId),
            _applier, ct);

        // Persist the outcome for the repeat path (never leaves this
        // transaction — rollback leaves it null and the repeat answers the
        // canonical error).
        settings.RecordSetupOutcome(JsonSerializer.Serialize(outcome, OutcomeJson));
        await _db.SaveChangesAsync(ct);

        // Optional sample data stays its own opt-in seed (it is demo data,
        // not part of the shop layout).
        if (request.SeedSampleData)
        {
            // Sample data needs a branch; without one, or without a seeder for this business type,
            // the opt-in is silently skipped.
            var branch = await _db.Branches.AsNoTracking()
                .FirstOrDefaultAsync(b => b.TenantId == tenantId, ct);

            if (branch is not null)
            {
                // Takes the first seeder matching the type; with duplicates registered, only the
                // first runs.
                var seeder = _seeders.FirstOrDefault(s => s.BusinessType == request.BusinessType);
                if (seeder is not null)
                {
                    _logger.LogInformation(
                        "Seeding {BusinessType} sample data for tenant {TenantId}",
                        request.BusinessType, tenantId);
                    await seeder.SeedAsync(tenantId, branch.Id, ct);
                }
            }
        }

        return (settings, outcome);
    }

    /// <summary>
    /// The repeat answer for a caller whose CAS flip matched nothing: the
    /// transaction that won already laid the layout out, so this returns
    /// THAT outcome from the outcome column — the same body as the winner's
    /// — and writes NOTHING new: audit carries a replayed flag, never
    /// starter{}. A CAS matched-zero AND outcome null keeps the canonical
    /// already-complete error.
    /// </summary>
    private async Task<TenantSettingsDto> AnswerRepeatAsync(Guid tenantId, CancellationToken ct)
    {
        var existing = await _db.TenantSettings.AsNoTracking()
            .FirstOrDefaultAsync(x => x.TenantId == tenantId, ct)
            ?? throw new NotFoundException(nameof(TenantSettings), tenantId);

        // A complete tenant with no stored outcome answers the canonical already-complete error
        // instead of inventing a body.
        if (existing.SetupOutcomeJson is null)
        {
            throw new DomainException("SETUP_ALREADY_COMPLETE", "Tenant setup has already been completed.");
        }

        var stored = ReadStoredOutcome(existing.SetupOutcomeJson);
        if (stored is null)
        {
            _logger.LogWarning(
                "Tenant {TenantId}: the stored setup outcome could not be read; answering already-complete",
                tenantId);
            throw new DomainException("SETUP_ALREADY_COMPLETE", "Tenant setup has already been completed.");
        }

        // Marks the audit entry as a replay; the repeat path records no starter fields and writes
        // nothing to the database.
        _audit.Replayed();

        return new TenantSettingsDto(
            existing.BusinessName,
            existing.BusinessNameAr,
            existing.Address,
            existing.AddressAr,
            existing.Phone,
            existing.TaxId,
            existing.LogoUrl,
            existing.ReceiptFooter,
            existing.ReceiptFooterAr,
            existing.BaseCurrency,
            existing.DefaultLanguage,
            existing.RequireShiftForSales,
            existing.IsSetupComplete,
            existing.BusinessType,
            existing.TelemetryOptIn,
            stored);
    }

    /// <summary>
    /// A missing list reads as empty and the body is otherwise returned
    /// verbatim. A body without a starter, or unreadable content, yields
    /// null, so the repeat path answers the canonical already-complete error
    /// and the settings reads report no outcome.
    /// </summary>
    internal static SetupOutcomeDto? ReadStoredOutcome(string json)
    {
        try
        {
            var parsed = JsonSerializer.Deserialize<SetupOutcomeDto>(json, OutcomeJson);
            // A parsed body with no Starter is treated as unreadable, so an outcome stored without
            // a starter answers already-complete rather than a partial success.
            return parsed?.Starter is null ? null : parsed.WithMissingListsEmpty();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A first finish that lost the race never answers success: whichever
    /// unique index the concurrent write tripped, or the transaction abort
    /// itself, collapses to the one canonical "already completed" signal.
    /// </summary>
    public static bool LostTheRace(
        Exception ex, IWorkflowBundleCollisionDetector collisions) =>
        collisions.IsLostRace(ex) ||
            (ex is ConflictException { Code: "CONCURRENCY_CONFLICT" });

    private static async Task RollbackQuietlyAsync(IDbContextTransaction tx)
    {
        try
        {
            // Uses CancellationToken.None so a cancelled request still releases the transaction.
            await tx.RollbackAsync(CancellationToken.None);
        }
        catch (InvalidOperationException)
        {
            // The transaction is already finished; there is nothing to undo.
        }
    }

    /// <summary>
    /// Writes the setup outcome to the audit entry and, when a default
    /// department was created, names it in both languages.
    /// </summary>
    private async Task RecordOutcomeAsync(SetupOutcomeDto outcome, CancellationToken ct)
    {
        _audit.Set("starterOutcome", outcome.Starter);
        _audit.Set("appliedBundles", outcome.AppliedBundles);
        _audit.Set("defaultDepartmentId", outcome.DefaultDepartmentId);
        if (outcome.SkippedReason is not null)
        {
            _audit.Set("starterSkippedReason", outcome.SkippedReason);
        }

        // No default department means there is nothing to name in the audit entry.
        if (outcome.DefaultDepartmentId is not { } departmentId)
        {
            return;
        }

        var department = await _db.Departments.AsNoTracking()
            .Where(d => d.Id == departmentId)
            .Select(d => new { d.NameAr, d.NameEn })
            .FirstOrDefaultAsync(ct);

        // A department missing from the read is left unnamed rather than failing the
        // already-committed setup.
        if (department is not null)
        {
            _audit.Name(departmentId, "Department", department.NameAr, department.NameEn);
        }
    }
}
