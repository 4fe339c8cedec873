/*
 * Carries a document id with a new name, mode, active flag and target list. It is answered with a
 * PrintDocumentDto and tagged auditable.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Documents;

public record UpdatePrintDocumentCommand(
    Guid DocumentId,
    string Name,
    string Mode,
    bool IsActive,
    List<PrintDocumentTargetInput> Targets,
    bool? OncePerSale = null) : IRequest<PrintDocumentDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
    string IRequireFeature.RequiredFeature => "Printing";
}
