using Microsoft.EntityFrameworkCore;

using Alnerio.Application.Common.Exceptions;
using Alnerio.Domain.Common.SharedKernel;

using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Shifts;
using Alnerio.Domain.POS;
using Alnerio.Domain.Customers.Aggregates;
using Alnerio.Domain.Customers.Entities;
using Alnerio.Domain.Customers.Enums;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.POS.Enums;
using Alnerio.Domain.Settings;
using Alnerio.Domain.Settings.Entities;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Refunds against an existing ticket. A refund is stored as a negative payment row.
/// </summary>
public static class TicketRefunds
{
    /// <summary>
    /// Books a refund of <paramref name="amount"/> on the ticket: negative payment rows drawn from
    /// its tenders (or only <paramref name="paymentMethodId"/> / <paramref name="tenderType"/>
    /// when named), the on-account share credited back to the customers charged, and the status
    /// follow planned. Joins the caller's transaction when one is open; the caller runs the
    /// returned follow after its commit.
    /// </summary>
    /// <param name="isRecognisedReturn">The refund pays back a customer return the caller has
    /// already recognised; the return carries its own reason, so none is demanded here.</param>
    public static async Task<RefundOutcome> RefundAsync(
        ITenantDbContext db, ICurrentTenantService tenant, Guid ticketId, decimal amount,
        string? reason, string? paymentMethodId, string? tenderType, CancellationToken ct,
        TicketStatusFollow follow, string? idempotencyKey = null, Guid? drawerTerminalId = null,
        bool reasonRequired = true, bool isRecognisedReturn = false)
    {
        // A repeated key answers the refund already booked and books nothing again.
        if (!string.IsNullOrEmpty(idempotencyKey)
            && await IsReplayAsync(db, ticketId, idempotencyKey, amount, paymentMethodId, ct))
            return new RefundOutcome([], FollowOutcome.None(ticketId)) { Replayed = true };

        var ticket = await db.Tickets
            .Include(t => t.Payments)
            .FirstOrDefaultAsync(t => t.Id == ticketId, ct)
            ?? throw new NotFoundException(nameof(Ticket), ticketId);

        var drawer = await ShiftDrawers.ResolveForMoneyAsync(db, tenant, ticket.BranchId, drawerTerminalId, ct);
        var debtCollected = await DebtCollectedByMethodAsync(db, ticketId, ct);

        await using var tx = db.Database.CurrentTransaction is null
            ? await db.Database.BeginTransactionAsync(ct)
            : null;
        await ShiftPayments.PinOpenShiftAsync(db, drawer.ShiftId, ct);

        var refunds = ticket.RefundPayment(
            amount, reason ?? string.Empty, tenant.UserId, drawer.ShiftId,
            paymentMethodId, tenderType, debtCollected, idempotencyKey,
            reasonRequired && !isRecognisedReturn);
        // Cash paid back comes out of a drawer; checked before anything is saved.
        ShiftDrawers.EnsureCashCanBePaidOut(drawer, refunds.Any(r => r.PaymentType == WellKnownPaymentTypes.Cash));
        foreach (var refund in refunds)
            db.Payments.Add(refund);
        await db.SaveChangesAsync(ct);

        await ReverseOnAccountShareAsync(db, tenant, ticket, refunds, drawer.ShiftId, reason, ct);
        var followOutcome = await follow.ForRefundAsync(ticketId, tenant.UserId, ct);

        if (tx is not null) await tx.CommitAsync(ct);
        return new RefundOutcome(refunds, followOutcome);
    }

    private static async Task<bool> IsReplayAsync(ITenantDbContext db, Guid ticketId,
        string key, decimal amount, string? paymentMethodId, CancellationToken ct)
    {
        // Keys of the form key + "#" count as continuations of the same request, so a split refund
        // is compared as one total.
        var continuation = key + "#";
        var priorKeyed = await db.Payments.AsNoTracking()
            .Where(p => p.TicketId == ticketId && p.IdempotencyKey != null
                     && (p.IdempotencyKey == key || p.IdempotencyKey.StartsWith(continuation)))
            .ToListAsync(ct);
        // Only an exact match on the base key marks a replay; continuations alone do not.
        if (!priorKeyed.Any(p => p.IdempotencyKey == key))
            return false;

        // A refund is stored negative, so the prior refunded total is the negated sum.
        var prior = -priorKeyed.Sum(p => p.Amount);
        // A replay must repeat the same total and, when a method is given, every prior row must
        // use that method, compared ignoring case.
        if (prior == amount
            && (paymentMethodId is null
                || priorKeyed.All(p => string.Equals(
                       p.PaymentMethodId, paymentMethodId, StringComparison.OrdinalIgnoreCase))))
            return true;

        var displayNumber = await db.Tickets.AsNoTracking()
            .Where(t => t.Id == ticketId)
            .Select(t => t.DisplayNumber)
            .FirstOrDefaultAsync(ct);
        // Same key with a different amount or method is rejected rather than treated as a new
        // refund.
        throw IdempotencyKeyReused.For("refund on ticket", ticketId, displayNumber, "till");
    }

    /// <summary>
    /// Debt collected on the ticket, summed per payment method id.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<string, decimal>> DebtCollectedByMethodAsync(
        ITenantDbContext db, Guid ticketId, CancellationToken ct)
    {
        var rows = await db.CustomerTransactions.AsNoTracking()
            .Where(t => t.TicketId == ticketId && t.Type == TransactionType.Payment && t.PaymentMethodId != null)
            .Select(t => new { MethodId = t.PaymentMethodId!.Value, t.Amount })
            .ToListAsync(ct);
        return rows
            .GroupBy(r => r.MethodId)
            .ToDictionary(g => g.Key.ToString(), g => Piasters.ToEgp(g.Sum(r => r.Amount)),
                          StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Credits the on-account share of the given refund rows back to the customers charged
    /// on this ticket, most recently charged customer first.
    /// </summary>
    private static async Task ReverseOnAccountShareAsync(
        ITenantDbContext db, ICurrentTenantService tenant, Ticket ticket,
        IReadOnlyList<Payment> refunds, Guid? shiftId, string? reason, CancellationToken ct)
    {
        if (refunds.Count == 0)
            return;

        var methodIds = refunds.Select(r => r.PaymentMethodId).Distinct().ToList();
        var onAccountMethods = await db.PaymentMethods.AsNoTracking()
            .Where(pm => pm.TenderType == PaymentType.Credit)
            .Select(pm => pm.Id)
            .ToListAsync(ct);
        // Method ids are stored as strings on payments, so the on-account Guid ids are compared as
        // text, ignoring case.
        var onAccountIds = onAccountMethods
            .Select(id => id.ToString())
            .Where(id => methodIds.Contains(id, StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (onAccountIds.Count == 0)
            return;

        // Refund rows are negative, so negating gives a positive on-account total.
        var onAccountTotal = refunds
            .Where(r => onAccountIds.Contains(r.PaymentMethodId, StringComparer.OrdinalIgnoreCase))
            .Sum(r => -r.Amount);
        var total = Piasters.From(onAccountTotal);
        // Nothing to return when the on-account share is zero or net positive.
        if (total <= 0L)
            return;

        // Amounts here are compared and subtracted against total directly, so they are taken to be
        // in piasters like total; the debt sum above is converted to EGP instead.
        var ledger = await db.CustomerTransactions.AsNoTracking()
            .Where(t => t.TicketId == ticket.Id
                     && (t.Type == TransactionType.Charge || t.Type == TransactionType.Refund))
            .Select(t => new { t.CustomerId, t.Type, t.Amount, t.CreatedAt })
            .ToListAsync(ct);

        // Outstanding per customer is purchases minus refunds on this ticket; customers with
        // nothing outstanding are dropped, and the latest purchase orders the rest, most recent
        // first.
        var shares = ledger
            .GroupBy(t => t.CustomerId)
            .Select(g => (CustomerId: g.Key,
                          Outstanding: g.Where(t => t.Type == TransactionType.Charge).Sum(t => t.Amount)
                                     - g.Where(t => t.Type == TransactionType.Refund).Sum(t => t.Amount),
                          LastCharged: g.Where(t => t.Type == TransactionType.Charge)
                                        .Select(t => t.CreatedAt)
                                        .DefaultIfEmpty()
                                        .Max()))
            .Where(d => d.Outstanding > 0L)
            .OrderByDescending(d => d.LastCharged)
            .Select(d => (d.CustomerId, d.Outstanding))
            .ToList();

        // No account history on the ticket: credit the ticket's own customer.
        if (shares.Count == 0 && ticket.CustomerId.HasValue && ledger.Count == 0)
            shares.Add((ticket.CustomerId.Value, total));

        var remaining = total;
        foreach (var (customerId, outstanding) in shares)
        {
            if (remaining <= 0L)
                break;

            // Each customer gets at most what they still owe. Example: total 500, shares (A, 300),
            // (B, 400) credit A 300 and B 200.
            var share = Math.Min(remaining, outstanding);
            var customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == customerId, ct);
            // A missing customer is skipped without consuming remaining, so its share passes to
            // the next customer in order.
            if (customer is null)
                continue;

            var transaction = customer.RefundToAccount(share, ticket.Id, shiftId, ticket.BranchId, tenant.UserId, reason);
            db.CustomerTransactions.Add(transaction);
            remaining -= share;
        }

        // Saved only once, after all customers are credited, so the credits are persisted
        // together.
        await db.SaveChangesAsync(ct);
    }
}
