/*
 * Builds a CSV export of the current tenant's cash movements, optionally bounded by request dates
 * that the business calendar turns into a UTC window with an exclusive upper end. Matching rows
 * are read without tracking, sorted, and formatted into one line each whose fields follow the
 * Header order, then joined by CsvExport.Build. The file name carries a stamp for today's date
 * from the calendar.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Export;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.Shifts.Entities;
using Microsoft.EntityFrameworkCore;
using Alnerio.Mediation;

namespace Alnerio.Application.Export;

public sealed class ExportCashMovementsQueryHandler : IRequestHandler<ExportCashMovementsQuery, CsvFileDto>
{
    private readonly ICurrentTenantService tenant;
    private readonly ITenantDbContext db;
    private readonly IBusinessCalendarProvider calendar;

    private const string Header = "Id,ShiftId,Type,Amount,Reason,CreatedByUserId,TerminalId,CreatedAt";

    public ExportCashMovementsQueryHandler(
        ICurrentTenantService tenant, ITenantDbContext db, IBusinessCalendarProvider calendar)
    {
        this.tenant = tenant;
        this.db = db;
        this.calendar = calendar;
    }

    public async Task<CsvFileDto> Handle(ExportCashMovementsQuery request, CancellationToken ct)
    {
        var calendarNow = await calendar.GetAsync(ct);
        // Either bound can come back null; that side of the window is then left open, so a request
        // with only From gets no upper filter.
        var (fromUtc, toExclusiveUtc) = calendarNow.RangeUtc(request.From, request.To);

        var q = db.CashMovements.AsNoTracking().Where(c => c.TenantId == tenant.TenantId);
        if (fromUtc is not null)
            q = q.Where(c => c.CreatedAt >= fromUtc.Value);
        if (toExclusiveUtc is not null)
            q = q.Where(c => c.CreatedAt < toExclusiveUtc.Value);

        // ThenBy on Id keeps the row order stable when two movements share the same CreatedAt.
        q = q.OrderBy(c => c.CreatedAt).ThenBy(c => c.Id);
        var sales = await q.ToListAsync(ct);

        IEnumerable<string> Map(IEnumerable<CashMovement> all) => all.Select(c =>
        {
            // The order here must match Header; Type and Reason go through CsvExport.Escape, while
            // the rest go through ExportFormat helpers.
            var fields = new[]
            {
                ExportFormat.Id(c.Id),
                ExportFormat.Id(c.ShiftId),
                CsvExport.Escape(c.Type),
                ExportFormat.Money(c.Amount),
                CsvExport.Escape(c.Reason),
                ExportFormat.Id(c.CreatedByUserId),
                ExportFormat.Id(c.TerminalId),
                ExportFormat.Date(c.CreatedAt),
            };
            return string.Join(",", fields);
        });

        var content = CsvExport.Build(Header, Map(sales));
        var stamp = (await calendar.GetAsync(ct)).TodayStamp();
        return new CsvFileDto(content, $"cash-movements-{stamp}.csv");
    }
}
