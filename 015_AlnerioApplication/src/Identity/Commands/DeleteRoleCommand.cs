/*
 * Request to delete a role by id; requires the roles:manage permission and is marked auditable.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Identity.Commands;

public record DeleteRoleCommand(Guid Id) : IRequest, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "roles:manage";
}
