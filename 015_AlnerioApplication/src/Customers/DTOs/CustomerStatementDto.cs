/*
 * Statement record that groups a customer with balance totals and their transactions;
 * TotalAdjustments defaults to zero when a caller leaves it out.
 */
namespace Alnerio.Application.Customers.DTOs;

public record CustomerStatementDto(
    CustomerDto Customer,
    long OpeningBalance,
    long TotalCharges,
    long TotalPayments,
    long ClosingBalance,
    List<CustomerTransactionDto> Transactions,
    long TotalAdjustments = 0);
