/*
 * Returns one page of customers, optionally filtered by search text, positive balance and active
 * flag, sorted by name. It also returns the total number of matches so callers can work out the
 * page count.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Customers.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Customers.Queries;

public record CustomerListQuery(
    int Page = 1,
    int PageSize = 50,
    string? Search = null,
    bool? HasBalance = null,
    bool? ActiveOnly = null) : IRequest<PagedResult<CustomerDto>>, IRequirePermission
{
    string IRequirePermission.RequiredPermission => "customers:view";
}

public class CustomerListQueryHandler : IRequestHandler<CustomerListQuery, PagedResult<CustomerDto>>
{
    private readonly ITenantDbContext _db;

    public CustomerListQueryHandler(ITenantDbContext db)
    {
        _db = db;
    }

    public async Task<PagedResult<CustomerDto>> Handle(CustomerListQuery request, CancellationToken ct)
    {
        var query = _db.Customers.AsNoTracking().AsQueryable();

        // Blank or whitespace-only search adds no filter. Otherwise the trimmed text must appear
        // within the name or the phone.
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            var search = request.Search.Trim();
            query = query.Where(c =>
                c.Name.Contains(search) || c.Phone.Contains(search));
        }

        // Only true applies a filter, both here and for ActiveOnly below. Null and false leave
        // zero or negative balances and inactive customers in the results.
        if (request.HasBalance == true)
            query = query.Where(c => c.CurrentBalance > 0);

        if (request.ActiveOnly == true)
            query = query.Where(c => c.IsActive);

        // Counted after filtering but before paging, so the total covers all matches, not just
        // this page.
        var totalCount = await query.CountAsync(ct);

        // Page is 1-based: Page 3 with PageSize 50 skips 100 rows and takes rows 101 to 150 in
        // name order.
        var customers = await query
            .OrderBy(c => c.Name)
            .Skip((request.Page - 1) * request.PageSize)
            .Take(request.PageSize)
            .Select(c => new CustomerDto(
                c.Id, c.Name, c.Phone, c.Address, c.Notes, c.Tags,
                c.CurrentBalance, c.IsActive, c.CreatedAt, c.UpdatedAt))
            .ToListAsync(ct);

        return new PagedResult<CustomerDto>(customers, totalCount, request.Page, request.PageSize);
    }
}
