/*
 * Returns the current tenant's settings as a DTO and creates the settings row first if it does not
 * exist. The row is read without change tracking, keyed by the tenant id from the current-tenant
 * service. When no row exists, the tenant's metadata supplies the name, currency and language for
 * a new row, which is saved before mapping. Fixed fallbacks are used when the metadata is absent
 * too.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Queries;

public class GetTenantSettingsQueryHandler : IRequestHandler<GetTenantSettingsQuery, TenantSettingsDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<GetTenantSettingsQueryHandler> _logger;

    public GetTenantSettingsQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<GetTenantSettingsQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<TenantSettingsDto> Handle(GetTenantSettingsQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Getting tenant settings");

        // The entity is only read for mapping on this path, so tracking is skipped.
        var settings = await _db.TenantSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(s => s.TenantId == _tenant.TenantId, ct);

        // Self-heal for pre-v1 tenants (and standalone SQLite installs that
        // skipped the control-plane seed): if a tenant_metadata row exists
        // the business was registered, but the single-db TenantSettings row
        // was never written. Create it from the metadata instead of making
        // the branded UI think the business was lost.
        if (settings is null)
        {
            // The metadata is used only to seed the new row, so a missing metadata row is not an
            // error.
            var meta = await _db.TenantMetadata
                .AsNoTracking()
                .FirstOrDefaultAsync(t => t.TenantId == _tenant.TenantId, ct);

            _logger.LogWarning(
                "TenantSettings missing for tenant {TenantId} — creating default row (metadata {Found})",
                _tenant.TenantId, meta is null ? "absent" : "present");

            // With no metadata, the new row gets business name "My Business", currency "EGP" and
            // language "ar".
            settings = Domain.Settings.Entities.TenantSettings.Create(
                _tenant.TenantId,
                businessName: meta?.Name ?? "My Business",
                baseCurrency: meta?.BaseCurrency ?? "EGP",
                defaultLanguage: meta?.DefaultLanguage ?? "ar");
            _db.TenantSettings.Add(settings);
            // Saving here means later calls find the row instead of creating another one; if the
            // save throws, no DTO is returned.
            await _db.SaveChangesAsync(ct);
        }

        // A null setup outcome stays null; a stored one is decoded by the setup command handler's
        // reader.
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
            settings.SetupOutcomeJson is null ? null : Commands.CompleteTenantSetupCommandHandler.ReadStoredOutcome(settings.SetupOutcomeJson));
    }
}
