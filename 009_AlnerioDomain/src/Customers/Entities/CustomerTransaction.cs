/*
 * One ledger row for a customer account, recording the movement type, its unsigned amount and the
 * balance right after it, plus who made it, at which branch, and optionally the linked ticket,
 * shift and payment method. The internal constructor is the path Customer's ledger methods use,
 * and every property except TenantId has a private setter, so a row's values stay as built.
 */
using Alnerio.Domain.Customers.Enums;

namespace Alnerio.Domain.Customers.Entities;

public class CustomerTransaction : Common.Entity, Common.Interfaces.ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid CustomerId { get; private set; }
    public TransactionType Type { get; private set; }
    public long Amount { get; private set; }
    public long BalanceAfter { get; private set; }
    public Guid? TicketId { get; private set; }
    public Guid? ShiftId { get; private set; }
    public Guid? PaymentMethodId { get; private set; }
    public string? Notes { get; private set; }
    public Guid CreatedByUserId { get; private set; }
    public Guid BranchId { get; private set; }
    public DateTime CreatedAt { get; private set; }

    private CustomerTransaction() { }

    internal CustomerTransaction(
        Guid tenantId,
        Guid customerId,
        TransactionType type,
        long amount,
        long balanceAfter,
        Guid createdByUserId,
        Guid branchId,
        Guid? ticketId = null,
        Guid? shiftId = null,
        Guid? paymentMethodId = null,
        string? notes = null)
    {
        TenantId = tenantId;
        CustomerId = customerId;
        Type = type;
        Amount = amount;
        BalanceAfter = balanceAfter;
        CreatedByUserId = createdByUserId;
        BranchId = branchId;
        TicketId = ticketId;
        ShiftId = shiftId;
        PaymentMethodId = paymentMethodId;
        Notes = notes;
        // This timestamp is taken separately from the customer's UpdatedAt, so the two can differ
        // slightly for the same movement.
        CreatedAt = DateTime.UtcNow;
    }
}
