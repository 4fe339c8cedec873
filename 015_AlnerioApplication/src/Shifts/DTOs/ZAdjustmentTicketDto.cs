namespace Alnerio.Application.Shifts.DTOs;

/// <summary>
/// One line of the otherTerminalAdjustments audit list on a Z snapshot:
/// the sale ticket, its display number, and the adjusted amount.
/// </summary>
public record ZAdjustmentTicketDto(
    Guid TicketId,
    string DisplayNumber,
    decimal Amount);
