/*
 * Lists a product's daily availability configurations, using the ledger's today as the lower date
 * threshold.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>A product's daily availability configurations, starting from today.</summary>
public sealed class GetProductDailyAvailabilityQueryHandler(
    ITenantDbContext db,
    DailyAvailabilityLedger ledger)
    : IRequestHandler<GetProductDailyAvailabilityQuery, List<ProductDailyAvailabilityDto>>
{
    public async Task<List<ProductDailyAvailabilityDto>> Handle(
        GetProductDailyAvailabilityQuery request, CancellationToken ct)
    {
        // Today comes from the ledger, not the system clock, so both handlers here use the same
        // current day.
        var threshold = await ledger.TodayAsync(ct);
        return await DailyAvailabilityQueries.ConfigurationsAsync(db, request.ProductId, ct, threshold);
    }
}
