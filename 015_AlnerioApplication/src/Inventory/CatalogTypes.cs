/*
 * Defines the fixed string values an inventory item may use for its tracking mode, item type and
 * costing method, with each set also collected into an All array so callers can test membership or
 * list the choices.
 */
namespace Alnerio.Application.Inventory;

/// <summary>Inventory tracking modes an item can be set to.</summary>
public static class TrackingModes
{
    public const string Basic = "Basic";
    public const string Batch = "Batch";
    public const string Serial = "Serial";
    /// <summary>
    /// All keeps the constants in declaration order, so any list built from it shows Basic, Batch,
    /// Serial in that order.
    /// </summary>
    public static readonly string[] All = [Basic, Batch, Serial];
}

/// <summary>Inventory item classifications.</summary>
public static class InventoryItemTypes
{
    public const string Stocked = "Stocked";
    public const string NonStocked = "NonStocked";
    public const string Service = "Service";
    public static readonly string[] All = [Stocked, NonStocked, Service];
}

/// <summary>Valuation / issue methods.</summary>
public static class CostingMethods
{
    public const string WeightedAverage = "WeightedAverage";
    public const string FIFO = "FIFO";
    public const string FEFO = "FEFO";
    public static readonly string[] All = [WeightedAverage, FIFO, FEFO];
}
