/*
 * Names the modifier group to delete; the handler matches both ids and the current tenant before
 * removing it.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Commands;

public record DeleteModifierGroupCommand(Guid ProductId, Guid GroupId)
    : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "catalog:edit";
}
