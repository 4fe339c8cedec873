/*
 * Builds a paged account statement for one customer. It fails with NotFoundException if the
 * customer is missing, turns the requested dates into a UTC range by business day, and reads the
 * opening balance from the last transaction before that range. It then loads one page of the
 * range's transactions, oldest first, and fills in ticket, payment-method and user labels with at
 * most three batched lookups. The totals, the net adjustments and the closing balance cover only
 * the rows on the returned page. The running balance starts from the opening balance or from the
 * previous page's last row.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Customers.DTOs;
using Alnerio.Domain.Customers.Entities;
using Alnerio.Domain.Customers.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Customers.Queries;

public class CustomerStatementQueryHandler
    : IRequestHandler<CustomerStatementQuery, CustomerStatementDto>
{
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;

    public CustomerStatementQueryHandler(
        ITenantDbContext db, IBusinessCalendarProvider calendar)
    {
        _db       = db;
        _calendar = calendar;
    }

    public async Task<CustomerStatementDto> Handle(
        CustomerStatementQuery request, CancellationToken ct)
    {
        // Confirm customer exists
        var customer = await _db.Customers
            .AsNoTracking()
            .Where(c => c.Id == request.CustomerId)
            .Select(c => new CustomerDto(
                c.Id, c.Name, c.Phone, c.Address, c.Notes,
                c.Tags, c.CurrentBalance, c.IsActive,
                c.CreatedAt, c.UpdatedAt))
            .FirstOrDefaultAsync(ct)
            ?? throw new NotFoundException("Customer", request.CustomerId);

        // The statement's date filter (and opening balance) use the *business
        // day*, not the UTC calendar boundary.
        var (from, to) = (await _calendar.GetAsync(ct))
            .RangeUtc(request.FromDate, request.ToDate);

        // Opening balance = 0 when no `from`; otherwise the latest balance
        // strictly before `from` (a single query
        // instead of loading the whole earlier history).
        long openingBalance = 0;
        // With no lower bound the statement starts from zero. Otherwise the newest BalanceAfter
        // before the cutoff is the balance carried in, so earlier rows never have to be summed.
        if (from.HasValue)
        {
            var openingCutoff = from.Value;
            var priorBalance = await _db.CustomerTransactions
                .AsNoTracking()
                .Where(t => t.CustomerId == request.CustomerId
                         && t.CreatedAt < openingCutoff)
                .OrderByDescending(t => t.CreatedAt)
                .Select(t => t.BalanceAfter)
                .FirstOrDefaultAsync(ct);
            openingBalance = priorBalance; // 0 when no prior transactions
        }

        // Query within the date range
        var baseQuery = _db.CustomerTransactions
            .AsNoTracking()
            .Where(t => t.CustomerId == request.CustomerId);

        // The lower bound is inclusive and the upper bound exclusive. A row stamped exactly at
        // `from` therefore falls inside the range rather than in the opening balance, which uses a
        // strict less-than.
        if (from.HasValue) baseQuery = baseQuery.Where(t => t.CreatedAt >= from.Value);
        if (to.HasValue)   baseQuery = baseQuery.Where(t => t.CreatedAt <  to.Value);

        // The page query and the previous-row lookup further down both use this same ordering, so
        // they see one sequence of rows.
        var ordered = baseQuery.OrderBy(t => t.CreatedAt);

        // Resolve cross-aggregate labels via three point-lookups over the
        // page (so a transaction without a ticket or a payment method still
        // renders, with null label).
        var transactions = await ordered
            .Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize)
            .ToListAsync(ct);

        // Duplicates are removed so that each Contains lookup below sends each id only once.
        var ticketIds   = transactions.Where(t => t.TicketId.HasValue)
                                      .Select(t => t.TicketId!.Value)
                                      .Distinct().ToList();
        var pmIds       = transactions.Where(t => t.PaymentMethodId.HasValue)
                                      .Select(t => t.PaymentMethodId!.Value)
                                      .Distinct().ToList();
        // Every transaction has a creating user, so this list is empty only when the page is
        // empty.
        var userIds     = transactions.Select(t => t.CreatedByUserId)
                                      .Distinct().ToList();

        // An empty id list skips the database round trip. The fallback dictionary has the same
        // tuple shape as the projected one, so both branches of the conditional agree.
        var ticketNumbers = ticketIds.Count > 0
            ? await _db.Tickets.AsNoTracking()
                .Where(t => ticketIds.Contains(t.Id))
                .Select(t => new { t.Id, t.TicketNumber, t.DisplayNumber })
                .ToDictionaryAsync(t => t.Id,
                    t => (t.TicketNumber, t.DisplayNumber), ct)
            : new Dictionary<Guid, (int TicketNumber, string DisplayNumber)>();

        var paymentMethodNames = pmIds.Count > 0
            ? await _db.PaymentMethods.AsNoTracking()
                .Where(pm => pmIds.Contains(pm.Id))
                .ToDictionaryAsync(pm => pm.Id, pm => pm.NameAr, ct)
            : new Dictionary<Guid, string>();

        var userNames = userIds.Count > 0
            ? await _db.UserProfiles.AsNoTracking()
                .Where(u => userIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => u.FullName, ct)
            : new Dictionary<Guid, string>();

        // A missing id or a lookup miss gives a null label instead of throwing, so the row still
        // renders.
        var items = transactions.Select(t => new CustomerTransactionDto(
            t.Id, t.Type, t.Amount, t.BalanceAfter,
            TicketId:      t.TicketId,
            TicketNumber:  t.TicketId.HasValue && ticketNumbers.TryGetValue(t.TicketId.Value, out var nums)
                           ? nums.TicketNumber : null,
            TicketDisplayNumber: t.TicketId.HasValue && ticketNumbers.TryGetValue(t.TicketId.Value, out var nums2)
                           ? nums2.DisplayNumber : null,
            ShiftId:       t.ShiftId,
            PaymentMethodId: t.PaymentMethodId,
            PaymentMethodName: t.PaymentMethodId.HasValue
                               && paymentMethodNames.TryGetValue(t.PaymentMethodId.Value, out var pmName)
                               ? pmName : null,
            Notes:             t.Notes,
            CreatedByUserId:   t.CreatedByUserId,
            CreatedByUserName: userNames.GetValueOrDefault(t.CreatedByUserId),
            BranchId:          t.BranchId,
            CreatedAt:         t.CreatedAt)).ToList();

        // Charges minus refunds on this page only; payments and adjustments are left out. For
        // example, charges of 500 and 300 with a refund of 100 give 700.
        var totalDebits  = transactions.Where(t => t.Type == TransactionType.Charge)
                                       .Sum(t => t.Amount)
                         - transactions.Where(t => t.Type == TransactionType.Refund)
                                       .Sum(t => t.Amount);
        var totalRepayments = transactions.Where(t => t.Type == TransactionType.Payment)
                                          .Sum(t => t.Amount);
        // Adjustments are internal accounting - reported as their own net
        // column, never folded into refunds.
        long paylateOut = 0;
        // Starts from the balance before the page's first row: the opening balance on the first
        // page, otherwise the last row of the previous page.
        long runningBalance = openingBalance;
        // Page 3 with PageSize 20 gives 40, so Skip(39) reads the BalanceAfter of the 40th row,
        // the last row of page 2. On page 1 the offset is 0 and the opening balance is kept.
        var pageOffset = (request.Page - 1) * request.PageSize;
        if (pageOffset > 0)
            runningBalance = await ordered
                .Skip(pageOffset - 1)
                .Select(t => t.BalanceAfter)
                .FirstOrDefaultAsync(ct);
        foreach (var t in transactions)
        {
            // The sign of an adjustment is taken from how the balance moved. From 1000 to 1200
            // with Amount 200 adds 200; from 1000 to 800 subtracts 200. No change counts as
            // positive.
            if (t.Type == TransactionType.Adjustment)
                paylateOut += t.BalanceAfter - runningBalance >= 0
                    ? t.Amount : -t.Amount;
            // Each row becomes the prior balance for the next row, so this must run after the
            // adjustment check.
            runningBalance = t.BalanceAfter;
        }
        // An empty page falls back to the opening balance, even when later pages have rows.
        var closingBalance = transactions.Count > 0
            ? transactions.Last().BalanceAfter : openingBalance;

        return new CustomerStatementDto(
            customer, openingBalance,
            totalDebits, totalRepayments, closingBalance, items, paylateOut);
    }
}
