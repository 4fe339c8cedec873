using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Commands;

/// <summary>
/// Toggles the “ספירה חלקית תקינה?” confirmation prompt at the pay step for a
/// department. The flag is shared across all ticket types in the department
/// (one cashier-facing behavior per department, not per ticket type).
///
/// Returns the updated department DTO so the frontend can patch its local
/// ticket-types query state without a full refetch.
/// </summary>
public record SetDepartmentUnsentQuestionCommand(Guid DepartmentId, bool? ConfirmUnsentBeforePay)
    : IRequest<DepartmentDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Same permission as ticket type management, since the flag is edited alongside ticket types.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}
