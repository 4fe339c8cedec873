/*
 * Immutable record of a ticket state with two display names, color, flags and order.
 */
namespace Alnerio.Application.Automation.DTOs;

public record TicketStateDto(
    Guid Id,
    string Name,
    string DisplayNameAr,
    string DisplayNameEn,
    string Color,
    bool IsInitial,
    bool IsTerminal,
    bool IsSystem,
    int SortOrder);
