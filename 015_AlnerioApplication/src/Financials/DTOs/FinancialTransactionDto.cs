namespace Alnerio.Application.Financials.DTOs;

/// <summary>Response payload for a financial transaction, linking all commercial events.</summary>
public record FinancialTransactionDto(
    string Id,
    string Type,
    string Direction,
    decimal Amount,
    string Currency,
    string Reference,
    string CounterpartyName,
    Guid? RelatedTicketId,
    Guid? RelatedCustomerId,
    DateTime OccurredAt,
    string? Reason = null);
