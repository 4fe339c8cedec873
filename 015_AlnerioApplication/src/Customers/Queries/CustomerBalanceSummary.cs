/*
 * Answers a permission-gated request with three figures about active customers: their count, how
 * many have a positive balance, and the total of those positive balances. Each figure comes from
 * its own untracked database query.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Customers.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Customers.Queries;

/// <summary>
/// Aggregated balance summary across all active customers.
/// Uses server-side SQL aggregation rather than client-side LINQ
/// to avoid loading all customer rows.
/// </summary>
public record CustomerBalanceSummaryQuery : IRequest<CustomerBalanceSummaryDto>, IRequirePermission
{
    /// <summary>
    /// Implemented explicitly, so the permission string is reachable only through
    /// IRequirePermission and not as a public member of the query.
    /// </summary>
    string IRequirePermission.RequiredPermission => "customers:view";
}

public class CustomerBalanceSummaryQueryHandler : IRequestHandler<CustomerBalanceSummaryQuery, CustomerBalanceSummaryDto>
{
    private readonly ITenantDbContext _db;

    public CustomerBalanceSummaryQueryHandler(ITenantDbContext db)
    {
        _db = db;
    }

    public async Task<CustomerBalanceSummaryDto> Handle(CustomerBalanceSummaryQuery request, CancellationToken ct)
    {
        var totalCustomers = await _db.Customers
            .AsNoTracking()
            .Where(c => c.IsActive)
            .CountAsync(ct);

        var customersWithBalance = await _db.Customers
            .AsNoTracking()
            .Where(c => c.IsActive && c.CurrentBalance > 0)
            .CountAsync(ct);

        // Uses the same filter as the count above, so zero and negative balances are left out of
        // both. For example, active balances of 100, 0, -20 and 50 give 4 customers, 2 with a
        // balance and 150 outstanding.
        var totalOutstanding = await _db.Customers
            .AsNoTracking()
            .Where(c => c.IsActive && c.CurrentBalance > 0)
            .SumAsync(c => c.CurrentBalance, ct);

        // Arguments are positional, so their order must match the DTO constructor.
        return new CustomerBalanceSummaryDto(
            totalCustomers,
            customersWithBalance,
            totalOutstanding);
    }
}
