/*
 * Describes a request to record a customer return against one order line, answered with a
 * CustomerReturnDto.
 */
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Commands;

public record CreateCustomerReturnCommand(
    Guid TicketId,
    Guid OrderLineId,
    decimal QuantityReturned,
    string ReasonCode,
    string Notes,
    bool IsRestockable,
    string? RefundMethod = null,
    decimal? RefundAmount = null,
    bool CreateRma = false,
    Guid? StoreId = null) : IRequest<CustomerReturnDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// This is an explicit interface implementation, so the permission string can only be read
    /// through IRequirePermission and is not a public member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "returns:create";
}
