/*
 * Exports the order lines of the current tenant's tickets, limited to an optional business-date
 * range, as a CSV file. The handler gets the business calendar to turn the dates into a UTC
 * window, then filters tickets by tenant and creation time. It joins the order lines to those
 * tickets and loads all the results. It then sorts the rows in memory and writes each one under a
 * fixed header.
 */
using System.Globalization;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Export;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Export;

/// <summary>
/// كشف بند البيع (order lines) لتصدير جدول البند (من–إلى).
/// </summary>
public sealed record ExportTicketLinesQuery(DateOnly? From = default, DateOnly? To = default) : IRequest<CsvFileDto>,
    IRequirePermission
{
    string IRequirePermission.RequiredPermission => "reports:export";
}

public sealed class ExportTicketLinesQueryHandler : IRequestHandler<ExportTicketLinesQuery, CsvFileDto>
{
    /// <summary>
    /// The order of these column names must match the order of the values joined for each row
    /// below, so adding a column means changing both places.
    /// </summary>
    private const string Header =
        "Id,TicketId,TicketNumber,ProductId,ProductNameAr,ProductNameEn,UnitPrice,Quantity,ModifierTotal,CustomizationTotal,TotalPrice,State,UnitCost,SerialNumber,BatchNumber,Notes,Currency,TicketDisplayNumber,UnitCode";

    /// <summary>
    /// Carries the ticket's number and display number next to each line, so the export never needs
    /// the full ticket entity.
    /// </summary>
    private sealed record LineRow(Domain.POS.Entities.OrderLine Line, int TicketNumber, string DisplayNumber);

    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;

    public ExportTicketLinesQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
    }

    public async Task<CsvFileDto> Handle(ExportTicketLinesQuery request, CancellationToken ct)
    {
        var calendar = await _calendar.GetAsync(ct);
        // A bound that comes back null adds no filter, so a missing date leaves that side open.
        // The upper bound is exclusive, as the filter uses "<".
        var (fromUtc, toExclusiveUtc) = calendar.RangeUtc(request.From, request.To);

        var tickets = _db.Tickets.AsNoTracking()
            .Where(t => t.TenantId == _tenant.TenantId);
        if (fromUtc.HasValue) tickets = tickets.Where(t => t.CreatedAt >= fromUtc.Value);
        if (toExclusiveUtc.HasValue) tickets = tickets.Where(t => t.CreatedAt < toExclusiveUtc.Value);

        // This inner join drops any line whose ticket failed the tenant or time filter.
        var rows = await _db.OrderLines.AsNoTracking()
            .Join(
                tickets,
                ol => ol.TicketId,
                t => t.Id,
                (ol, t) => new LineRow(ol, t.TicketNumber, t.DisplayNumber))
            .ToListAsync(ct);

        // Sorting by ticket id, then line id, keeps the row order stable. Nullable text becomes
        // empty before escaping.
        var body = CsvExport.Build(
            Header,
            rows.OrderBy(x => x.Line.TicketId).ThenBy(x => x.Line.Id)
                .Select(x => string.Join(",",
                    ExportFormat.Id(x.Line.Id),
                    ExportFormat.Id(x.Line.TicketId),
                    x.TicketNumber.ToString(CultureInfo.InvariantCulture),
                    ExportFormat.Id(x.Line.ProductId),
                    CsvExport.Escape(x.Line.ProductNameAr),
                    CsvExport.Escape(x.Line.ProductNameEn),
                    ExportFormat.Money(x.Line.UnitPrice),
                    ExportFormat.Num(x.Line.Quantity),
                    ExportFormat.Money(x.Line.ModifierTotal),
                    ExportFormat.Money(x.Line.CustomizationTotal),
                    ExportFormat.Money(x.Line.TotalPrice),
                    CsvExport.Escape(x.Line.State),
                    ExportFormat.Money(x.Line.UnitCost),
                    CsvExport.Escape(x.Line.SerialNumber ?? string.Empty),
                    CsvExport.Escape(x.Line.BatchNumber ?? string.Empty),
                    CsvExport.Escape(x.Line.Notes ?? string.Empty),
                    CsvExport.Escape(x.Line.Currency),
                    CsvExport.Escape(x.DisplayNumber),
                    CsvExport.Escape(x.Line.UnitCode))));
        // The calendar is fetched again here to stamp the file name with today's date.
        return new CsvFileDto(body, $"ticket-lines-{(await _calendar.GetAsync(ct)).TodayStamp()}.csv");
    }
}
