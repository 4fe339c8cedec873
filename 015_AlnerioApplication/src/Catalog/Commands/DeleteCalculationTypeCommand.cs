/*
 * Declares a request to delete one calculation type by id, returning Unit and requiring the
 * settings:manage permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Commands;

public record DeleteCalculationTypeCommand(Guid Id) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}
