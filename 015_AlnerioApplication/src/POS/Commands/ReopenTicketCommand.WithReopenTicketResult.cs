/*
 * Requests reopening one ticket with a reason; it requires the receive-payment permission and is
 * auditable, and its result names the ticket's state before and after.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

public record ReopenTicketCommand(
    Guid TicketId,
    string Reason
) : IRequest<ReopenTicketResult>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => POSPermissions.ReceivePayment;
}

public record ReopenTicketResult(
    Guid TicketId,
    string FromState,
    string ToState
);
