/*
 * Counts the current tenant's open tickets that still hold a product: after confirming the product
 * exists for that tenant, it counts tickets whose IDs appear in a subquery of active order lines.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Queries;

/// <summary>
/// Handles <see cref="GetProductOpenTicketsQuery"/>. Counts distinct tickets holding
/// non-voided, non-cancelled order lines for the product. Single bounded query — never
/// enumerates ticket lines.
/// </summary>
public sealed class GetProductOpenTicketsQueryHandler
    : IRequestHandler<GetProductOpenTicketsQuery, ProductOpenTicketsDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public GetProductOpenTicketsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<ProductOpenTicketsDto> Handle(GetProductOpenTicketsQuery request, CancellationToken ct)
    {
        // Tenant-scoped, so another tenant's product ID yields NotFound instead of a zero count.
        var productExists = await _db.Products
            .AsNoTracking()
            .AnyAsync(p => p.Id == request.ProductId && p.TenantId == _tenant.TenantId, ct);
        if (!productExists) throw new NotFoundException("Product", request.ProductId);

        // Not executed here; it becomes a subquery of the count below, which supplies the tenant
        // filter these lines lack.
        var holding = _db.OrderLines
            .AsNoTracking()
            .Where(o => o.ProductId == request.ProductId && o.State != "Voided" && o.State != "Cancelled")
            .Select(o => o.TicketId)
            .Distinct();
        // Example: two active lines on one open ticket plus one on a closed ticket count as 1.
        var openTickets = await _db.Tickets
            .AsNoTracking()
            .Where(t => t.TenantId == _tenant.TenantId && t.State != "Closed" && t.State != "Voided"
                        && holding.Contains(t.Id))
            .CountAsync(ct);

        return new ProductOpenTicketsDto(request.ProductId, openTickets);
    }
}
