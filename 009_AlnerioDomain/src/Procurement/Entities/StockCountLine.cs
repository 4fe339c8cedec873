/*
 * Holds one item's line in a stock count: the quantity the system expected, the quantity
 * physically counted, and the difference between them. The variance is worked out as physical
 * minus system when the line is created and again whenever the physical figure is re-entered, so
 * the three figures stay consistent. The system figure is fixed at creation.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Procurement.Entities;

public class StockCountLine : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public Guid StockCountId { get; private set; }
    public Guid InventoryItemId { get; private set; }
    public decimal SystemQuantity { get; private set; }
    public decimal PhysicalQuantity { get; private set; }
    public decimal VarianceQuantity { get; private set; }
    public string? Notes { get; set; }
    
    private StockCountLine() { }
    
    public static StockCountLine Create(
        Guid tenantId,
        Guid stockCountId,
        Guid inventoryItemId,
        decimal systemQuantity,
        decimal physicalQuantity,
        string? notes = null)
    {
        return new StockCountLine
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            StockCountId = stockCountId,
            InventoryItemId = inventoryItemId,
            SystemQuantity = systemQuantity,
            PhysicalQuantity = physicalQuantity,
            VarianceQuantity = physicalQuantity - systemQuantity,
            Notes = notes
        };
    }
    
    public void UpdatePhysicalQuantity(decimal physicalQuantity, string? notes = null)
    {
        PhysicalQuantity = physicalQuantity;
        // The variance is recomputed against the fixed system figure; for example, a system figure
        // of 10 and a recount of 7 gives a variance of −3.
        VarianceQuantity = physicalQuantity - SystemQuantity;
        if (notes != null)
            Notes = notes;
    }
}
