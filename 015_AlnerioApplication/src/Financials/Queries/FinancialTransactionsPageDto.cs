/*
 * Pairs one page of financial transactions with in, out and net totals computed before paging.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Financials.DTOs;

namespace Alnerio.Application.Financials.Queries;

public record FinancialTransactionsPageDto(
    PagedResult<FinancialTransactionDto> Page,
    decimal TotalIn, decimal TotalOut, decimal NetCash);
