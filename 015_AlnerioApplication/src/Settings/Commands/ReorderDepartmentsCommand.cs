/*
 * Request carrying department ids in their new order, requiring settings:ticket_types_manage and
 * marked as auditable.
 */
using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;


namespace Alnerio.Application.Settings.Commands;

public record ReorderDepartmentsCommand(
    IReadOnlyList<Guid> OrderedIds
) : IRequest, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}
