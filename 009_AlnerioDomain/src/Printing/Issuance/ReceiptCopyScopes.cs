/*
 * Two string constants for a receipt copy's scope: this till or as configured.
 */
namespace Alnerio.Domain.Printing.Issuance;

public static class ReceiptCopyScopes
{
    public const string ThisTill = "ThisTill";
    public const string AsConfigured = "AsConfigured";
}
