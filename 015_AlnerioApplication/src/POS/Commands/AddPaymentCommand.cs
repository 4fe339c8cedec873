/*
 * Carries a request to record a payment of an amount and currency on a ticket, answered with a
 * TicketDto and marked as permission-gated and auditable.
 */
using Alnerio.Domain.POS.Enums;
using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;

namespace Alnerio.Application.POS.Commands;

public record AddPaymentCommand(
    Guid TicketId,
    string PaymentMethodId,
    string PaymentMethodName,
    decimal Amount,
    string Currency,
    PaymentType? PaymentType = null,
    string? IdempotencyKey = null,
    Guid? DrawerTerminalId = null, // caja destino
    string? DisplayedTender = null) : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Implemented explicitly, so the permission string is reachable only through
    /// IRequirePermission, not as a public member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:receive_payment";
}
