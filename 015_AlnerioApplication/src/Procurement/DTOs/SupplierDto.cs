/*
 * Carries a supplier's Arabic and English names, contact details, payment terms, active flag and
 * creation time.
 */
namespace Alnerio.Application.Procurement.DTOs;

/// <summary>
/// When callers omit them, Balance defaults to zero and LastPaymentAt to null.
/// </summary>
public record SupplierDto(
    Guid Id,
    string NameAr,
    string NameEn,
    string? ContactPerson,
    string? Phone,
    string? Email,
    string? Address,
    string? PaymentTerms,
    bool IsActive,
    DateTime CreatedAt,
    decimal Balance = 0m,
    DateTime? LastPaymentAt = null);
