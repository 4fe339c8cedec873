/*
 * Creates or updates the current tenant's settings row from a command and returns the saved state
 * as a DTO. The command declares that it needs the "settings:manage" permission and marks itself
 * auditable. The handler finds the settings row by tenant id, or creates one, and applies every
 * field. It then sets the telemetry flag, clears queued telemetry events on opt-out, and copies a
 * few fields onto the tenant metadata row. All of these changes are saved with a single
 * SaveChangesAsync call.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.Queries;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Telemetry.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Identity.Commands;

/// <summary>
/// Command to update or create tenant settings for the current tenant.
/// </summary>
public record UpdateTenantSettingsCommand(
    string Name,
    string NameAr,
    string Address,
    string AddressAr,
    string Phone,
    string TaxId,
    string? LogoUrl,
    string ReceiptFooter,
    string ReceiptFooterAr,
    string BaseCurrency,
    string DefaultLanguage,
    bool RequireShiftForSales,
    bool TelemetryOptIn)
    : IRequest<TenantSettingsDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Implemented explicitly, so the permission string is reachable only through
    /// IRequirePermission and not as a public member of the command.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class UpdateTenantSettingsCommandHandler : IRequestHandler<UpdateTenantSettingsCommand, TenantSettingsDto>
{
    /// <summary>
    /// The tenant id from here is the key for both the settings lookup and the metadata lookup, and
    /// it is stamped onto a newly created settings row.
    /// </summary>
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<UpdateTenantSettingsCommandHandler> _logger;

    public UpdateTenantSettingsCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<UpdateTenantSettingsCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<TenantSettingsDto> Handle(UpdateTenantSettingsCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Updating tenant settings for tenant {TenantId}", _tenant.TenantId);

        // A null result means this tenant has no settings row yet, and that selects the create
        // branch below.
        var settings = await _db.TenantSettings
            .FirstOrDefaultAsync(s => s.TenantId == _tenant.TenantId, ct);

        if (settings is null)
        {
            // Create takes only the name, currency and language, so Update is called right after
            // it to fill the remaining fields. New and existing rows then end up with the same
            // values.
            settings = TenantSettings.Create(
                _tenant.TenantId,
                request.Name,
                request.BaseCurrency,
                request.DefaultLanguage);

            settings.Update(
                request.Name, request.NameAr, request.Address, request.AddressAr,
                request.Phone, request.TaxId, request.LogoUrl,
                request.ReceiptFooter, request.ReceiptFooterAr,
                request.BaseCurrency, request.DefaultLanguage, request.RequireShiftForSales);

            // Add only starts tracking the new entity; nothing is inserted until SaveChangesAsync
            // runs.
            _db.TenantSettings.Add(settings);
        }
        else
        {
            settings.Update(
                request.Name, request.NameAr, request.Address, request.AddressAr,
                request.Phone, request.TaxId, request.LogoUrl,
                request.ReceiptFooter, request.ReceiptFooterAr,
                request.BaseCurrency, request.DefaultLanguage, request.RequireShiftForSales);
        }

        // Runs on both branches, after Create or Update, so the flag is applied whether the row is
        // new or existing.
        settings.SetTelemetryOptIn(request.TelemetryOptIn);

        // When opting out, drop any telemetry event rows that were queued while
        // opt-in was on but never reached the server. This keeps the
        // promise implied by "no further data will be sent" — without it,
        // the next outbox drain after re-opt-in would deliver every queued
        // row from the previous opt-in window. Same transaction as the
        // flag write so the two never drift.
        if (!request.TelemetryOptIn)
        {
            // Outbox rows are loaded so RemoveRange can mark them deleted. Only rows whose Kind
            // equals Event match; the enum values are compared as integers, and rows of other
            // kinds stay queued.
            var staleRows = await _db.TelemetryOutbox
                .Where(e => (int)e.Kind == (int)Alnerio.Domain.Telemetry.Enums.TelemetryOutboxKind.Event)
                .ToListAsync(ct);
            _db.TelemetryOutbox.RemoveRange(staleRows);
        }

        // Also update the legacy TenantMetadata table so the tenant resolver works
        var metadata = await _db.TenantMetadata
            .FirstOrDefaultAsync(t => t.TenantId == _tenant.TenantId, ct);

        // When no metadata row exists, none is created. Only name, base currency, default language
        // and the shift rule are mirrored; the Arabic and receipt fields live only in settings.
        if (metadata is not null)
        {
            metadata.Name = request.Name;
            metadata.BaseCurrency = request.BaseCurrency;
            metadata.DefaultLanguage = request.DefaultLanguage;
            metadata.RequireShiftForSales = request.RequireShiftForSales;
        }

        // If the call is cancelled or fails before this point, none of the insert, update, outbox
        // deletes or metadata edits are written.
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Tenant settings updated successfully for tenant {TenantId}", _tenant.TenantId);

        // The DTO is read back from the entity, not from the request. The stored setup outcome is
        // parsed only when its JSON is present; otherwise the DTO carries null.
        return new TenantSettingsDto(
            settings.BusinessName, settings.BusinessNameAr,
            settings.Address, settings.AddressAr,
            settings.Phone, settings.TaxId, settings.LogoUrl,
            settings.ReceiptFooter, settings.ReceiptFooterAr,
            settings.BaseCurrency, settings.DefaultLanguage,
            settings.RequireShiftForSales, settings.IsSetupComplete,
            settings.BusinessType, settings.TelemetryOptIn,
            settings.SetupOutcomeJson is null ? null : CompleteTenantSetupCommandHandler.ReadStoredOutcome(settings.SetupOutcomeJson));
    }
}
