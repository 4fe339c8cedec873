namespace Alnerio.Domain.POS.ValueObjects;

/// <summary>
/// Uma forma de pagamento devolvível: valor pago, saldo restante e data do último pagamento.
/// </summary>
public sealed record RefundableTender(string PaymentMethodId, string PaymentType, decimal Paid, decimal Remaining, DateTime LastPaidAt);
