/*
 * Parameterless mediation request that returns print documents as a list of DTOs. It holds no
 * fields, so all instances compare equal.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Printing.Documents;

public record ListPrintDocumentsQuery : IRequest<List<PrintDocumentDto>>, IRequirePermission, IRequireFeature
{
    string IRequirePermission.RequiredPermission => "settings:manage";
    string IRequireFeature.RequiredFeature => "Printing";
}
