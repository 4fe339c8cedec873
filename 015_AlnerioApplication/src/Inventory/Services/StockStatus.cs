namespace Alnerio.Application.Inventory.Services;

/// <summary>
/// Canonical embedded-threshold statuses shared by Stock Overview, Stock Value, and the Inventory
/// Dashboard low/out-of-stock KPIs. All comparisons are against the per-stock <c>ReorderPoint</c>.
/// </summary>
public static class StockStatus
{
    public const string Out = "Out";
    public const string Low = "Low";
    public const string Ok = "Ok";

    /// <summary>Out if 0 or below; Low if 0 &lt; stock &lt;= ReorderPoint; else Ok.</summary>
    public static string Of(decimal currentStock, decimal reorderPoint)
        => currentStock <= 0 ? Out : (currentStock <= reorderPoint ? Low : Ok);
}
