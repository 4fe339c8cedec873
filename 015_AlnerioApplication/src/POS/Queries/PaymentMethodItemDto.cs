/*
 * Immutable record of one payment method's transaction count, total amount and percentage share.
 */
namespace Alnerio.Application.POS.Queries;

/// <summary>
/// The id and the two name variants default to null when omitted.
/// </summary>
public record PaymentMethodItemDto(
    string MethodName,
    string PaymentType,
    int TransactionCount,
    decimal TotalAmount,
    decimal Percentage,
    Guid? MethodId = null,
    string? MethodNameAr = null,
    string? MethodNameEn = null
);
