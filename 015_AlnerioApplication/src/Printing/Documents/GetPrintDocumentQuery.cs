/*
 * Mediation request that returns a single PrintDocumentDto for one id, gated by the same
 * permission and feature strings as the other printing requests.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Documents;

public record GetPrintDocumentQuery(Guid DocumentId) : IRequest<PrintDocumentDto>, IRequirePermission, IRequireFeature
{
    string IRequirePermission.RequiredPermission => "settings:manage";
    string IRequireFeature.RequiredFeature => "Printing";
}
