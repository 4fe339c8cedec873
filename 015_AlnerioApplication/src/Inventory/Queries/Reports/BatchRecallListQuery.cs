/*
 * Returns one page of the current tenant's batch recalls, newest first, optionally narrowed to one
 * exact status. The query record carries the paging inputs and, through explicit interface
 * members, declares a required feature and permission. The handler builds a non-tracking query
 * scoped to the tenant, counts the matching rows, then fetches only the requested slice projected
 * into DTOs.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.Commands;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries.Reports;

/// <summary>Paged list of batch recalls.</summary>
public record BatchRecallListQuery(
    int Page = 1,
    int PageSize = 20,
    string? Status = null)
    : IRequest<PagedResult<BatchRecallDto>>, IRequireFeature, IRequirePermission
{
    string IRequireFeature.RequiredFeature => "Pharmacy";
    string IRequirePermission.RequiredPermission => "pharmacy:view";
}

public class BatchRecallListQueryHandler
    : IRequestHandler<BatchRecallListQuery, PagedResult<BatchRecallDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<BatchRecallListQueryHandler> _logger;

    public BatchRecallListQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<BatchRecallListQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<PagedResult<BatchRecallDto>> Handle(BatchRecallListQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing batch recalls");

        var query = _db.BatchRecalls.AsNoTracking()
            .Where(r => r.TenantId == _tenant.TenantId);

        // An empty status string counts the same as null, so no status filter is applied.
        if (!string.IsNullOrEmpty(request.Status))
            query = query.Where(r => r.Status == request.Status);

        query = query.OrderByDescending(r => r.InitiatedAt);

        // The count runs before Skip/Take, so the total covers every matching row, not just this
        // page.
        var total = await query.CountAsync(ct);
        // The inputs are normalized here, after counting: Page 0 becomes 1, PageSize 500 becomes
        // 100, and PageSize 0 becomes 1.
        var page = Math.Max(1, request.Page);
        var pageSize = Math.Clamp(request.PageSize, 1, 100);

        var items = await query
            .Skip((page - 1) * pageSize).Take(pageSize)
            .Select(r => new BatchRecallDto(
                r.Id, r.LotNumber, r.ManufacturerName, r.Reason, r.Status,
                r.AffectedBatchCount, r.AffectedQuantity,
                r.InitiatedByUserId, r.InitiatedAt))
            .ToListAsync(ct);

        // The result reports the normalized page and size, not the raw request values.
        return new PagedResult<BatchRecallDto>(items, total, page, pageSize);
    }
}
