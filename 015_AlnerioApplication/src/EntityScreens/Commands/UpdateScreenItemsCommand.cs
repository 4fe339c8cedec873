/*
 * Carries new item positions for one screen, names the "entities:manage" permission it needs and
 * marks itself as auditable.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.EntityScreens.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.EntityScreens.Commands;

public record UpdateScreenItemsCommand(Guid ScreenId, List<ScreenItemPosition> Items)
    : IRequest, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "entities:manage";
}
