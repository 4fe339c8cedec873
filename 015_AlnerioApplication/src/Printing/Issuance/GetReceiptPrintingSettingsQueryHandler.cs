/*
 * Answers the receipt-printing settings query for the current tenant by projecting that tenant's
 * TenantSettings row straight into the DTO, with no change tracking. If the tenant has no row yet,
 * a fixed default DTO is returned, so callers never receive null.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Reads the tenant's receipt-printing settings, falling back to defaults when no row has been
/// written yet.
/// </summary>
public class GetReceiptPrintingSettingsQueryHandler : IRequestHandler<GetReceiptPrintingSettingsQuery, ReceiptPrintingSettingsDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;

    public GetReceiptPrintingSettingsQueryHandler(ITenantDbContext db, ICurrentTenantService tenant)
    {
        _db = db;
        _tenant = tenant;
    }

    public async Task<ReceiptPrintingSettingsDto> Handle(GetReceiptPrintingSettingsQuery request, CancellationToken ct)
    {
        var dto = await _db.TenantSettings.AsNoTracking()
            .Where(s => s.TenantId == _tenant.TenantId)
            .Select(s => new ReceiptPrintingSettingsDto(
                s.AutoPrintRefundSlip,
                s.AutoPrintReturnSlip,
                s.ConfirmPrintJobsAbove,
                s.PrintKitchenVoidSlips))
            .FirstOrDefaultAsync(ct);

        // FirstOrDefaultAsync gives null when no row matches. The defaults then follow the DTO's
        // constructor order: false for the refund slip, false for the return slip, 4 for
        // ConfirmPrintJobsAbove and true for kitchen void slips.
        return dto ?? new ReceiptPrintingSettingsDto(false, false, 4, true);
    }
}
