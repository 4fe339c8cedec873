using System.Linq.Expressions;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Common.Time;
using Alnerio.Application.POS.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Queries;

/// <summary>
/// Lists the current tenant's tickets, paged. Optional filters are state, branch, business-day
/// range, "closed today", and status group or status.
/// </summary>
public class ListTicketsQueryHandler
    : IRequestHandler<ListTicketsQuery, PagedResult<TicketSummaryDto>>
{
    private readonly ICurrentTenantService _tenantService;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<ListTicketsQueryHandler> _logger;

    public ListTicketsQueryHandler(
        ICurrentTenantService tenantService,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar,
        ILogger<ListTicketsQueryHandler> logger)
    {
        _tenantService = tenantService;
        _db            = db;
        _calendar      = calendar;
        _logger        = logger;
    }

    public async Task<PagedResult<TicketSummaryDto>> Handle(ListTicketsQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing tickets, page {Page}", request.Page);

        // Every later filter narrows this tenant-scoped query; read-only listing needs no change
        // tracking.
        var query = _db.Tickets.AsNoTracking()
            .Where(t => t.TenantId == _tenantService.TenantId);

        if (request.State is not null)
        {
            // The state is stored as text, so the enum is compared by its name.
            var stateFilter = request.State.Value.ToString();
            query = query.Where(t => t.State == stateFilter);
        }

        if (request.BranchId is not null)
            query = query.Where(t => t.BranchId == request.BranchId.Value);

        // Business-day filter: the day edges come from the business calendar and are compared
        // against CreatedAt as concrete UTC values, so the column itself is left untouched.
        if (request.FromDate.HasValue || request.ToDate.HasValue)
        {
            // The calendar is fetched only when a date bound is given; either end may stay open.
            var business = await _calendar.GetAsync(ct);
            var (from, to) = business.RangeUtc(request.FromDate, request.ToDate);
            if (from is not null)
            {
                var start = from.Value;
                query = query.Where(t => t.CreatedAt >= start);
            }
            if (to is not null)
            {
                var end = to.Value;
                query = query.Where(t => t.CreatedAt < end);
            }
        }

        // "Closed" should mean "closed today", not "closed at any point in history": only
        // tickets closed within the current business day are kept.
        if (request.ClosedToday)
        {
            var business = await _calendar.GetAsync(ct);
            // Passing today as both ends yields one business day's UTC window, half-open at
            // dayEnd.
            var (dayStart, dayEnd) = business.RangeUtc(business.Today(), business.Today());
            var closed = "Closed";
            query = query.Where(t =>
                t.State == closed
                && t.ClosedAt >= dayStart
                && t.ClosedAt < dayEnd);
        }

        // An empty status group id takes the MoneyGroup path; any other id is filtered through
        // TicketStatusChips.
        query = request.StatusGroupId == Guid.Empty
            ? await MoneyGroup.FilterAsync(query, _db, _tenantService.TenantId,
                request.StatusId, request.StatusNone, ct)
            : TicketStatusChips.Filter(query, _db, request.StatusGroupId, request.StatusId, request.StatusNone);

        // A caller asking for more than 500 rows gets 500, and the returned result reports the
        // clamped size rather than the requested one.
        var pageSize = Math.Min(request.PageSize, 500);

        // The total is counted over the fully filtered query before paging, so it covers every
        // matching ticket, not just this page.
        var total = await query.CountAsync(ct);

        // The page is projected to summaries on the database side.
        var tickets = await TicketSummaries.ProjectPageAsync(
            _db, query, (request.Page - 1) * pageSize, pageSize, ct);

        return new PagedResult<TicketSummaryDto>(tickets, total, request.Page, pageSize);
    }
}
