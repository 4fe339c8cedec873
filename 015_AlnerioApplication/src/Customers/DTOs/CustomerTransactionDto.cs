/*
 * Immutable record for one customer transaction, holding its type, amount and the balance after
 * it; the ticket, shift and payment-method fields are nullable, so a transaction can be recorded
 * without them.
 */
using Alnerio.Domain.Customers.Enums;

namespace Alnerio.Application.Customers.DTOs;

public record CustomerTransactionDto(
    Guid Id,
    TransactionType Type,
    long Amount,
    long BalanceAfter,
    Guid? TicketId,
    int? TicketNumber,
    string? TicketDisplayNumber,
    Guid? ShiftId,
    Guid? PaymentMethodId,
    string? PaymentMethodName,
    string Notes,
    Guid CreatedByUserId,
    string CreatedByUserName,
    Guid BranchId,
    DateTime CreatedAt);
