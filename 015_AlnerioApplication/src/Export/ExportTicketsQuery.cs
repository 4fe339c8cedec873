using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Export;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Export;

/// <summary>
/// Exports the (optionally date-ranged) tickets of the current tenant as CSV: the header row lists the
/// ticket columns, in order, and each ticket row is laid out to match, one cell per column.
/// <see cref="From"/> / <see cref="To"/> are inclusive business-date bounds. Requires the
/// reports:export permission.
/// </summary>
public sealed record ExportTicketsQuery(DateOnly? From = null, DateOnly? To = null) : IRequest<CsvFileDto>, IRequirePermission
{
    /// <summary>
    /// A caller without this permission is refused before the handler runs.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:export";
}

public sealed class ExportTicketsQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    IBusinessCalendarProvider calendar) : IRequestHandler<ExportTicketsQuery, CsvFileDto>
{
    // Id, number, state, branch, ticket type, shift, user, customer id, customer name, the five money
    // totals, currency, the two timestamps, display number.
    private const string Header =
        "Id,TicketNumber,State,BranchId,TicketTypeId,ShiftId,CreatedByUserId,CustomerId,CustomerName,"
        + "Subtotal,TotalTax,TotalDiscount,GrandTotal,TotalPaid,RemainingBalance,Currency,CreatedAt,ClosedAt,DisplayNumber";

    /// <summary>
    /// With no matching tickets, the file still holds the header row.
    /// </summary>
    public async Task<CsvFileDto> Handle(ExportTicketsQuery request, CancellationToken ct)
    {
        var cal = await calendar.GetAsync(ct);
        // Business dates map to a UTC window whose end is exclusive, so an inclusive To date
        // covers that whole business day. Either bound may be null, which leaves that side open.
        var (fromUtc, toExclusiveUtc) = cal.RangeUtc(request.From, request.To);

        // The tenant filter always applies, so rows from other tenants never reach the file, even
        // with no date bounds.
        var query = db.Tickets.AsNoTracking().Where(t => t.TenantId == tenant.TenantId);
        if (fromUtc is not null)
            query = query.Where(t => t.CreatedAt >= fromUtc.Value);
        if (toExclusiveUtc is not null)
            query = query.Where(t => t.CreatedAt < toExclusiveUtc.Value);

        // Ordering by creation time, then ticket number, gives a stable row order when two tickets
        // share a timestamp.
        var tickets = await query
            .OrderBy(t => t.CreatedAt)
            .ThenBy(t => t.TicketNumber)
            .ToListAsync(ct);

        // One cell per column of Header, in the same order — keep the two in step.
        var rows = tickets.Select(t => string.Join(",",
            ExportFormat.Id(t.Id),
            t.TicketNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
            CsvExport.Escape(t.State),
            ExportFormat.Id(t.BranchId),
            ExportFormat.Id(t.TicketTypeId),
            ExportFormat.Id(t.ShiftId),
            ExportFormat.Id(t.CreatedByUserId),
            ExportFormat.Id(t.CustomerId),
            CsvExport.Escape(t.CustomerName ?? string.Empty),
            ExportFormat.Money(t.Subtotal),
            ExportFormat.Money(t.TotalTax),
            ExportFormat.Money(t.TotalDiscount),
            ExportFormat.Money(t.GrandTotal),
            ExportFormat.Money(t.TotalPaid),
            ExportFormat.Money(t.RemainingBalance),
            CsvExport.Escape(t.Currency),
            ExportFormat.Date(t.CreatedAt),
            ExportFormat.Date(t.ClosedAt),
            CsvExport.Escape(t.DisplayNumber)));

        // The file name carries the current business day from the calendar, not the requested
        // range.
        return new CsvFileDto(
            CsvExport.Build(Header, rows),
            $"tickets-{(await calendar.GetAsync(ct)).TodayStamp()}.csv");
    }
}
