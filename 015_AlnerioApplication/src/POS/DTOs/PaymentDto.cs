/*
 * A payment as returned data; ChangeAmount and Reason default to zero and null when not given.
 */
using Alnerio.Domain.POS.Enums;

namespace Alnerio.Application.POS.DTOs;

public record PaymentDto(
    Guid Id,
    string PaymentMethodId,
    string PaymentMethodName,
    decimal Amount,
    string Currency,
    PaymentType PaymentType,
    DateTime PaidAt,
    decimal ChangeAmount = 0m,
    string? Reason = null
);
