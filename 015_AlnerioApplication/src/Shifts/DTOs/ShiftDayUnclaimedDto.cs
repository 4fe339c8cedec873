/*
 * Immutable record of ticket, sales, tax and void figures that carries no shift or drawer
 * identifier.
 */
namespace Alnerio.Application.Shifts.DTOs;

public record ShiftDayUnclaimedDto(int TicketCount, decimal Sales, decimal Tax, int VoidCount, decimal VoidTotal);
