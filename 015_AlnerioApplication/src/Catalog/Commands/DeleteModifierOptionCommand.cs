/*
 * Names one modifier option to delete by product, group and option id, and declares the
 * catalog:edit permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Commands;

public record DeleteModifierOptionCommand(Guid ProductId, Guid GroupId, Guid ModifierId)
    : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "catalog:edit";
}
