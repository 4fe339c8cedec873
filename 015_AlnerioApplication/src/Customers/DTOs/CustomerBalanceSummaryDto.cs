/*
 * An immutable record holding three customer balance totals, passed together as one value.
 */
namespace Alnerio.Application.Customers.DTOs;

public record CustomerBalanceSummaryDto(
    int TotalCustomers,
    int CustomersWithBalance,
    long TotalOutstanding);
