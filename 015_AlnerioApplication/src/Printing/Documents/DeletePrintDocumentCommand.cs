/*
 * Mediation request that deletes one print document by id. It returns only Unit and, unlike the
 * read queries, is tagged auditable.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Documents;

public record DeletePrintDocumentCommand(Guid DocumentId) : IRequest<Mediation.Unit>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "settings:manage";
    string IRequireFeature.RequiredFeature => "Printing";
}
