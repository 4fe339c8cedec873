using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.POS.Entities;

/// <summary>
/// One tender on a ticket. Amount and ChangeAmount are stored as passed in; the constructor applies
/// no sign or range checks.
/// </summary>
public class Payment : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid TicketId { get; private set; }
    public string PaymentMethodId { get; private set; } = string.Empty;
    public string PaymentMethodName { get; private set; } = string.Empty;
    public decimal Amount { get; private set; }
    public decimal ChangeAmount { get; private set; }
    public string Currency { get; private set; } = "EGP";
    public DateTime PaidAt { get; private set; }
    public string PaymentType { get; private set; } = string.Empty;
    /// <summary>
    /// Stored as passed in; a null key means the payment carries no key.
    /// </summary>
    public string? IdempotencyKey { get; private set; }
    /// <summary>
    /// The reason given for this payment, if any.
    /// </summary>
    public string? Reason { get; private set; }

    // The shift that brought this money in. Stamped once at creation and never rebound.
    public Guid? ShiftId { get; private set; }

    /// <summary>
    /// The shift for money taken by a method that does not touch the drawer, kept apart from
    /// <see cref="ShiftId"/>.
    /// </summary>
    public Guid? NoDrawerShiftId { get; private set; }

    // Needed by EF Core
    private Payment() { }

    internal Payment(Guid tenantId, Guid ticketId, string paymentMethodId, string paymentMethodName,
        decimal amount, string currency, string paymentType, string? idempotencyKey = null,
        decimal changeAmount = 0m, Guid? shiftId = null, string? reason = null)
    {
        TenantId = tenantId;
        TicketId = ticketId;
        PaymentMethodId = paymentMethodId;
        PaymentMethodName = paymentMethodName;
        Amount = amount;
        ChangeAmount = changeAmount;
        Currency = currency;
        PaymentType = paymentType;
        // PaidAt comes from the server clock in UTC, not from the caller.
        PaidAt = DateTime.UtcNow;
        IdempotencyKey = idempotencyKey;
        ShiftId = shiftId;
        Reason = reason;
    }
}
