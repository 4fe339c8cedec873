/*
 * Carries a request to apply a list of calculation types, each given by ID, to one ticket,
 * answered with the updated ticket and marked for permission checks and auditing.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

public partial record ApplyCalculationsCommand(Guid TicketId, List<CalculationRequest> Calculations)
    : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "pos:apply_discount";
}

public record CalculationRequest(Guid CalculationTypeId);
