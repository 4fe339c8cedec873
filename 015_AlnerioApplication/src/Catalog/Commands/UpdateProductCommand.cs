using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Commands;

// Product back-office edit.
// ProductId/NameAr/NameEn/Currency are required on every edit. The remaining fields are
// PATCH-nullable (null = leave unchanged). Removing the inventory link goes via ClearInventoryLink,
// since a null InventoryItemId means "leave unchanged"; the recipe is removed via ClearRecipe.
// ExpectedRowVersion is nullable so callers can update without an optimistic concurrency check.
public record UpdateProductCommand(
    Guid ProductId,
    string NameAr,
    string NameEn,
    decimal? Price,
    string Currency,
    Guid? CategoryId,
    string? Barcode,
    string? EtaItemCode,
    Guid? InventoryItemId = null,
    bool ClearInventoryLink = false,
    bool? IsReturnable = null,
    string? TileColor = null,
    ProductSoldBy? SoldBy = null,
    string? UnitCode = null,
    int? QuantityDecimals = null,
    decimal? InventoryUnitFactor = null,
    string? ScaleCode = null,
    int? TimedBlockMinutes = null,
    int? TimedMinimumMinutes = null,
    int? TimedGraceMinutes = null,
    Guid? StationEntityTypeId = null,
    uint? ExpectedRowVersion = null,
    bool ClearRecipe = false) : IRequest<ProductDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// The mediator pipeline checks this permission before the handler runs, so a caller without
    /// "catalog:edit" never reaches the edit. Declared as an explicit interface member, it is
    /// reachable only through IRequirePermission and does not appear as a property of the record,
    /// so it is not part of value equality or serialized request data.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:edit";
}
