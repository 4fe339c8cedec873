/*
 * Carries one inventory item's identifier and physical quantity, plus optional notes defaulting to
 * null.
 */
namespace Alnerio.Api.Endpoints;

public record AddStockCountLineRequest(Guid InventoryItemId, decimal PhysicalQuantity, string? Notes = null);
