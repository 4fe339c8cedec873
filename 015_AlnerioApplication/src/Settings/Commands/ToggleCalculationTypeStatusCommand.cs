/*
 * Declares an auditable request that toggles a calculation type's status by id, gated by
 * settings:manage.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Commands;

public record ToggleCalculationTypeStatusCommand(Guid Id) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}
