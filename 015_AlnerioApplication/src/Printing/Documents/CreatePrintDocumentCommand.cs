using System.Collections.Generic;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Documents;

/// <summary>Creates a brand-new PrintDocument profile with its initial ordered
/// target list in one shot.</summary>
public record CreatePrintDocumentCommand(
    string Name,
    string Mode,
    bool IsActive,
    List<PrintDocumentTargetInput> Targets,
    bool? OncePerSale = null) : IRequest<PrintDocumentDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    /// <summary>
    /// Permission and feature names are matched as plain strings, so renaming either breaks access
    /// checks without a compile error.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";

    /// <summary>
    /// Null OncePerSale in the command means the caller gave no value; it is distinct from an
    /// explicit false.
    /// </summary>
    string IRequireFeature.RequiredFeature => "Printing";
}
