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
        var tenantId = _tenant.TenantId;
        var cal = await _calendar.GetAsync(ct);

        // Janela do dia comercial em UTC — uma vez por página.
        var fromUtc = cal.StartUtc(request.FromDate ?? request.ToDate ?? cal.Today().AddDays(-30));
        // ToDate is inclusive: the start of the following day becomes the exclusive upper bound,
        // paired with the strict "<" filters.
        var toUtcExclusive = cal.StartUtc((request.ToDate ?? cal.Today()).AddDays(1));

        // Type names are matched exactly after trimming, so "sale" does not select "Sale"; an
        // empty Types string means every type.
        var typeFilter = string.IsNullOrEmpty(request.Types) ? null : request.Types.Split(',').Select(s => s.Trim()).ToHashSet();
        bool WantType(string t) => typeFilter == null || typeFilter.Contains(t);

        // Agregados precisam de TODAS as linhas (pré-paginação) — materializa o lote completo.
        var rowsForTotals = new List<FinancialTransactionDto>();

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
                p.Amount,
                p.PaymentType,
                p.Currency,
                p.PaidAt,
                CustomerName = c != null ? c.Name : null,
                t.CustomerId
            })
            .ToListAsync(ct);

        // When the filter excludes Sale, rowsForTotals stays empty, so totals and count are zero.
        if (WantType("Sale"))
            rowsForTotals.AddRange(sales.GroupBy(x => x.TicketId)
            .Select(g =>
            {
                // Gross is this period's ticket payments, refunds (negative pieces) included, so
                // a row can be zero or negative.
                return new
                {
                    Id = g.Key, g.First().TicketNumber, g.First().DisplayNumber,
                    Gross = g.Sum(x => x.Amount),
                    CashGross = g.Where(x => x.PaymentType == "Cash").Sum(x => x.Amount),
                    g.First().Currency,
                    OccurredAt = g.Max(x => x.PaidAt),
                    g.First().CustomerName,
                    g.First().CustomerId
                };
            })
            .Select(t => new FinancialTransactionDto(
                Id: $"Sale:{t.Id}", Type: "Sale", Direction: "In", Amount: t.Gross, Currency: t.Currency,
                Reference: "#" + Reference(t.TicketNumber, t.DisplayNumber),
                CounterpartyName: t.CustomerName ?? string.Empty, RelatedTicketId: t.Id, RelatedCustomerId: t.CustomerId,
                OccurredAt: t.OccurredAt)));

        // Totals are summed before paging, so every page reports the same in, out and net figures.
        var totalIn = rowsForTotals.Where(x => x.Direction == "In").Sum(x => x.Amount);
        var totalOut = rowsForTotals.Where(x => x.Direction == "Out").Sum(x => x.Amount);

        var paged = rowsForTotals.OrderByDescending(x => x.OccurredAt).ToList();
        var totalCount = paged.Count;

        // Page is 1-based; a page beyond the end returns no items but keeps TotalCount.
        var items = paged.Skip((request.Page - 1) * request.PageSize).Take(request.PageSize).ToList();
        var pagedResult = new PagedResult<FinancialTransactionDto>(items, totalCount, request.Page, request.PageSize);
        return new FinancialTransactionsPageDto(pagedResult, totalIn, totalOut, totalIn - totalOut);
    }

    private static string Reference(int ticketNumber, string? displayNumber)
        => string.IsNullOrEmpty(displayNumber) ? ticketNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : displayNumber!;
}
