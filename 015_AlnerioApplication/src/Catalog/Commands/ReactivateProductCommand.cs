/*
 * Request to reactivate a product, answered with a ProductDto; it is auditable and requires a
 * permission.
 */
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Commands;

public record ReactivateProductCommand(
    Guid ProductId,
    IReadOnlyList<Guid>? RestoreDailyBranchIds = null,
    bool ClearScaleCode = false
) : IRequest<ProductDto>,
    IRequirePermission,
    IAuditableCommand
{
    /// <summary>
    /// An explicit implementation keeps this string off the record's own public members.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:edit";
}
