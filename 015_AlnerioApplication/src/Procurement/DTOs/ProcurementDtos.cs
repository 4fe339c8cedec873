/*
 * Immutable record types carrying procurement data: one supplier payment row with supplier,
 * branch, method, ledger sequence and resulting balance, plus a supplier's balance snapshot.
 */
namespace Alnerio.Application.Procurement.DTOs;

/// <summary>
/// One row of the supplier payment table.
/// </summary>
public sealed record SupplierPaymentDto(
    Guid Id,
    Guid SupplierId,
    string SupplierNameAr,
    string SupplierNameEn,
    Guid BranchId,
    string BranchName,
    decimal Amount,
    string Source,
    Guid? PaymentMethodId,
    string PaymentMethodName,
    string PaymentMethodNameAr,
    string? Reference,
    string? Notes,
    Guid? ShiftId,
    long Sequence,
    decimal BalanceAfter,
    DateTime CreatedAt,
    string CreatedByName,
    string ShopName,
    string ShopNameAr,
    string TimeZone,
    string Type = "Payment");


/// <summary>
/// Record equality compares all three values, so two snapshots with equal Balance but different
/// LedgerSequence are not equal.
/// </summary>
public sealed record SupplierBalanceDto(
    Guid SupplierId,
    decimal Balance,
    long LedgerSequence);
