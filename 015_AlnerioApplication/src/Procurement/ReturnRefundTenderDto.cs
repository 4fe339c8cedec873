namespace Alnerio.Application.Procurement;

/// <summary>
/// A payment tender the cashier can choose to refund a Return into, with how much value is
/// still available on it.</summary>
public sealed record ReturnRefundTenderDto(
    string PaymentMethodId,
    string Name,
    string NameAr,
    string TenderType,
    decimal Available);
