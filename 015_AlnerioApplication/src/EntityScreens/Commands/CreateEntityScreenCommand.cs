/*
 * Defines the request to create an entity screen, answered with an EntityScreenDto through the
 * mediation library. It marks the background image for redaction in audit output and declares
 * itself auditable and permission-gated.
 */
using FluentValidation;
using Alnerio.Application.Common.Attributes;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.EntityScreens.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.EntityScreens.Commands;

public record CreateEntityScreenCommand(
    string Name,
    Guid EntityTypeId,
    int SortOrder,
    string IconName,
    string ScreenType,
    [property: AuditRedact("(picture)")]
    string? BackgroundImageData,
    int CanvasWidth,
    int CanvasHeight,
    List<Guid> EntityInstanceIds)
    : IRequest<EntityScreenDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// An explicit interface implementation, so the permission string is reachable only through
    /// IRequirePermission and is not a public member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "entities:manage";
}
