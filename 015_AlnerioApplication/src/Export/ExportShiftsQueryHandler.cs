/*
 * Builds a CSV export of the current tenant's shift records, optionally limited to shifts opened
 * within a business-calendar date range. The handler loads the calendar to turn the request's date
 * bounds into UTC instants, then queries the matching shifts in opening order. A second query
 * loads full names for the distinct user ids found among those shifts. Each shift becomes one
 * comma-joined row, and CsvExport.Build turns the header and rows into the file bytes. The file
 * name uses the calendar's today stamp.
 */
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Shifts.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Export;
using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Application.Export;

/// <summary>Exports shift (session) audit rows as CSV for the tenant, optionally bounded by an ISO date range
/// on <c>OpenedAt</c>. Permission: reports:export.</summary>
public sealed partial record ExportShiftsQuery : IRequest<CsvFileDto>, IRequirePermission;

public sealed class ExportShiftsQueryHandler : IRequestHandler<ExportShiftsQuery, CsvFileDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly Common.Time.IBusinessCalendarProvider _calendar;

    public ExportShiftsQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        Common.Time.IBusinessCalendarProvider calendar)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
    }

    public async Task<CsvFileDto> Handle(ExportShiftsQuery request, CancellationToken ct)
    {
        var calendar = await _calendar.GetAsync(ct);
        // A missing From or To gives a null bound, which skips that filter below; the upper bound
        // is exclusive, so the filter uses < rather than <=.
        var (fromUtc, toExclusiveUtc) = calendar.RangeUtc(request.From, request.To);

        var q = _db.Shifts.AsNoTracking()
            .Where(sh => sh.TenantId == _tenant.TenantId);
        if (fromUtc.HasValue) q = q.Where(sh => sh.OpenedAt >= fromUtc.Value);
        if (toExclusiveUtc.HasValue) q = q.Where(sh => sh.OpenedAt < toExclusiveUtc.Value);

        var shifts = await q.OrderBy(sh => sh.OpenedAt).ToListAsync(ct);

        // Distinct ids keep the list that Contains sends to the profile query free of repeats.
        var userIds = shifts.Select(sh => sh.UserId).Distinct().ToList();

        var userNames = await _db.UserProfiles.AsNoTracking()
            .Where(u => userIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.FullName, ct);

        const string Header =
            "Id,BranchId,TerminalId,UserId,UserName,Status,OpenedAt,ClosedAt," +
            "OpeningBalance,ExpectedCash,ActualCash,Variance,Notes";

        var lines = shifts.Select(sh =>
        {
            // A shift whose user has no profile row gets an empty name instead of failing the
            // export.
            string userName = userNames.TryGetValue(sh.UserId, out string? name) ? name : string.Empty;

            // Values must stay in the same order as the Header columns; text fields go through
            // CsvExport.Escape.
            return string.Join(",",
                ExportFormat.Id(sh.Id),
                ExportFormat.Id(sh.BranchId),
                ExportFormat.Id(sh.TerminalId),
                ExportFormat.Id(sh.UserId),
                CsvExport.Escape(userName),
                CsvExport.Escape(sh.Status),
                ExportFormat.Date(sh.OpenedAt),
                ExportFormat.Date(sh.ClosedAt),
                ExportFormat.Money(sh.OpeningBalance),
                ExportFormat.Money(sh.ExpectedCash),
                ExportFormat.Money(sh.ActualCash),
                ExportFormat.Money(sh.Variance),
                CsvExport.Escape(sh.Notes ?? string.Empty));
        });

        byte[] bytes = CsvExport.Build(Header, lines);

        return new CsvFileDto(bytes, $"shifts-{(await _calendar.GetAsync(ct)).TodayStamp()}.csv");
    }
}
