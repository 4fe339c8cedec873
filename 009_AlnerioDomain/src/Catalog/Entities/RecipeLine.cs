/*
 * One ingredient line: an inventory item, a quantity and a unit of measurement. Only code in the
 * same assembly can construct one.
 */
using Alnerio.Domain.Common;

namespace Alnerio.Domain.Catalog.Entities;

public class RecipeLine : Entity
{
    public Guid InventoryItemId { get; private set; }
    public decimal Quantity { get; private set; }
    public string UnitOfMeasurement { get; private set; } = string.Empty;

    // Factory-controlled construction (aggregate child).
    internal RecipeLine(
        Guid id,
        Guid inventoryItemId,
        decimal quantity,
        string unitOfMeasurement)
        : base(id)
    {
        InventoryItemId = inventoryItemId;
        Quantity = quantity;
        UnitOfMeasurement = unitOfMeasurement;
    }

    private RecipeLine() { } // EF Core

    /// <summary>
    /// The inventory item is fixed at creation; only the quantity and unit change here, and neither
    /// is checked.
    /// </summary>
    public void Update(decimal quantity, string unitOfMeasurement)
    {
        Quantity = quantity;
        UnitOfMeasurement = unitOfMeasurement;
    }
}
