/*
 * Returns every scale barcode rule of the current tenant as DTOs in a fixed display order.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.ScaleBarcodes;

public sealed class ListScaleBarcodeRulesQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db)
    : IRequestHandler<ListScaleBarcodeRulesQuery, List<ScaleBarcodeRuleDto>>
{
    public async Task<List<ScaleBarcodeRuleDto>> Handle(ListScaleBarcodeRulesQuery request, CancellationToken ct)
    {
        // The query is read-only, so change tracking is skipped. Descending on a bool puts active
        // rules first. Ties are then broken by SortOrder and then by Prefix, so an active rule
        // with SortOrder 2 lists before an inactive one with SortOrder 1.
        var rules = await db.ScaleBarcodeRules
            .AsNoTracking()
            .Where(r => r.TenantId == tenant.TenantId)
            .OrderByDescending(r => r.IsActive)
            .ThenBy(r => r.SortOrder)
            .ThenBy(r => r.Prefix)
            .ToListAsync(ct);
        return rules.Select(r => ScaleBarcodeRuleMapping.ToDto(r)).ToList();
    }
}
