namespace Alnerio.Api.Endpoints;

// === Request DTOs (API layer) ===

/// <summary>Transfer ticket to another table.</summary>
public record TransferTicketRequest(Guid TargetEntityInstanceId);

/// <summary>Split ticket by moving order lines to a new ticket.</summary>
public record SplitTicketRequest(List<Guid> OrderLineIds);

/// <summary>Void an entire ticket.</summary>
public record VoidTicketRequest(string Reason, Guid? DrawerTerminalId = null);

/// <summary>Record a refund on a ticket.</summary>
public record RefundRequest(
    decimal Amount,
    string Reason,
    string? PaymentMethodId = null,
    string? IdempotencyKey = null,
    Guid? DrawerTerminalId = null);

/// <summary>Apply calculations to the ticket totals.</summary>
public record ApplyCalculationsRequest(List<Application.POS.Commands.CalculationRequest> Calculations);
