/*
 * Immutable record giving a product's remaining amount, over-sell setting, day-closed flag and an
 * optional business date.
 */
namespace Alnerio.Application.POS.DTOs;

public record TicketAvailabilityDto(
    Guid ProductId,
    decimal Remaining,
    string OverSell,
    bool DayClosed,
    DateOnly? BusinessDate = null);
