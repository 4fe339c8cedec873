/*
 * Returns the current tenant's units of measurement: rows are read without change tracking,
 * filtered by tenant, sorted, capped, and mapped to DTOs, while the request declares its required
 * feature and permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries;

/// <summary>
/// Lists <see cref="Domain.Inventory.Entities.UnitOfMeasurement"/> definitions
/// for the current tenant.
/// </summary>
public record ListUomsQuery : IRequest<List<UomDto>>, IRequireFeature, IRequirePermission
{
    /// <summary>
    /// Explicit interface implementations keep these values off the record's public surface,
    /// reachable only through the interfaces.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "inventory:view";
}

public class ListUomsQueryHandler : IRequestHandler<ListUomsQuery, List<UomDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ListUomsQueryHandler> _logger;

    public ListUomsQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ListUomsQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<List<UomDto>> Handle(ListUomsQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing UOMs for tenant {TenantId}", _tenant.TenantId);

        // Descending on a boolean puts base units before others within each group, then names
        // ascending; Take(1000) silently drops anything past the first 1000 in that order.
        var rows = await _db.UnitsOfMeasurement
            .AsNoTracking()
            .Where(u => u.TenantId == _tenant.TenantId)
            .OrderBy(u => u.GroupName)
            .ThenByDescending(u => u.IsBaseUnit)
            .ThenBy(u => u.Name)
            .Take(1000)
            .ToListAsync(ct);

        // Mapping runs in memory after ToListAsync, so the DTO constructor is not translated into
        // SQL.
        return rows.Select(u => new UomDto(
            u.Id, u.GroupName, u.Name, u.NameAr, u.ConversionFactor, u.IsBaseUnit
        )).ToList();
    }
}
