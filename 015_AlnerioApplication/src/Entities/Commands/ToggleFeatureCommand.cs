/*
 * Asks to switch a named feature on or off for the tenant; it requires "settings:manage" and is
 * marked auditable.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Mediation;
namespace Alnerio.Application.Entities.Commands;
public record ToggleFeatureCommand(string FeatureName, bool IsEnabled)
    : IRequest<FeatureFlagDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
}
