/*
 * Reports one product's sales activity over a window of business days ending today, for the
 * current tenant only. It first checks that the tenant owns the product, then turns the day window
 * into a UTC range through the tenant's business calendar. It narrows the tenant's tickets with
 * SoldTickets.SoldBetween and reads this product's lines with ProductSalesLines.ReadAsync. It then
 * groups the lines by unit code and adds the summed price and the tenant's base currency.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.POS.Queries;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Queries;

/// <summary>Per-product sales activity over the last <c>Days</c> business days (enterprise product-detail).</summary>
public sealed class GetProductActivityQueryHandler : IRequestHandler<GetProductActivityQuery, ProductActivityDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    public GetProductActivityQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, IBusinessCalendarProvider calendar)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
    }

    public async Task<ProductActivityDto> Handle(GetProductActivityQuery request, CancellationToken ct)
    {
        // An unknown or cross-tenant product is a flat 404, not an empty success payload.
        bool isOwn = await _db.Products.AsNoTracking()
            .AnyAsync(p => p.Id == request.ProductId && p.TenantId == _tenant.TenantId, ct);
        if (!isOwn) throw new NotFoundException("Product", request.ProductId);

        var cal = await _calendar.GetAsync(ct);
        var today = cal.Today();
        // Both ends of the window are included: with Days = 7 and today D, start is D minus 6,
        // which covers seven days; with Days = 1, start is today.
        var start = today.AddDays(-(request.Days - 1));
        var (fromUtc, toUtc) = cal.RangeUtc(start, today);

        var sold = SoldTickets.SoldBetween(_db.Tickets.AsNoTracking()
            .Where(t => t.TenantId == _tenant.TenantId), _db, fromUtc, toUtc);
        var lines = await ProductSalesLines.ReadAsync(_db, sold, request.ProductId, ct);

        var byUnit = lines
            .GroupBy(l => l.UnitCode)
            .Select(g => new ProductActivityQuantityDto(
                g.Key,
                g.Sum(l => l.Quantity),
                g.Any(l => l.TimedMinutes.HasValue) ? g.Sum(l => l.TimedMinutes.GetValueOrDefault()) : null))
            .OrderByDescending(q => q.Quantity)
            .ToList();

        var baseCurrency = await _db.TenantSettings.AsNoTracking()
            .Where(s => s.TenantId == _tenant.TenantId)
            .Select(s => s.BaseCurrency)
            .FirstOrDefaultAsync(ct) ?? "EGP";

        return new ProductActivityDto(
            request.ProductId, start, today,
            lines.Sum(l => l.TotalPrice),
            baseCurrency,
            byUnit);
    }
}
