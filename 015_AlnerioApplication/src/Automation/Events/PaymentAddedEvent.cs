/*
 * Turns one payment on a ticket into a rule event. It holds the payment amount, method and tender
 * type, plus the ticket's totals, currency, terminal, department and type. It also derives a
 * settled flag from the remaining balance.
 */
using Alnerio.Domain.Common;

namespace Alnerio.Application.Automation.Events;

public class PaymentAddedEvent : IRuleEvent
{
    public string EventType => "PaymentAdded";
    public Guid TenantId { get; }
    public Guid BranchId { get; }
    public Guid UserId { get; }
    public DateTimeOffset OccurredAt { get; } = DateTimeOffset.UtcNow;
    public IReadOnlyDictionary<string, object> Properties { get; }

    public PaymentAddedEvent(
        Guid ticketId,
        Guid tenantId,
        Guid branchId,
        Guid userId,
        decimal paymentAmount,
        string paymentMethodName,
        decimal grandTotal,
        decimal totalPaid,
        decimal remainingBalance,
        string currency,
        Guid? terminalId,
        Guid? departmentId,
        Guid ticketTypeId,
        bool closeHeld = false,
        string? tenderType = null)
    {
        TenantId = tenantId;
        BranchId = branchId;
        UserId = userId;
        Properties = new Dictionary<string, object>
        {
            ["ticket.id"] = ticketId,
            ["payment.amount"] = paymentAmount,
            ["payment.methodName"] = paymentMethodName,
            ["ticket.grandTotal"] = grandTotal,
            ["ticket.totalPaid"] = totalPaid,
            ["ticket.remainingBalance"] = remainingBalance,
            ["ticket.currency"] = currency,
            ["terminal.id"] = terminalId,
            ["ticket.departmentId"] = departmentId,
            ["ticket.ticketTypeId"] = ticketTypeId,
            ["ticket.settled"] = remainingBalance <= 0.01m,
            ["ticket.closeHeld"] = closeHeld,
            ["payment.tenderType"] = tenderType ?? string.Empty
        };
    }
}
