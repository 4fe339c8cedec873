using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Entities.Commands;

/// <summary>
/// Moves an entity instance from <c>FromState</c> to <c>ToState</c> and returns the updated
/// instance. Requires the <c>entities:manage</c> permission.
/// </summary>
public record ChangeEntityStateCommand(Guid EntityInstanceId, string FromState, string ToState)
    : IRequest<EntityInstanceDto>, IRequirePermission
{
    /// <inheritdoc />
    string IRequirePermission.RequiredPermission => "entities:manage";
}
