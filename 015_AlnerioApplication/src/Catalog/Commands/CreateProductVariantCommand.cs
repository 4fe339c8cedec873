/*
 * Carries the fields for adding a variant to an existing product, plus the permission and audit
 * markers.
 */
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Commands;

public record CreateProductVariantCommand(
    Guid ProductId,
    string NameAr,
    string NameEn,
    decimal Price,
    string Barcode,
    int SortOrder
) : IRequest<ProductVariantDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit implementation, so this string is reachable only through IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:edit";
}
