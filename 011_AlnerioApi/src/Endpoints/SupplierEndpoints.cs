/*
 * Declares immutable positional records that carry input for supplier update, payment, refund,
 * opening-balance and adjustment operations, with no validation or logic of their own.
 */
namespace Alnerio.Api.Endpoints;

public sealed record UpdateSupplierRequest(
    string NameAr,
    string? NameEn,
    string? ContactPerson,
    string? Phone,
    string? Email,
    string? Address,
    string? PaymentTerms);

/// <summary>
/// Members after Source default to null, so callers may omit them; Amount carries no sign or range
/// check here.
/// </summary>
public sealed record PaySupplierRequest(
    Guid BranchId,
    decimal Amount,
    string Source,
    Guid? PaymentMethodId = null,
    string? Reference = null,
    string? Notes = null,
    string? IdempotencyKey = null,
    Guid? DrawerTerminalId = null);

/// <summary>
/// Same member list and defaults as PaySupplierRequest.
/// </summary>
public sealed record ReceiveSupplierRefundRequest(
    Guid BranchId,
    decimal Amount,
    string Source,
    Guid? PaymentMethodId = null,
    string? Reference = null,
    string? Notes = null,
    string? IdempotencyKey = null,
    Guid? DrawerTerminalId = null);

/// <summary>
/// CutOverDate defaults to null when omitted.
/// </summary>
public sealed record SetSupplierOpeningBalanceRequest(
    Guid BranchId,
    decimal Amount,
    DateOnly? CutOverDate = null,
    string? Notes = null);

public sealed record AdjustSupplierBalanceRequest(
    Guid BranchId,
    decimal Amount,
    string Reason);
