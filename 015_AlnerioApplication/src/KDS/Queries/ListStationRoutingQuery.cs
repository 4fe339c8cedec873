/*
 * Lists the routing overrides stored for one station in the current tenant. The query record
 * declares the feature and permission it requires, and the handler projects matching rows straight
 * into DTOs.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.KDS.Queries;

/// <summary>
/// Lists all item-routing overrides configured for a station. Station must belong to the
/// caller's tenant; cross-tenant ids return an empty list (filter rejects them).
/// </summary>
public record ListStationRoutingQuery(Guid StationId)
    : IRequest<List<KdsStationRoutingDto>>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// These names are exposed only through explicit interface implementations, so they are
    /// readable only through IRequireFeature and IRequirePermission.
    /// </summary>
    string IRequireFeature.RequiredFeature => "KitchenDisplay";
    string IRequirePermission.RequiredPermission => "kds:view";
}

public class ListStationRoutingQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<ListStationRoutingQueryHandler> logger)
    : IRequestHandler<ListStationRoutingQuery, List<KdsStationRoutingDto>>
{
    public async Task<List<KdsStationRoutingDto>> Handle(ListStationRoutingQuery request, CancellationToken ct)
    {
        logger.LogInformation(
            "Listing station routing for station {StationId}, tenant {TenantId}",
            request.StationId, tenant.TenantId);

        // An unknown station id, or one from another tenant, returns an empty list rather than
        // throwing, unlike the routed-elsewhere handler.
        return await db.KdsStationRoutings.AsNoTracking()
            .Where(r => r.StationId == request.StationId && r.TenantId == tenant.TenantId)
            .Select(r => new KdsStationRoutingDto(r.Id, r.StationId, r.CategoryId, r.ProductId))
            .ToListAsync(ct);
    }
}
