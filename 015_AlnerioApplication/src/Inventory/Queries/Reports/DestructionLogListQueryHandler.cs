/*
 * Lists the current tenant's destruction logs. It reads them without change tracking, applies the
 * optional item and recall filters, counts the matches, and returns one page of DTOs ordered
 * newest first.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Inventory.Commands;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries.Reports;

public class DestructionLogListQueryHandler : IRequestHandler<DestructionLogListQuery, PagedResult<DestructionLogDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<DestructionLogListQueryHandler> _logger;

    public DestructionLogListQueryHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<DestructionLogListQueryHandler> logger)
    { _tenant = tenant; _db = db; _logger = logger; }

    public async Task<PagedResult<DestructionLogDto>> Handle(DestructionLogListQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing destruction logs");

        // The later filters are added onto this tenant filter, so neither the count nor the page
        // includes other tenants' rows.
        var query = _db.DestructionLogs.AsNoTracking()
            .Where(d => d.TenantId == _tenant.TenantId);

        if (request.ItemId.HasValue)
            query = query.Where(d => d.InventoryItemId == request.ItemId.Value);
        if (request.RecallId.HasValue)
            query = query.Where(d => d.BatchRecallId == request.RecallId.Value);

        query = query.OrderByDescending(d => d.DestroyedAt);

        // The count runs before Skip/Take, so the total covers every filtered row, not just the
        // returned page.
        var totalCount = await query.CountAsync(ct);
        var page = Math.Max(1, request.Page);
        var pageSize = Math.Clamp(request.PageSize, 1, 100);

        // For example, Page 3 with PageSize 500 is clamped to pageSize 100 and skips 200 rows; a
        // Page of 0 or less is treated as 1.
        var items = await query.Skip((page - 1) * pageSize).Take(pageSize)
            .Select(d => new DestructionLogDto(
                d.Id, d.BatchStockId, d.InventoryItemId, d.BatchNumber,
                d.QuantityDestroyed, d.DestructionMethod, d.Reason,
                d.BatchRecallId, d.DestroyedByUserId, d.WitnessName,
                d.DestroyedAt, d.Notes))
            .ToListAsync(ct);

        return new PagedResult<DestructionLogDto>(items, totalCount, page, pageSize);
    }
}
