using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Commands;

/// <summary>
/// Copies a print template, optionally under a new name.
/// </summary>
public partial record DuplicateTemplateCommand(Guid Id, string? Name = null) : IRequest<PrintTemplateDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Duplicating a template requires the settings:manage permission, and the Printing feature is
    /// required as well.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
    string IRequireFeature.RequiredFeature => "Printing";
}
