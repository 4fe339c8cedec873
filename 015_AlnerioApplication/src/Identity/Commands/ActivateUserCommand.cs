/*
 * Request to activate the user with the given Id, returning Unit, tagged through its interfaces
 * for permission checks and auditing.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Identity.Commands;

public record ActivateUserCommand(Guid Id) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// This is an explicit interface implementation, so the required permission is not a public
    /// property of the record; the value checked is "users:deactivate".
    /// </summary>
    string IRequirePermission.RequiredPermission => "users:deactivate";
}
