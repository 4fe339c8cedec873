/*
 * Returns every printer routing row of the current tenant, unpaged and in no set order, each
 * reduced to its id, printer, category and print format. Nothing in the request filters the
 * result.
 */
using Alnerio.Application.Printing.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Printing.Queries;

public class ListPrinterRoutingsQueryHandler :
    IRequestHandler<ListPrinterRoutingsQuery, List<PrinterRoutingDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public ListPrinterRoutingsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<List<PrinterRoutingDto>> Handle(ListPrinterRoutingsQuery request, CancellationToken ct)
    {
        // AsNoTracking keeps these read-only rows out of the change tracker, and the tenant filter
        // is applied inside the database query.
        return await _db.PrinterRoutings.AsNoTracking()
            .Where(r => r.TenantId == _tenant.TenantId)
            .Select(r => new PrinterRoutingDto(r.Id, r.PrinterId, r.CategoryId, r.PrintFormat))
            .ToListAsync(ct);
    }
}
