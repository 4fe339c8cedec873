using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.Commands;
using Alnerio.Domain.POS.Entities;

namespace Alnerio.Application.Procurement;

/// <summary>
/// Server-side view of how much of a customer return's refund can still go
/// back to each of the ticket's payment methods.
/// </summary>
public static class ReturnCashRefund
{
    /// <summary>
    /// The refund-split discriminator on a customer return's RefundMethod.
    /// </summary>
    public const string SplitMethod = "Split";

    /// <summary>
    /// The legacy free-text electronic tender names.
    /// </summary>
    public static readonly string[] LegacyElectronicNames = ["Card", "VodafoneCash", "InstaPay"];

    /// <summary>
    /// The ticket's refundable tenders, each leg's Remaining net of the amount
    /// already refunded by pending or approved customer returns whose
    /// RefundMethod matches the leg's PaymentMethodId. Refunds recorded as
    /// plain "Cash" are allocated across the cash legs in payment order.
    /// </summary>
    public static async Task<IReadOnlyList<ReturnRefundTenderDto>> TendersAsync(
        ITenantDbContext db, Guid tenantId, Guid ticketId, CancellationToken ct)
    {
        var ticket = await db.Tickets.AsNoTracking()
                         .Include(t => t.Payments)
                         .FirstOrDefaultAsync(t => t.Id == ticketId && t.TenantId == tenantId, ct)
                     ?? throw new NotFoundException("Ticket", ticketId);

        // Debt collected per method goes into the leg capacities before any customer-return
        // refunds are deducted.
        var debtByMethod = await TicketRefunds.DebtCollectedByMethodAsync(db, ticketId, ct);
        var tenders = ticket.RefundableTenders(debtByMethod);

        // the refunds already committed against this ticket by pending or
        // approved customer returns; a refund counts against a tender leg only
        // when its RefundMethod equals the leg's PaymentMethodId.
        var customerRefunds = await db.CustomerReturns.AsNoTracking()
            .Where(r => r.TicketId == ticketId && r.TenantId == tenantId
                        && (r.Status == "Pending" || r.Status == "Approved")
                        && r.RefundMethod != null && r.RefundAmount > 0)
            .Select(r => new { r.RefundMethod, r.RefundAmount })
            .ToListAsync(ct);

        // Legs whose PaymentMethodId is not a Guid are left out of the lookup; they still appear
        // in the result, named from the ticket's own payment rows or the raw id.
        var methodIds = tenders.Select(t => Guid.TryParse(t.PaymentMethodId, out var g) ? g : Guid.Empty)
            .Where(g => g != Guid.Empty).ToList();
        var methods = await db.PaymentMethods.AsNoTracking()
            .Where(m => methodIds.Contains(m.Id))
            .Select(m => new { m.Id, m.Name, m.NameAr })
            .ToListAsync(ct);

        var result = new List<ReturnRefundTenderDto>();
        // refunds recorded as plain "Cash" are taken from the cash legs in
        // payment order, each leg giving at most its own remaining capacity.
        var cashToAllocate = customerRefunds
            .Where(p => string.Equals(p.RefundMethod, "Cash", StringComparison.OrdinalIgnoreCase))
            .Sum(p => p.RefundAmount ?? 0m);
        // Oldest leg first, so the plain cash refund total is drawn from the earliest cash
        // payments before later ones.
        foreach (var t in tenders.OrderBy(t => t.LastPaidAt))
        {
            var alreadyRefunded = customerRefunds
                .Where(p => string.Equals(p.RefundMethod, t.PaymentMethodId, StringComparison.OrdinalIgnoreCase))
                .Sum(p => p.RefundAmount ?? 0m);
            // This can go negative when returns matched to this leg exceed its capacity; the
            // reported amount is clamped to zero below.
            var remaining = t.Remaining - alreadyRefunded;
            // A cash leg gives at most its own remaining capacity, floored at zero, so a leg
            // already over-refunded by id-matched returns absorbs none of the plain "Cash" total;
            // the rest moves to later cash legs, and any excess left after the last one is
            // dropped.
            if (string.Equals(t.PaymentType, "Cash", StringComparison.OrdinalIgnoreCase) && cashToAllocate > 0)
            {
                // Example: 150 of plain cash refunds over cash legs with 100 and 80 remaining
                // takes 100 from the first and 50 from the second, leaving 0 and 30.
                var apply = Math.Min(cashToAllocate, Math.Max(0m, remaining));
                remaining -= apply;
                cashToAllocate -= apply;
            }
            var method = Guid.TryParse(t.PaymentMethodId, out var mid)
                ? methods.FirstOrDefault(m => m.Id == mid) : null;
            // Name falls back from the payment-method table to the first positive payment on the
            // ticket with the same method id, then to the id string itself, so it is never null.
            var name = method?.Name
                ?? ticket.Payments.Where(p => p.Amount > 0m && p.PaymentMethodId == t.PaymentMethodId)
                    .Select(p => p.PaymentMethodName).FirstOrDefault()
                ?? t.PaymentMethodId;
            result.Add(new ReturnRefundTenderDto(
                t.PaymentMethodId, name, method?.NameAr, t.PaymentType, Math.Max(0m, remaining)));
        }

        return result;
    }

    /// <summary>
    /// Resolves raw stored RefundMethod strings that hold a payment-method id
    /// into their (Arabic, English) display names, keyed by the raw string so
    /// callers can look up the value they already have.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, (string Ar, string En)>> MethodNamesAsync(
        ITenantDbContext db, IEnumerable<string> refundMethods, CancellationToken ct)
    {
        var ids = refundMethods
            .Select(m => Guid.TryParse(m, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty).Distinct().ToList();
        // Nothing to look up, so the database is not queried; the empty dictionary still ignores
        // case like the populated one.
        if (ids.Count == 0) return new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);

        var methods = await db.PaymentMethods.AsNoTracking()
            .Where(m => ids.Contains(m.Id))
            .Select(m => new { m.Id, m.Name, m.NameAr })
            .ToListAsync(ct);

        var result = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        // Keys are the caller's original strings, not the parsed ids, so differently formatted
        // spellings of one id each get their own entry; ids with no matching row are omitted.
        foreach (var m in refundMethods)
        {
            if (m is not null && Guid.TryParse(m, out var id))
            {
                var row = methods.FirstOrDefault(r => r.Id == id);
                if (row is not null) result[m] = (row.NameAr, row.Name);
            }
        }
        return result;
    }

    /// <summary>
    /// How much cash can still be returned for this ticket in total: the sum of
    /// the available amounts of the tenders whose type is "Cash".
    /// </summary>
    public static async Task<decimal> AvailableAsync(
        ITenantDbContext db, Guid tenantId, Guid ticketId, CancellationToken ct)
        => (await TendersAsync(db, tenantId, ticketId, ct))
            .Where(t => string.Equals(t.TenderType, "Cash", StringComparison.OrdinalIgnoreCase))
            .Sum(t => t.Available);
}
