/*
 * Builds a breakdown of payments by payment method for the current tenant's tickets sold within a
 * requested date range, optionally narrowed to one branch. The ticket filter stays a composed
 * query and is joined with payments, so the database returns only matching payment rows. Method
 * lookup, grouping, totals and percentages then run in memory. Payments that resolve to a known
 * payment method are grouped by that method; the rest are grouped by their stored name and type,
 * so they still appear in the report.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Queries;

public class GetPaymentMethodReportQueryHandler
    : IRequestHandler<GetPaymentMethodReportQuery, PaymentMethodReportDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<GetPaymentMethodReportQueryHandler> _logger;

    public GetPaymentMethodReportQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar,
        ILogger<GetPaymentMethodReportQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _calendar = calendar;
        _logger = logger;
    }

    public async Task<PaymentMethodReportDto> Handle(GetPaymentMethodReportQuery request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Generating payment method report from {From} to {To}",
            request.FromDate, request.ToDate);

        var calendar = await _calendar.GetAsync(ct);
        // The business calendar turns the requested dates into UTC bounds, and ticket timestamps
        // are compared against those bounds.
        var (fromUtc, toUtc) = calendar.RangeUtc(request.FromDate, request.ToDate);
        var soldTickets = _db.Tickets
            .AsNoTracking()
            .Where(t => t.TenantId == _tenant.TenantId)
            .SoldBetween(_db, fromUtc, toUtc);
        // The branch filter is added before the join, so it narrows the payments as well as the
        // tickets.
        if (request.BranchId.HasValue)
            soldTickets = soldTickets.Where(t => t.BranchId == request.BranchId.Value);

        // JOIN Payments with soldTickets to apply BranchId filter in one SQL server round-trip.
        var paymentsQuery = _db.Payments.AsNoTracking()
            .Join(soldTickets, p => p.TicketId, t => t.Id, (p, t) => p);

        // Query tickets and payments to get payment method breakdown.
        var paymentsRaw = await paymentsQuery
            .Select(p => new { p.PaymentMethodId, p.PaymentMethodName, p.PaymentType, p.Amount })
            .ToListAsync(ct);

        // Resolve PaymentMethod entities so we can pick Arabic/English names.
        var methods = await _db.PaymentMethods.AsNoTracking()
            .ToDictionaryAsync(m => m.Id, ct);

        // PaymentMethodId is stored as a string, so a value that is not a Guid, or a Guid with no
        // matching method, leaves Method null.
        var resolved = paymentsRaw.Select(p => new
        {
            Method = System.Guid.TryParse(p.PaymentMethodId, out var mid) ? methods.GetValueOrDefault(mid) : null,
            p.PaymentMethodName,
            p.PaymentType,
            p.Amount
        }).ToList();

        // The "id:" and "name:" prefixes keep the two kinds of key from colliding. For example,
        // two unresolved "Cash" payments of the same type share one group, while the same name
        // with a different type forms a separate group.
        var grouped = resolved.GroupBy(p => p.Method is null ? $"name:{p.PaymentMethodName}|{p.PaymentType}" : $"id:{p.Method.Id}")
            .Select(g =>
            {
                // The first payment stands for its group, because every member has either the same
                // Method or the same name and type.
                var first = g.First();
                return new
                {
                    first.Method,
                    PaymentMethodName = first.Method?.Name ?? first.PaymentMethodName,
                    PaymentType = first.Method?.TenderType.ToString() ?? first.PaymentType,
                    TransactionCount = g.Count(),
                    TotalAmount = g.Sum(x => x.Amount)
                };
            })
            .OrderByDescending(x => x.TotalAmount)
            .ToList();

        var totalAmount = grouped.Sum(x => x.TotalAmount);

        // Percentages come from the grand total, for example 300 of 400 gives 75.00. A zero total
        // yields 0 so there is no division by zero, and the rounded values may not add up to
        // exactly 100.
        var items = grouped.Select(x => new PaymentMethodItemDto(
            MethodName: x.Method?.Name ?? x.PaymentMethodName,
            PaymentType: x.PaymentType,
            TransactionCount: x.TransactionCount,
            TotalAmount: x.TotalAmount,
            Percentage: totalAmount > 0 ? Math.Round((x.TotalAmount / totalAmount) * 100, 2) : 0,
            MethodId: x.Method?.Id,
            MethodNameAr: x.Method?.NameAr ?? x.PaymentMethodName,
            MethodNameEn: x.Method?.Name ?? x.PaymentMethodName
        )).ToList();

        // The currency is a fixed constant and is not read from the payments.
        return new PaymentMethodReportDto(
            Items: items,
            TotalAmount: totalAmount,
            Currency: "EGP"
        );
    }
}
