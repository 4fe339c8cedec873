using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Commands;

/// <summary>
/// Requests the hard deletion of a print template. Requires the settings permission and the printing feature.
/// </summary>
public record DeleteTemplateCommand(Guid Id) : IRequest, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Both strings are matched by the permission and feature checks, so renaming either changes
    /// who can run this command.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";

    string IRequireFeature.RequiredFeature => "Printing";
}
