/*
 * Carries the editable fields of a ticket type, and through IRequirePermission names the
 * permission it needs.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Domain.POS.Enums;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Commands;

/// <summary>
/// TicketNumeratorIdProvided sits beside the nullable TicketNumeratorId, because a null id alone
/// does not show whether the caller supplied a value.
/// </summary>
public record UpdateTicketTypeCommand(
    Guid Id,
    string NameAr,
    string NameEn,
    string Color,
    string Icon,
    ScheduledAtMode ScheduledAtMode,
    bool RequiresCustomer,
    bool RequiresAddress,
    int SortOrder,
    Guid? DefaultPrintTemplateId,
    bool TicketNumeratorIdProvided,
    Guid? TicketNumeratorId,
    IReadOnlyList<Guid>? RequiredEntityTypeIds = null,
    string? RequiredEntitiesMode = null) : IRequest<TicketTypeDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// The explicit implementation makes this string reachable only through IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}
