/*
 * Stock movement kinds: receive, issue, adjust and waste, plus a sale deduction with its reversal
 * and a transfer's out and in sides.
 */
namespace Alnerio.Application.Inventory;

public static class MovementTypes
{
    public const string Receive = "Receive";
    public const string Issue = "Issue";
    public const string Adjust = "Adjust";
    public const string Waste = "Waste";
    public const string SaleDeduction = "SaleDeduction";
    public const string SaleReversal = "SaleReversal";
    public const string TransferOut = "TransferOut";
    public const string TransferIn = "TransferIn";
}
