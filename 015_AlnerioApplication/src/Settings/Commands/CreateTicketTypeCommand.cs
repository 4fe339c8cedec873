/*
 * Defines the request to create a ticket type, with its code, names, display options, scheduling
 * mode, requirements and optional template and numerator ids. RequiredEntityTypeIds and
 * RequiredEntitiesMode default to null, so callers may omit them.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Domain.POS.Enums;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.Commands;

public partial record CreateTicketTypeCommand(
    string Code,
    string NameAr,
    string NameEn,
    string? Color,
    string? Icon,
    ScheduledAtMode ScheduledAtMode,
    bool RequiresCustomer,
    bool RequiresAddress,
    int SortOrder,
    Guid? DefaultPrintTemplateId,
    Guid? TicketNumeratorId,
    IReadOnlyList<Guid>? RequiredEntityTypeIds = null,
    string? RequiredEntitiesMode = null) : IRequest<TicketTypeDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// This is the same permission string that the ticket numerator command requires.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}
