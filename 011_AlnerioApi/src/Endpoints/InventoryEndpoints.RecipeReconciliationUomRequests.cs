/*
 * Immutable positional records carrying input for setting recipes, reconciling stock, applying
 * counted adjustments and updating units of measure.
 */
using Alnerio.Application.Inventory.Commands;

namespace Alnerio.Api.Endpoints;

public record SetProductRecipeRequest(List<RecipeLineRequest> Lines);
public record ReconcileStockRequest(Guid? BranchId, Guid? StoreId = null);
public record ApplyReconciliationRequest(
    Guid BranchId, List<ReconciliationAdjustmentRequest> Adjustments, Guid? StoreId = null);
/// <summary>
/// Each adjustment has its own optional StoreId, separate from the request-level one; both default
/// to null when omitted.
/// </summary>
public record ReconciliationAdjustmentRequest(
    Guid InventoryItemId, decimal PhysicalCount,
    List<string>? SerialNumbers = null, Guid? StoreId = null);
public record UpdateUomRequest(string Name, string NameAr, decimal ConversionFactor, string? GroupName = null);
