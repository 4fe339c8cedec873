/*
 * Three fixed reason strings: opening stock, destruction, and a daily reset.
 */
namespace Alnerio.Application.Inventory;

/// <summary>Well-known <c>MovementReasonCode</c> values.</summary>
public static class MovementReasonCodes
{
    public const string OpeningStock = "OpeningStock";
    public const string Destruction = "Destruction";
    public const string DailyReset = "DailyReset";
}
