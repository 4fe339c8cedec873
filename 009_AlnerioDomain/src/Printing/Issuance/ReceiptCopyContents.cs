/*
 * Two string constants for a receipt copy's contents: AsPrinted and Current.
 */
namespace Alnerio.Domain.Printing.Issuance;

public static class ReceiptCopyContents
{
    public const string AsPrinted = "AsPrinted";
    public const string Current = "Current";
}
