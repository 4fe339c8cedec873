/*
 * Declares the two background commands, one to set an image and one to remove it. Both need
 * "entities:manage", are auditable and return an EntityScreenBackgroundInfoDto.
 */
using System.Text.Json.Serialization;
using Alnerio.Application.Common.Attributes;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.EntityScreens.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Entities.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.EntityScreens.Commands;

// Set (or replace) a screen's background image as its own small write.
public record SetEntityScreenBackgroundCommand(Guid ScreenId, [property: AuditRedact("(picture)")] string ImageData)
    : IRequest<EntityScreenBackgroundInfoDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "entities:manage";
}

/// <summary>
/// Removal carries only the screen id, so its audit entry has no image field to redact.
/// </summary>
public record RemoveEntityScreenBackgroundCommand(Guid ScreenId)
    : IRequest<EntityScreenBackgroundInfoDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "entities:manage";
}
