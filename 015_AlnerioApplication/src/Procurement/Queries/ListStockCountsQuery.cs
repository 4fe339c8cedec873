/*
 * Returns one page of the current tenant's stock counts, newest first, optionally filtered by
 * status and branch. The handler builds a no-tracking, tenant-scoped query that includes each
 * count's lines, counts all matches, fetches one page, and passes the page's entities and the
 * context to the mapper to build the DTOs.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Procurement.Mapping;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Queries;

public record ListStockCountsQuery(
    int Page = 1,
    int PageSize = 50,
    string? Status = null,
    Guid? BranchId = null) : IRequest<PagedResult<StockCountDto>>, IRequirePermission
{
    /// <summary>
    /// Requires the procurement view permission, exposed only through the explicit interface
    /// member.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:view";
}

public class ListStockCountsQueryHandler : IRequestHandler<ListStockCountsQuery, PagedResult<StockCountDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<ListStockCountsQueryHandler> _logger;

    public ListStockCountsQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<ListStockCountsQueryHandler> logger)
    { _tenant = tenant; _db = db; _logger = logger; }

    public async Task<PagedResult<StockCountDto>> Handle(ListStockCountsQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing stock counts for tenant {TenantId}", _tenant.TenantId);

        var query = _db.StockCounts
            .AsNoTracking()
            .Include(c => c.Lines)
            .Where(c => c.TenantId == _tenant.TenantId);
        // A null, empty or whitespace-only status applies no status filter.
        if (!string.IsNullOrWhiteSpace(request.Status))
            query = query.Where(c => c.Status == request.Status);
        if (request.BranchId is not null)
            query = query.Where(c => c.BranchId == request.BranchId.Value);

        // The total is counted over all filtered rows before paging, so it reports every match,
        // not just this page.
        var total = await query.CountAsync(ct);
        // Page size is capped at 500, so a request for 1000 yields pages of 500, and the result
        // reports that capped value.
        var pageSize = Math.Min(request.PageSize, 500);
        var entities = await query
            .OrderByDescending(c => c.CreatedAt)
            .Skip((request.Page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        var items = await StockCountDtoMapper.BuildPageAsync(_db, entities, ct);
        return new PagedResult<StockCountDto>(items, total, request.Page, pageSize);
    }
}
