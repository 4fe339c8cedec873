/*
 * Exports the current tenant's payments as CSV bytes with a dated file name. The business calendar
 * turns the requested local days into UTC bounds, and the filtering and ticket join run in the
 * database. Sorting and text formatting then happen in memory on the loaded rows.
 */
using System.Globalization;
using Alnerio.Application.Common.Export;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Export;

/// <summary>
/// CSV export of payments over an optional local-day range; open range when
/// both dates are omitted. Joins each payment to its parent ticket's human
/// number for reconciliation against fiscal records. Payments whose ticket
/// is missing are still exported, with empty ticket number columns.
/// </summary>

public sealed class ExportPaymentsQueryHandler
    : IRequestHandler<ExportPaymentsQuery, CsvFileDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;

    /// <summary>
    /// Ten columns whose order must match the ten values joined per row below; moving a column
    /// means changing both places.
    /// </summary>
    private const string Header =
        "Id,TicketId,TicketNumber,PaymentMethodId,PaymentMethodName,PaymentType,Amount,Currency,PaidAt,TicketDisplayNumber";

    public ExportPaymentsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db,
        IBusinessCalendarProvider calendar)
    {
        _tenant = tenant; _db = db; _calendar = calendar;
    }

    public async Task<CsvFileDto> Handle(ExportPaymentsQuery request, CancellationToken ct)
    {
        var calendar = await _calendar.GetAsync(ct);
        // Either bound may come back null, and that side of the range stays open; the upper bound
        // is compared with < so it is exclusive.
        var (fromUtc, toExclusiveUtc) = calendar.RangeUtc(request.From, request.To);

        var query = _db.Payments.AsNoTracking()
            .Where(p => p.TenantId == _tenant.TenantId);
        if (fromUtc.HasValue) query = query.Where(p => p.PaidAt >= fromUtc.Value);
        if (toExclusiveUtc.HasValue) query = query.Where(p => p.PaidAt < toExclusiveUtc.Value);

        // Casting TicketNumber to int? lets the column read null when no ticket matched; it is
        // written as an empty field.
        var items = await (
            from p in query
            join t in _db.Tickets.AsNoTracking() on p.TicketId equals t.Id into tickets
            from t in tickets.DefaultIfEmpty()
            select new PaymentRow(p, (int?)t.TicketNumber, t.DisplayNumber)
        ).ToListAsync(ct);

        // Sorting by Id after PaidAt keeps payments with equal timestamps in a repeatable order
        // between exports.
        var lines = items
            .OrderBy(x => x.Payment.PaidAt).ThenBy(x => x.Payment.Id)
            .Select(x => string.Join(",",
                ExportFormat.Id(x.Payment.Id),
                ExportFormat.Id(x.Payment.TicketId),
                x.TicketNumber?.ToString(CultureInfo.InvariantCulture) ?? "",
                CsvExport.Escape(x.Payment.PaymentMethodId),
                CsvExport.Escape(x.Payment.PaymentMethodName),
                CsvExport.Escape(x.Payment.PaymentType),
                ExportFormat.Money(x.Payment.Amount),
                CsvExport.Escape(x.Payment.Currency),
                ExportFormat.Date(x.Payment.PaidAt),
                CsvExport.Escape(x.DisplayNumber ?? "")));

        var bytes = CsvExport.Build(Header, lines);
        calendar = await _calendar.GetAsync(ct);
        return new CsvFileDto(bytes, $"payments-{calendar.TodayStamp()}.csv");
    }

    /// <summary>
    /// Holds each payment with the ticket fields from the outer join; both ticket fields are null
    /// when no ticket matched.
    /// </summary>
    private sealed record PaymentRow(Payment Payment,
        int? TicketNumber, string? DisplayNumber);
}
