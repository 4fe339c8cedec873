/*
 * Immutable record holding a customer's details and current balance; two instances are equal when
 * all their values match.
 */
namespace Alnerio.Application.Customers.DTOs;

public record CustomerDto(
    Guid Id,
    string Name,
    string Phone,
    string Address,
    string Notes,
    string Tags,
    long CurrentBalance,
    bool IsActive,
    DateTime CreatedAt,
    DateTime UpdatedAt);
