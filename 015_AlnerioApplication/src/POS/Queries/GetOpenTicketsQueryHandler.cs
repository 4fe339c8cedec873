using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Queries;

/// <summary>
/// Returns one page of this tenant's live New, Open or Paid tickets, newest first, with the total
/// matching count.
/// </summary>
public class GetOpenTicketsQueryHandler : IRequestHandler<GetOpenTicketsQuery, PagedResult<TicketSummaryDto>>
{
    private readonly ICurrentTenantService _tenantService;
    private readonly ITenantDbContext _db;
    private readonly ILogger<GetOpenTicketsQueryHandler> _logger;

    public GetOpenTicketsQueryHandler(
        ICurrentTenantService tenantService,
        ITenantDbContext db,
        ILogger<GetOpenTicketsQueryHandler> logger)
    {
        _tenantService = tenantService;
        _db = db;
        _logger = logger;
    }

    public async Task<PagedResult<TicketSummaryDto>> Handle(GetOpenTicketsQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Getting open tickets, page {Page}", request.Page);

        // Tenant, live-state and state filters are applied before any status-group filter, so
        // every later step only ever sees this tenant's rows.
        var query = _db.Tickets
            .AsNoTracking()
            .Where(t => t.TenantId == _tenantService.TenantId)
            .Where(TicketLiveStates.IsLive)
            .Where(t => t.State == "New" || t.State == "Open" || t.State == "Paid");

        if (request.BranchId.HasValue)
            query = query.Where(t => t.BranchId == request.BranchId.Value);

        // Money group → presence-flag filter; system chips → legacy StatusId;
        // generic chips → membership (see StatusGroups.TicketStatusChips).
        query = request.StatusGroupId == Guid.Empty
            ? await MoneyGroup.FilterAsync(query, _db, _tenantService.TenantId,
                  request.StatusId, request.StatusNone, ct)
            : TicketStatusChips.Filter(query, _db, request.StatusGroupId, request.StatusId, request.StatusNone);

        // Requests above 500 are capped at 500; the returned page size is the capped value.
        var pageSize = Math.Min(request.PageSize, 500);

        // TPH surrogate-heal (see TicketSummaries.ProjectPageAsync). The
        // inner heal fetch can't carry the tenant filter (would re-enter
        // the query filter during materialization), so filter ids to this
        // tenant before healing.
        // Paginate on RAW rows (id only): a heal is an UPDATE, never a
        // row delete, so raw keys don't shift under projection; the
        // mapper then won't see ghosts and heals only this page's rows.
        var rawRows = await query
            .Select(t => new { t.Id, t.CreatedAt })
            .ToListAsync(ct);
        // The count comes from all matching rows fetched into memory, so a large result loads
        // every id and timestamp at once.
        var totalCount = rawRows.Count;
        // Page 1 skips nothing; page 3 with size 50 skips 100 and takes rows 101 to 150.
        var pageIds = rawRows
            .OrderByDescending(t => t.CreatedAt)
            .Skip((request.Page - 1) * pageSize)
            .Take(pageSize)
            .Select(t => t.Id)
            .ToList();

        // An empty page, such as one past the end, returns no items and makes no projection call.
        var items = pageIds.Count == 0
            ? new List<TicketSummaryDto>()
            : await TicketSummaries.ProjectPageAsync(_db,
                _db.Tickets.AsNoTracking().Where(t => pageIds.Contains(t.Id)),
                0, pageSize, ct, false, null);

        return new PagedResult<TicketSummaryDto>(items, totalCount, request.Page, pageSize);
    }
}
