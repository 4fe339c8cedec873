/*
 * Defines the request to apply a discount to a ticket, with optional percentage, fixed amount,
 * calculation type and order line, answered with a TicketDto.
 */
namespace Alnerio.Application.POS.Commands;

using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Idempotency;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Mediation;

public partial record ApplyDiscountCommand(
    Guid TicketId,
    Guid? CalculationTypeId,
    decimal? Percentage,
    decimal? FixedAmount,
    Guid? OrderLineId,
    string Reason,
    string? IdempotencyKey = null) : IRequest<TicketDto>, IRequirePermission, IAuditableCommand, ITillWriteCommand
{
    /// <summary>
    /// Explicit implementation exposes this permission only through IRequirePermission, not as a
    /// public member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:apply_discount";
}
