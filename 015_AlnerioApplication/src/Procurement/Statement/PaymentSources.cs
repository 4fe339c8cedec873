namespace Alnerio.Application.Procurement.Statement;

/// <summary>
/// Where a payment's cash came from, or a refund's cash went back to: the drawer or outside it.
/// </summary>
public static class PaymentSources
{
    /// <summary>
    /// The CSV picks its label by these exact strings, so a value outside them gets no source text.
    /// </summary>
    public const string Drawer = "Drawer";
    public const string External = "External";
}
