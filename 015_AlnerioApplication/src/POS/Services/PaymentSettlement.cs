namespace Alnerio.Application.POS.Services;

/// <summary>
/// How a payment lands against a ticket's remaining balance: what it pays down on the ticket, what
/// it takes against the customer's debt, and what of it goes back as change.
/// </summary>
public readonly record struct PaymentSettlement(decimal DueApplied, decimal DebtCollected, decimal Change)
{
    /// <summary>What <see cref="DueApplied"/> and <see cref="DebtCollected"/> total.</summary>
    public decimal Applied => DueApplied + DebtCollected;

    /// <param name="amount">The payment as entered.</param>
    /// <param name="remainingBalance">The ticket's remaining balance at the time (pounds).</param>
    /// <param name="isOnAccount">Whether the payment is taken on account; such a payment never
    /// collects debt and never produces change.</param>
    /// <param name="customerBalancePiasters">The customer's debt in piasters — the pool an
    /// overpayment can pay down before it becomes change.</param>
    public static PaymentSettlement Compute(
        decimal amount,
        decimal remainingBalance,
        bool isOnAccount,
        long customerBalancePiasters)
    {
        // Applied to the balance first — never over-credit, which would negate the balance.
        var dueApplied = Math.Min(amount, Math.Max(0m, remainingBalance));
        // Leftover is zero unless the payment beats a positive balance, or the balance is zero or
        // negative, in which case the whole amount is leftover.
        var leftover = amount - dueApplied;

        // An overpayment pays down the customer's debt, in whole piasters, before it's change; an
        // on-account payment never produces change.
        var debtCollected = (leftover > 0m && !isOnAccount && customerBalancePiasters > 0
            ? Math.Min((long)(leftover * 100m), customerBalancePiasters)
            : 0L) / 100m;
        // Example: amount 120, balance 100, debt 1500 piasters gives dueApplied 100, debtCollected
        // 15, change 5. A negative amount gives dueApplied equal to the amount and no change.
        var change = isOnAccount ? 0m : Math.Max(0m, amount - dueApplied - debtCollected);

        // Fractions of a piaster in the leftover are truncated from debt collection and end up in
        // change.
        return new PaymentSettlement(dueApplied, debtCollected, change);
    }
}
