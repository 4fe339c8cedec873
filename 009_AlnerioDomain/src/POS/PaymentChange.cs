using Alnerio.Domain.POS.Entities;

namespace Alnerio.Domain.POS;

/// <summary>
/// The change one sale collected — which the receipt shows once, under the
/// money fact that collected it.
///
/// An add-only collection ledger cannot unwrite change a reversed payment
/// collected, so the change column is reconciled from the *authoritative*
/// payments on every recompute: the one whose <c>amount</c> settled the sale.
/// Its change column is the sale's. Every other payment's is zero, and only
/// reads live rows — which is why this reconciles on recompute rather than
/// browning out.
/// </summary>
public static class PaymentChange
{
    /// <summary>
    /// The payment that settled the sale — its latest positive-amount
    /// member — or <c>null</c> when nothing positive collected (a sale from
    /// before the backfill; its change column is unchanged).
    /// </summary>
    public static Payment? SettlingPayment(IEnumerable<Payment> payments) =>
        payments
            .Select((p, index) => (p, index))
            .Where(x => x.p.Amount > 0)
            .OrderBy(x => x.p.PaidAt)
            .ThenBy(x => x.index)
            .Select(x => x.p)
            .LastOrDefault();

    /// <summary>
    /// The change a sale collected — what the backfill writes onto the
    /// settling payment, and what <see cref="ShownChange"/> shows for it.
    /// </summary>
    public static decimal SettlingChange(IEnumerable<Payment> payments) =>
        SettlingPayment(payments)?.ChangeAmount ?? 0m;

    /// <summary>
    /// The change a payment shows: zero unless it is the sale's
    /// authoritative collection. An earlier leg may keep a change value it
    /// carried when the WHOLE tender was one cash payment; once a second
    /// leg arrives, change belongs only to the settling cash payment.
    /// </summary>
    public static decimal ShownChange(Payment payment, Payment? settling) =>
        settling is not null && payment.Id == settling.Id ? payment.ChangeAmount : 0m;
}
