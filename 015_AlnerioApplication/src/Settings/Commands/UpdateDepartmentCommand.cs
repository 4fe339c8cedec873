/*
 * Carries every editable field of a department in one request, returns a DepartmentDto, and is
 * marked for permission checks and auditing.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Domain.Settings.Enums;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Commands;

/// <param name="EntryMode">
/// Per-department page-mode picker.
/// </param>
public record UpdateDepartmentCommand(
    Guid Id,
    string NameAr,
    string NameEn,
    string Color,
    string Icon,
    Guid TicketTypeId,
    DepartmentEntryMode EntryMode,
    Guid? TicketNumeratorId,
    IReadOnlyList<Guid> EntityScreenIds,
    int SortOrder) : IRequest<DepartmentDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Because this is an explicit implementation, the permission string can be read only through
    /// IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}
