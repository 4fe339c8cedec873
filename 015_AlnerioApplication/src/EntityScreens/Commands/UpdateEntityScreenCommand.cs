/*
 * Carries a screen's new name, sort order, icon, screen type and canvas size. It requires the
 * entities:manage permission and is marked as auditable.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.EntityScreens.DTOs;
using Alnerio.Domain.Entities.Entities;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Exceptions;

namespace Alnerio.Application.EntityScreens.Commands;

public record UpdateEntityScreenCommand(Guid ScreenId, string Name, int SortOrder = 0, string? IconName = null, string ScreenType = "entity-builder", int CanvasWidth = 0, int CanvasHeight = 0)
    : IRequest<EntityScreenDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// The implementation is explicit, so the permission string is only reachable through
    /// IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "entities:manage";
}
