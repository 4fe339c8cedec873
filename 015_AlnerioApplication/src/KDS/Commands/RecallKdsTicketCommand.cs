/*
 * Declares the command that recalls a KDS ticket by id and returns its KdsTicketDto, gated by the
 * KitchenDisplay feature and the kds:manage permission.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.KDS.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.KDS.Commands;

public partial record RecallKdsTicketCommand(Guid Id) : IRequest<KdsTicketDto>, IRequireFeature, IRequirePermission
{
    string IRequireFeature.RequiredFeature => "KitchenDisplay";
    string IRequirePermission.RequiredPermission => "kds:manage";
}
