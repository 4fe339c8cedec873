/*
 * Lists shifts one page at a time, newest opened first, for callers holding reports:view, with
 * optional filters by calendar date and drawer. Filters are applied to the query before counting,
 * so the total matches the filtered set. Drawer names for the page are loaded in one call and then
 * shared by every DTO mapping.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Domain.Shifts;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Shifts.Queries;

/// <summary>Optional local, drawer-scoped filter.</summary>
public record ListShiftsQuery(int Page, int PageSize, DateOnly? FromDate, DateOnly? ToDate, Guid? DrawerTerminalId = null) : IRequest<PagedResult<ShiftDto>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "reports:view";
}

public class ListShiftsQueryHandler : IRequestHandler<ListShiftsQuery, PagedResult<ShiftDto>>
{
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;

    public ListShiftsQueryHandler(ITenantDbContext db, IBusinessCalendarProvider calendar)
    {
        _db = db;
        _calendar = calendar;
    }

    public async Task<PagedResult<ShiftDto>> Handle(ListShiftsQuery request, CancellationToken ct)
    {
        // Caps the page size at 500, so a request for 1000 returns at most 500 rows and reports
        // 500 as its page size.
        var effectivePageSize = Math.Min(request.PageSize, 500);

        var query = _db.Shifts.AsNoTracking()
            .Include(s => s.CashMovements)
            .OrderByDescending(s => s.OpenedAt)
            .AsQueryable();

        // Calendar-day filters, converted to a UTC range by the business calendar.
        if (request.FromDate.HasValue || request.ToDate.HasValue)
        {
            // The calendar is read only when a date filter is present. Either bound can come back
            // null, and only the bounds that are present are applied; the upper bound is
            // exclusive.
            var (from, to) = (await _calendar.GetAsync(ct)).RangeUtc(request.FromDate, request.ToDate);
            if (from.HasValue)
                query = query.Where(s => s.OpenedAt >= from.Value);
            if (to.HasValue)
                query = query.Where(s => s.OpenedAt < to.Value);
        }

        // Keeps only terminal-scoped shifts that have this drawer key; shifts in any other scope
        // are excluded.
        if (request.DrawerTerminalId is { } drawer)
            query = query.Where(s => s.Scope == ShiftScope.Terminal && s.DrawerTerminalKey == drawer);

        // Counts before Skip/Take, so the total covers every filtered row rather than just this
        // page.
        var totalCount = await query.CountAsync(ct);

        // Page numbers start at 1: page 3 with a size of 20 skips 40 rows.
        var shifts = await query
            .Skip((request.Page - 1) * effectivePageSize)
            .Take(effectivePageSize)
            .ToListAsync(ct);

        var drawers = await Mapping.ShiftMapper.DrawerNamesAsync(_db, shifts, ct);

        var items = shifts.Select(s => Mapping.ShiftMapper.ToDto(s, drawers)).ToList();
        return new PagedResult<ShiftDto>(items, totalCount, request.Page, effectivePageSize);
    }
}
