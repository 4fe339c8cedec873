/*
 * Request records for adding a payment and linking an entity; optional fields the caller leaves
 * out default to null, and IsEntryLink defaults to false.
 */
using Alnerio.Domain.POS.Enums;

namespace Alnerio.Api.Endpoints;

// === Request DTOs (API layer) ===

public record AddPaymentRequest(
    string PaymentMethodId,
    string PaymentMethodName,
    decimal Amount,
    string Currency,
    PaymentType? PaymentType = null,
    string? IdempotencyKey = null,
    Guid? DrawerTerminalId = null,
    string? DisplayedTender = null);

public record LinkEntityRequest(
    Guid EntityId,
    string EntityTypeName,
    string EntityName,
    bool IsEntryLink = false);
