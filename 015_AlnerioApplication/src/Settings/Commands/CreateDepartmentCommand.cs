/*
 * Input for creating a department. It is answered with a DepartmentDto and, through its
 * interfaces, requires a permission and is auditable.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Domain.Settings.Enums;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Commands;

public record CreateDepartmentCommand(
    string NameAr,
    string? NameEn,
    string? Color,
    string? Icon,
    Guid TicketTypeId,
    DepartmentEntryMode EntryMode,
    Guid? TicketNumeratorId,
    IReadOnlyList<Guid> EntityScreenIds,
    int SortOrder
) : IRequest<DepartmentDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit implementation, so this permission string is reachable only through
    /// IRequirePermission, not as a public member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}
