/*
 * Carries the rows of a bulk inventory import and is answered with an ImportResultDto. Its
 * explicit interface members name the required feature and permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Commands;

public record BulkImportInventoryCommand(List<ImportRowDto> Rows)
    : IRequest<ImportResultDto>, IRequireFeature, IRequirePermission, IAuditableCommand
{
    string IRequireFeature.RequiredFeature => "Inventory";
    string IRequirePermission.RequiredPermission => "inventory:manage";
}
