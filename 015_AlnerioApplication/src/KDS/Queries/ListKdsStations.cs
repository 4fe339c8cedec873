/*
 * Answers a query for the current tenant's kitchen display stations, optionally narrowed to one
 * branch. The query record declares a feature key and a permission key through explicit interface
 * members. The handler reads the stations without change tracking, sorts them and maps each one to
 * a DTO.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.KDS.Queries;

public record ListKdsStationsQuery(Guid? BranchId)
    : IRequest<List<KdsStationDto>>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// These are explicit interface implementations, so the keys are reachable only through the
    /// interfaces and are not public members of the record.
    /// </summary>
    string IRequireFeature.RequiredFeature => "KitchenDisplay";
    string IRequirePermission.RequiredPermission => "kds:view";
}

public class ListKdsStationsQueryHandler : IRequestHandler<ListKdsStationsQuery, List<KdsStationDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ListKdsStationsQueryHandler> _logger;

    public ListKdsStationsQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ListKdsStationsQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<List<KdsStationDto>> Handle(ListKdsStationsQuery request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Listing KDS stations for tenant {TenantId}",
            _tenant.TenantId);

        // The tenant filter always applies, so no other tenant's stations are returned.
        var query = _db.KdsStations
            .AsNoTracking()
            .Where(s => s.TenantId == _tenant.TenantId);

        // A null BranchId skips this filter, so stations from every branch of the tenant are
        // returned.
        if (request.BranchId.HasValue)
        {
            query = query.Where(s => s.BranchId == request.BranchId.Value);
        }

        // SortOrder decides position and Name breaks ties, so two stations with SortOrder 1 come
        // out alphabetically.
        var stations = await query
            .OrderBy(s => s.SortOrder)
            .ThenBy(s => s.Name)
            .ToListAsync(ct);

        // Mapping runs in memory after ToListAsync, so the DTO constructor is never translated
        // into SQL.
        return stations
            .Select(s => new KdsStationDto(
                s.Id,
                s.BranchId,
                s.Name,
                s.NameAr,
                s.SortOrder,
                s.IsActive,
                s.IsDefault,
                s.TimingThresholds,
                s.DisplayConfig,
                s.AlertConfig,
                s.AutoBumpMinutes))
            .ToList();
    }
}
