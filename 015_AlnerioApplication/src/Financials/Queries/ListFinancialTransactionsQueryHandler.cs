using System.Text.Json;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Financials.DTOs;
using Alnerio.Domain.Customers.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Financials.Queries;

/// <summary>
/// Feed do razão financeiro: uma linha por venda (agrupada por ticket), com os totais de
/// entradas/saídas/líquido calculados sobre TODAS as linhas antes da paginação.
/// </summary>
public class ListFinancialTransactionsQueryHandler
    : IRequestHandler<ListFinancialTransactionsQuery, FinancialTransactionsPageDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;

    public ListFinancialTransactionsQueryHandler(
        ICurrentTenantService tenant, ITenantDbContext db, IBusinessCalendarProvider calendar)
    {
        _tenant = tenant; _db = db; _calendar = calendar;
    }

    public async Task<FinancialTransactionsPageDto> Handle(ListFinancialTransactionsQuery request, CancellationToken ct)
    {
        // Every query below filters on this tenant id; rows from other tenants must never reach
        // the ledger or its totals.
        var tenantId = _tenant.Context.TenantId;
        var cal = await _calendar.GetAsync(ct);

        // Janela do dia comercial em UTC — uma vez por página.
        var fromUtc = cal.DayStart(request.FromDate ?? request.ToDate ?? cal.CurrentDateLocal().AddDays(-30));
        // ToDate is inclusive: DayEnd of the following day becomes the exclusive upper bound,
        // paired with the strict "<" filters.
        var toUtcExclusive = cal.DayEnd((request.ToDate ?? cal.CurrentDateLocal()).AddDays(1));

        // Type names are matched exactly after trimming, so "sale" does not select "Sale"; an
        // empty Types string means every type.
        var typeFilter = string.IsNullOrEmpty(request.Types) ? null : request.Types.Split(',').Select(s => s.Trim()).ToHashSet();
        bool WantType(string t) => typeFilter == null || typeFilter.Contains(t);

        // Agregados precisam de TODAS as linhas (pré-paginação) — materializa o lote completo.
        var rowsForTotals = new List<FinancialTransactionDto>();

        // Recebimentos já lançados por ticket (total e parcela em dinheiro), em centavos.
        var postedPays = await (
            from pm in _db.PaymentsByMethod.AsNoTracking()
            where pm.TenantId == tenantId
                && pm.PaidAt >= fromUtc && pm.PaidAt < toUtcExclusive
            select new { pm.TicketId, pm.Amount, pm.IsCash }).ToListAsync(ct);

        // Amounts are stored in cents; for example 1250 + 375 gives Old = 16.25. Cash counts only
        // IsCash rows.
        var ticketCollections = postedPays.GroupBy(x => x.TicketId)
            .ToDictionary(g => g.Key, g => (
                Old: (decimal)g.Sum(x => x.Amount) / 100m,
                Cash: (decimal)g.Where(x => x.IsCash).Sum(x => x.Amount) / 100m));

        // Vendas — pagamentos do período por ticket, somados em memória.
        var sales = await (
            from p in _db.Payments.AsNoTracking()
            where p.TenantId == tenantId
                && p.PaidAt >= fromUtc && p.PaidAt < toUtcExclusive
            join t in _db.Tickets.AsNoTracking() on p.TicketId equals t.Id
            join c in _db.Customers.AsNoTracking() on t.CustomerId equals c.Id into cj from c in cj.DefaultIfEmpty()
            select new
            {
                TicketId = t.Id, t.TicketNumber, t.DisplayNumber,
                Amount = (decimal)p.BaseAmount / 100m,
                PaymentType = p.PaymentMethod.ToString(),
                Currency = p.BaseCurrency,
                p.PaidAt,
                CustomerName = c != null ? c.Name : null
            })
            .ToListAsync(ct);

        // When the filter excludes Sale, rowsForTotals stays empty, so totals and count are zero.
        if (WantType("Sale"))
            rowsForTotals.AddRange(sales.GroupBy(x => x.TicketId)
            .Select(g =>
            {
                // A ticket with no posted payments gets the default tuple (0, 0), so nothing is
                // subtracted.
                var paid = ticketCollections.GetValueOrDefault(g.Key);
                // Gross is this period's ticket payments minus amounts already posted; for example
                // 100 paid and 40 posted gives a row of 60, which can be zero or negative.
                return new
                {
                    Id = g.Key, g.First().TicketNumber, g.First().DisplayNumber,
                    Gross = g.Sum(x => x.Amount) - paid.Old,
                    CashGross = g.Where(x => x.PaymentType == "Cash").Sum(x => x.Amount) - paid.Cash,
                    g.First().Currency,
                    OccurredAt = g.Max(x => x.PaidAt),
                    g.First().CustomerName
                };
            })
            .Select(t => new FinancialTransactionDto(
                Id: $"Sale:{t.Id}", Type: "Sale", Direction: "In", Amount: t.Gross, Currency: t.Currency,
                Reference: "#" + Reference(t.TicketNumber, t.DisplayNumber),
                Person: t.CustomerName, TicketId: t.Id, SessionId: null,
                OccurredAt: t.OccurredAt, OccurredOnLocal: null)));

        // Totals are summed before paging, so every page reports the same in, out and net figures.
        var totalIn = rowsForTotals.Where(x => x.Direction == "In").Sum(x => x.Amount);
        var totalOut = rowsForTotals.Where(x => x.Direction == "Out").Sum(x => x.Amount);

        var paged = rowsForTotals.OrderByDescending(x => x.OccurredAt).ToList();
        var totalCount = paged.Count;

        // Page is 1-based; a page beyond the end returns no items but keeps TotalCount.
        var items = paged.Skip((request.Page - 1) * request.PageSize).Take(request.PageSize).ToList();
        var pagedResult = new PagedResult<FinancialTransactionDto>
        {
            Items = items,
            Page = request.Page,
            PageSize = request.PageSize,
            TotalCount = totalCount,
        };
        return new FinancialTransactionsPageDto(pagedResult, totalIn, totalOut, totalIn - totalOut);
    }

    private static string Reference(int ticketNumber, string? displayNumber)
        => string.IsNullOrEmpty(displayNumber) ? ticketNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : displayNumber!;
}
