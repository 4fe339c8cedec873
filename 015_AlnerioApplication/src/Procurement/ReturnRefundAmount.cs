using Alnerio.Domain.POS.Entities;

namespace Alnerio.Application.Procurement;

/// <summary>The "refund to item price" engine: values a returned line at what the customer actually <i>paid</i> for it,
/// discount/promo apportionment included — not merely the line's own list <c>TotalPrice</c>. The line's share of the
/// ticket's grand total is its <c>TotalPrice</c> over the summed <c>TotalPrice</c> of the ticket's live lines.</summary>
/// <remarks>Each returned line values itself at its own <see cref="PaidPerUnit"/>, so two lines charged differently
/// never get flattened into one ticket-wide rate.</remarks>
public static class ReturnRefundAmount
{
    /// <summary>What the customer effectively paid for ONE unit of <paramref name="line"/>. Voided/cancelled lines,
    /// lines with no quantity, and tickets whose live lines total zero or less refund nothing.</summary>
    public static decimal PaidPerUnit(
        IReadOnlyCollection<OrderLine> ticketLines, decimal grandTotal, OrderLine line)
    {
        // A zero quantity is turned away here so the division by Quantity below never sees zero.
        if (line.Quantity <= 0 || !IsLive(line)) return 0m;
        // Only voided or cancelled lines drop out, so the shares of the live lines add up to the
        // whole grand total.
        var ticketGross = ticketLines.Where(IsLive).Sum(l => l.TotalPrice);
        if (ticketGross <= 0) return 0m;
        // Four decimals on the per-unit rate; refund amounts are rounded to two in MaxRefund.
        return Math.Round(line.TotalPrice / ticketGross * grandTotal / line.Quantity, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>What a refund of <paramref name="quantity"/> units of a line whose per-unit price is
    /// <paramref name="paidPerUnit"/> is worth, rounded to two decimals (midpoint away from zero).</summary>
    public static decimal MaxRefund(decimal paidPerUnit, decimal quantity) =>
        Math.Round(paidPerUnit * quantity, 2, MidpointRounding.AwayFromZero);

    /// <summary>The remaining refundable value of a line once earlier returns against it have been paid out: its
    /// share of the grand total minus what those earlier returns already refunded — so several returns against one
    /// line can never collectively give more than the line was ever paid. An earlier return with no refund figure
    /// counts at its per-unit value (<see cref="MaxRefund"/>) rather than being subtracted as zero. Never below
    /// zero.</summary>
    public static decimal RemainderMax(
        IReadOnlyCollection<OrderLine> ticketLines,
        decimal grandTotal,
        OrderLine line,
        IEnumerable<(decimal Quantity, decimal? RefundAmount)> earlierReturns)
    {
        if (!IsLive(line)) return 0m;
        var ticketGross = ticketLines.Where(IsLive).Sum(l => l.TotalPrice);
        if (ticketGross <= 0) return 0m;
        // Example: lines of 60 and 40 on a grand total of 90 give the first line a share of
        // 60/100*90 = 54.00.
        var lineShare = Math.Round(line.TotalPrice / ticketGross * grandTotal, 2, MidpointRounding.AwayFromZero);
        // This is zero for a line with no quantity, so earlier returns without a refund figure
        // then count as nothing.
        var perUnit = PaidPerUnit(ticketLines, grandTotal, line);
        // A recorded refund of zero counts as zero and is not replaced by the per-unit value; only
        // a missing figure is.
        var alreadyReturned = earlierReturns.Sum(r => r.RefundAmount is { } refunded
            ? refunded
            : MaxRefund(perUnit, r.Quantity));
        // Example: a share of 54.00 with 30.00 already refunded leaves 24.00, and overpaid earlier
        // returns give 0 instead of a negative.
        return Math.Max(0m, lineShare - alreadyReturned);
    }

    /// <summary>A line that is neither voided nor cancelled.</summary>
    private static bool IsLive(OrderLine l) => l.State is not ("Voided" or "Cancelled");
}
