using System.Linq.Expressions;

namespace Alnerio.Application.Common.Extensions;

/// <summary>
/// Tenant filtering is opt-in per query. Any query that never calls ForTenant sees every tenant's
/// rows.
/// </summary>
public static class QueryableExtensions
{
    /// <summary>
    /// Filters the query to rows owned by <paramref name="tenantId"/>.
    /// </summary>
    public static IQueryable<T> ForTenant<T>(this IQueryable<T> query, Guid tenantId)
        where T : Domain.Common.Interfaces.ITenantScoped
        => query.Where(x => x.TenantId == tenantId);
}
