using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Commands;

// The request record of CreateProduct.cs (left out of the build: its validator and handler are a foreign
// re-declaration); the kept handler and validator are CreateProductCommandHandler.cs and CreateProductCommandValidator.cs.
public record CreateProductCommand(string NameAr, string NameEn, ProductType ProductType, decimal Price, string Currency, Guid? CategoryId, string Barcode, string EtaItemCode, Guid? InventoryItemId = null, bool IsReturnable = false, string? TileColor = null, ProductSoldBy? SoldBy = null, string? UnitCode = null, int? QuantityDecimals = null, decimal? InventoryUnitFactor = null, string? ScaleCode = null, int? TimedBlockMinutes = null, int? TimedMinimumMinutes = null, int? TimedGraceMinutes = null, Guid? StationEntityTypeId = null)
    : IRequest<ProductDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "catalog:create";
}
