/*
 * Defines the request to open a POS ticket at a branch, marked with several request interfaces,
 * plus a record of per-type ticket requirement flags.
 */
using Alnerio.Application.Common.Attributes;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Idempotency;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.POS.Commands;

public record CreateTicketCommand(
    Guid BranchId,
    Guid? TicketTypeId = default,
    Guid? DepartmentId = default,
    Guid? CustomerId = default,
    [property: AuditRedact("***REDACTED***")]
    string? DeliveryAddress = default,
    Guid? DrawerTerminalId = default,
    string? IdempotencyKey = default
) : IRequest<TicketDto>, IAuditableCommand, IRequirePosReady, ISaleOriginatingCommand, IRequirePermission, ITillWriteCommand
{
    /// <summary>
    /// Implemented explicitly, so this permission string is reached only through
    /// IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}

internal sealed record TicketTypePolicy(
    string Code,
    bool RequiresCustomer,
    bool RequiresAddress,
    bool RequiresScheduled);
