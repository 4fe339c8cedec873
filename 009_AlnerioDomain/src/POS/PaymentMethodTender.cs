using Alnerio.Domain.POS.Enums;
using Alnerio.Domain.Settings.Entities;

namespace Alnerio.Domain.POS;

/// <summary>
/// Which configured method a finalized payment tendered, classified.
///
/// The payment row does not — and need not — record the method it was tended
/// by: every method maps onto one of three tender types, which is all the
/// report classification reads.
/// </summary>
public static class PaymentMethodTender
{
    /// <summary>
    /// How a sales method tenders: "Cash", "Credit" or "Electronic". An
    /// on-account method is credit; otherwise its tender type decides.
    /// </summary>
    public static string TypeOf(PaymentMethod method) =>
        method.IsOnAccount ? "Credit" : TypeOf(method.TenderType);

    /// <summary>
    /// Every tender type other than Cash or Credit falls into "Electronic", including any enum
    /// value added later.
    /// </summary>
    public static string TypeOf(PaymentType tenderType) => tenderType switch
    {
        PaymentType.Cash => "Cash",
        PaymentType.Credit => "Credit",
        _ => "Electronic"
    };

    /// <summary>
    /// An on-account method is never cash, because TypeOf reports it as "Credit" whatever its
    /// tender type.
    /// </summary>
    public static bool IsCash(PaymentMethod method) => TypeOf(method) == "Cash";
}
