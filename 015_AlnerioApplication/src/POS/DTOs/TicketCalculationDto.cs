/*
 * A calculated ticket line, flagged when it is a tax, with its amount, currency and sort position.
 */
namespace Alnerio.Application.POS.DTOs;

public record TicketCalculationDto(
    Guid Id,
    Guid CalculationTypeId,
    string NameAr,
    string NameEn,
    decimal Amount,
    string Currency,
    bool IsTax,
    int SortOrder
);
