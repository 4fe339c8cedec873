/*
 * Defines the command that approves one customer return, identified by ReturnId, and marks it as
 * both permission-checked and auditable.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Procurement.Mapping;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

public record ApproveCustomerReturnCommand(Guid ReturnId) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Sending this command requires the procurement:manage permission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "procurement:manage";
}
