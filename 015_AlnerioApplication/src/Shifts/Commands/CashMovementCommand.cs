/*
 * Carries a request to record a typed cash movement of an amount, with a reason, against a shift.
 * It yields a CashMovementDto and an optional idempotency key.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Idempotency;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Shifts.Commands;

public record CashMovementCommand(
    Guid ShiftId,
    string Type,
    decimal Amount,
    string Reason,
    string? IdempotencyKey = null)
    : IRequest<CashMovementDto>, IRequirePermission, IAuditableCommand, ITillWriteCommand
{
    /// <summary>
    /// Implemented explicitly, so the permission string is reachable only through
    /// IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "shift:cash_movement";
}
