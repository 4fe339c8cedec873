/*
 * Loads the tenant's settings row tracked, so the updates below are written by SaveChangesAsync.
 * It creates and adds a row when none exists. The two auto-print flags are always overwritten,
 * while the two printing behaviour values change only when the request supplies them. The response
 * is then built from the saved entity.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Printing.Enums;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Updates the current tenant's receipt printing settings and returns the stored values; a tenant
/// without a settings row gets a new row, named from its metadata as the settings read does.
/// </summary>
public class SetReceiptPrintingSettingsCommandHandler : IRequestHandler<SetReceiptPrintingSettingsCommand, ReceiptPrintingSettingsDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;

    public SetReceiptPrintingSettingsCommandHandler(ITenantDbContext db, ICurrentTenantService tenant)
    {
        _db = db;
        _tenant = tenant;
    }

    public async Task<ReceiptPrintingSettingsDto> Handle(SetReceiptPrintingSettingsCommand request, CancellationToken ct)
    {
        TenantSettings? settings = await _db.TenantSettings
            .FirstOrDefaultAsync(s => s.TenantId == _tenant.TenantId, ct);
        if (settings is null)
        {
            var meta = await _db.TenantMetadata.AsNoTracking().FirstOrDefaultAsync(t => t.TenantId == _tenant.TenantId, ct);
            // With no metadata either, the fixed name, currency and language shown here are used.
            settings = TenantSettings.Create(_tenant.TenantId, meta?.Name ?? "My Business", meta?.BaseCurrency ?? "EGP", meta?.DefaultLanguage ?? "ar");
            _db.TenantSettings.Add(settings);
        }

        // Both flags come straight from the request; there is no keep-current option for them.
        settings.SetAutoPrintSlips(request.AutoPrintRefundSlip, request.AutoPrintReturnSlip);
        // A null request value keeps the stored one. Example: ConfirmPrintJobsAbove null with
        // PrintKitchenVoidSlips false changes only the void-slip setting.
        settings.SetPrintingBehaviour(request.ConfirmPrintJobsAbove ?? settings.ConfirmPrintJobsAbove,
            request.PrintKitchenVoidSlips ?? settings.PrintKitchenVoidSlips);
        await _db.SaveChangesAsync(ct);

        // Read from the entity, so the result shows merged values, including any kept by the null
        // fallbacks.
        return new ReceiptPrintingSettingsDto(settings.AutoPrintRefundSlip, settings.AutoPrintReturnSlip,
            settings.ConfirmPrintJobsAbove, settings.PrintKitchenVoidSlips);
    }
}
