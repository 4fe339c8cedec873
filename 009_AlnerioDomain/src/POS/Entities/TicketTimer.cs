using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.POS.Entities;

/// <summary>
/// A timed service on a ticket — a PlayStation on the screen, a room, a pool table, or anything
/// else the merchant sells by the hour. The timer does not reach into the ticket to add a line:
/// it is the timed product's consumption record, and it points at the one line it has produced.
/// That line edits only while the timer runs — once stopped it is an ordinary sale line, so it
/// survives the biller calling which stops a running timer and then stops being able to edit.
/// </summary>
public class TicketTimer : Entity, ITenantScoped
{
    /// <summary>
    /// Settable from outside, unlike the other columns, so tenant scoping can assign it after the
    /// timer is built.
    /// </summary>
    public Guid TenantId { get; set; }
    public Guid TicketId { get; private set; }
    public Guid ProductId { get; private set; }

    /// <summary>
    /// The product's name when the session began — the name a stopped session is still billed
    /// under after the product is renamed or retired.
    /// </summary>
    public string ProductNameAr { get; private set; } = string.Empty;
    public string ProductNameEn { get; private set; } = string.Empty;

    public decimal RatePerHour { get; private set; }
    /// <summary>
    /// Always at least one minute, since Start throws TIMED_PRODUCT_REQUIRED below that. That one
    /// check is what makes a product count as sold by time.
    /// </summary>
    public int BlockMinutes { get; private set; }
    public int MinimumMinutes { get; private set; }
    public int GraceMinutes { get; private set; }

    public Guid? EntityId { get; private set; }        // the unit on it — a PlayStation, a table number

    /// <summary>Running or Stopped — decides whether the session line can still be edited.</summary>
    public string State { get; private set; } = "Running";

    /// <summary>
    /// BillAt measures from this instant, and Start refuses any value whose Kind is not Utc, so the
    /// stop instant is expected to be UTC as well.
    /// </summary>
    public DateTime StartedAt { get; private set; }    // UTC
    public DateTime? StoppedAt { get; private set; }   // UTC

    public Guid StartedByUserId { get; private set; }
    public Guid? StoppedByUserId { get; private set; }
    public Guid? TerminalId { get; private set; }

    /// <summary>
    /// A renewal inside the minimum first hour continues an earlier timer rather than opening
    /// its own minimum: the original start already paid a minimum that is not served yet, so
    /// this session's entry is that minimum, carried in full, and serving continues from there.
    /// Null on any other timer.
    /// </summary>
    public Guid? ContinuesTimerId { get; private set; }

    /// <summary>
    /// Never negative, because Start floors it at zero. It only affects billing when
    /// ContinuesTimerId is set.
    /// </summary>
    public int CarriedMinimumMinutes { get; private set; }

    /// <summary>
    /// What the round actually charged, once stopped — refunds and line recomputes read this
    /// rather than re-deriving it from a rate that may since have changed.
    /// </summary>
    public int? BilledMinutes { get; private set; }

    public string? CancelReason { get; private set; }

    /// <summary>
    /// The Idempotency-Key the client sent on the start, so a retried start returns the
    /// timer it already opened instead of opening a second PlayStation session.
    /// </summary>
    public string? IdempotencyKey { get; private set; }

    /// <summary>
    /// The time-discount — Happy Hour — price list in force when the session started, recorded
    /// for reference; the session still bills its hourly rate.
    /// </summary>
    public Guid? PriceListId { get; private set; }

    /// <summary>
    /// The period the customer bought, when the biller bought one to watch — one hour, ninety
    /// minutes, whatever a block makes of it. <see cref="BilledMinutes"/> is the round at the end
    /// of a metered sitting, so it cannot double as the purchase.
    /// </summary>
    public int? PlannedMinutes { get; private set; }

    /// <summary>
    /// Null while there is no pause in progress. The PlayStation toggle reads this, not a flag
    /// in the client — every terminal lands on the same switch.
    /// </summary>
    public DateTime? PausedAt { get; private set; }
    /// <summary>
    /// This is a running total; it is subtracted from the elapsed time whenever the bill is worked
    /// out.
    /// </summary>
    public int PausedMinutes { get; private set; }

    /// <summary>
    /// Exists so EF can materialise rows. Code that creates new timers goes through Start, which
    /// checks the block minutes and the UTC start.
    /// </summary>
    private TicketTimer() { } // EF

    /// <summary>
    /// Both guards throw before anything is built, so no timer with a block under one minute or a
    /// non-UTC start ever exists. The carried minimum is floored at zero, and a blank or whitespace
    /// idempotency key is stored as null, so it never matches a retry.
    /// </summary>
    public static TicketTimer Start(
        Guid tenantId, Guid ticketId, Guid productId,
        string productNameAr, string productNameEn,
        decimal ratePerHour, int blockMinutes, int minimumMinutes, int graceMinutes,
        Guid? entityId, Guid startedByUserId, Guid? terminalId,
        DateTime startedAt, string? idempotencyKey,
        Guid? continuesTimerId = null, int carriedMinimumMinutes = 0, Guid? priceListId = null) =>
        blockMinutes < 1
            ? throw new DomainException("TIMED_PRODUCT_REQUIRED",
                "This product is not sold by time.")
            : startedAt.Kind != DateTimeKind.Utc
                ? throw new ArgumentException("A session starts at a UTC instant.", nameof(startedAt))
                : new TicketTimer
                {
                    TenantId = tenantId,
                    TicketId = ticketId,
                    ProductId = productId,
                    ProductNameAr = productNameAr,
                    ProductNameEn = productNameEn,
                    RatePerHour = ratePerHour,
                    BlockMinutes = blockMinutes,
                    MinimumMinutes = minimumMinutes,
                    GraceMinutes = graceMinutes,
                    EntityId = entityId,
                    State = "Running",
                    StartedAt = startedAt,
                    StartedByUserId = startedByUserId,
                    TerminalId = terminalId,
                    ContinuesTimerId = continuesTimerId,
                    CarriedMinimumMinutes = Math.Max(0, carriedMinimumMinutes),
                    PriceListId = priceListId,
                    IdempotencyKey = string.IsNullOrWhiteSpace(idempotencyKey) ? null : idempotencyKey.Trim(),
                };

    /// <summary>What this session costs if it is stopped at the given instant.</summary>
    public TimedBill BillAt(DateTime stoppedAt) => TimedBilling.Compute(
        StartedAt, stoppedAt, PausedMinutes,
        RatePerHour, BlockMinutes, MinimumMinutes, GraceMinutes,
        continues: ContinuesTimerId != null, carriedMinimumMinutes: CarriedMinimumMinutes);

    /// <summary>
    /// Bills the part of this session that the ticket has not already paid for — the path of a
    /// timed product held again after a sale. The first bill covers the whole session; the second
    /// covers only what accrued while the product was away, and continues from where the first
    /// left off rather than restarting its minimum.
    /// </summary>
    /// <param name="paidUpToMinutes">minutes of active (unpaused) time already charged</param>
    /// <param name="pausedBeforeMinutes">minutes this session had already spent paused before the pause began</param>
    public TimedBill BillAt(DateTime stoppedAt, DateTime sessionStartedAt,
        int paidUpToMinutes, int pausedBeforeMinutes) =>
        TimedBilling.ComputeSegment(sessionStartedAt, StartedAt, stoppedAt,
            PausedMinutes + pausedBeforeMinutes, RatePerHour, BlockMinutes, MinimumMinutes, GraceMinutes,
            paidUpToMinutes: paidUpToMinutes);
}
