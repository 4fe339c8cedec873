/*
 * Immutable positional record holding a payment method's id, name and type with a remaining
 * decimal amount.
 */
namespace Alnerio.Application.POS.DTOs;

public record RefundableTenderDto(
    string PaymentMethodId,
    string PaymentMethodName,
    string PaymentType,
    decimal Remaining);
