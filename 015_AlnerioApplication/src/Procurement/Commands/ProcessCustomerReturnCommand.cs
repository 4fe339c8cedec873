/*
 * Declares the request to process the customer return identified by ReturnId. StoreId and
 * DrawerTerminalId are optional and default to null, and the result is a CustomerReturnDto.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Inventory.Enums;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

public record ProcessCustomerReturnCommand(Guid ReturnId, Guid? StoreId = null, Guid? DrawerTerminalId = null)
    : IRequest<CustomerReturnDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Same procurement:manage permission as the supplier commands.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:manage";
}
