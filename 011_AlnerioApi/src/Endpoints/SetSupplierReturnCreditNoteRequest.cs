/*
 * All three credit-note fields are nullable, but none has a default, so every constructor call
 * must pass them.
 */
namespace Alnerio.Api.Endpoints;

public record SetSupplierReturnCreditNoteRequest(
    string? CreditNoteReference,
    DateTime? CreditNoteDate,
    decimal? CreditedAmount);
