using System;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Catalog.Commands;

/// <summary>
/// Command to toggle the active status of a category.
/// </summary>
/// <param name="Id">The unique identifier of the category to toggle.</param>
public record ToggleCategoryStatusCommand(Guid Id) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit implementation keeps the permission string off the record's public surface; it is
    /// only visible through the interface.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:edit";
}
