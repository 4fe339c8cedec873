namespace Alnerio.Domain.POS;

/// <summary>
/// Well-known payment category names.
/// </summary>
public static class WellKnownPaymentTypes
{
    /// <summary>
    /// Must match the PaymentType enum member names.
    /// </summary>
    public const string Cash = "Cash";
    public const string Electronic = "Electronic";
    public const string Credit = "Credit";
}
