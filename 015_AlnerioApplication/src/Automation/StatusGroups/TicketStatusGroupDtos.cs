/*
 * Immutable records carry a ticket status group as plain data, with its states and transitions
 * nested as read-only lists, so one group object holds the whole set.
 */
using System.Collections.Generic;

namespace Alnerio.Application.Automation.StatusGroups
{
    /// <summary>
    /// MoneyEffect is a free-form string that defaults to "None" when a caller omits it.
    /// </summary>
    public record TicketStatusStateDto(
        System.Guid Id,
        string Code,
        string NameAr,
        string NameEn,
        string Color,
        bool IsInitial,
        bool IsTerminal,
        bool IsActive,
        int SortOrder,
        string MoneyEffect = "None");

    public record TicketStatusTransitionDto(
        string FromCode,
        string ToCode,
        string RequiredPermission);

    /// <summary>
    /// The trailing parameters are optional, so a constructor call may leave them out; IsSystem
    /// then defaults to false and the other three to null.
    /// </summary>
    public record TicketStatusGroupDto(
        System.Guid Id,
        string Code,
        string NameAr,
        string NameEn,
        int SortOrder,
        bool IsActive,
        bool InUse,
        IReadOnlyList<System.Guid> TicketTypeIds,
        IReadOnlyList<TicketStatusStateDto> States,
        IReadOnlyList<TicketStatusTransitionDto> Transitions,
        bool IsSystem = false,
        IReadOnlyList<System.Guid>? MainForTicketTypeIds = null,
        System.Guid? CloseStateId = null,
        System.Guid? VoidStateId = null);
}
