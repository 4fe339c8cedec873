using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Financials.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Financials.Queries;

/// <summary>
/// Página do razão financeiro com o agregado (entradas/saídas/líquido) do MESMO filtro de
/// data/tipo.
/// </summary>
public record ListFinancialTransactionsQuery(
    int Page = 1, int PageSize = 50,
    DateOnly? FromDate = null, DateOnly? ToDate = null,
    string? Types = null) : IRequest<FinancialTransactionsPageDto>, IRequirePermission
{
    /// <summary>
    /// Callers need the reports:view permission; Page and PageSize default to 1 and 50.
    /// </summary>
    string IRequirePermission.RequiredPermission => "reports:view";
}
