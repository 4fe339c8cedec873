/*
 * Returns one page of the current tenant's suppliers. The list can be narrowed to active suppliers
 * and by trimmed search text, and is ordered by Arabic name. The total is counted on the filtered
 * query before paging. Each row carries its latest payment time, computed in the same database
 * query, and is mapped to a DTO with the balance converted by Piasters.ToEgp.
 */
using FluentValidation;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Application.Procurement.DTOs;
using Alnerio.Domain.Common.SharedKernel;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Queries;

/// <summary>
/// Paged, searchable supplier list. Last-payment date is the latest
/// SupplierTransaction (Type='Payment', filtered by tenant) of each supplier.
/// </summary>
public partial record ListSuppliersQuery : IRequest<PagedResult<SupplierDto>>;

public class ListSuppliersQueryHandler : IRequestHandler<ListSuppliersQuery, PagedResult<SupplierDto>>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly Microsoft.Extensions.Logging.ILogger<ListSuppliersQueryHandler> _logger;

    public ListSuppliersQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        Microsoft.Extensions.Logging.ILogger<ListSuppliersQueryHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<PagedResult<SupplierDto>> Handle(ListSuppliersQuery request, CancellationToken ct)
    {
        _logger.LogInformation("Listing suppliers for tenant {TenantId}", _tenant.TenantId);

        // Rows are only read, so change tracking is turned off.
        var query = _db.Suppliers.AsNoTracking()
            .Where(s => s.TenantId == _tenant.TenantId);

        if (request.ActiveOnly)
            query = query.Where(s => s.IsActive);

        // A null or whitespace search leaves the query unfiltered.
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            var search = request.Search.Trim();
            // A match on any one of the four fields is enough, and null contact or phone values
            // are skipped rather than compared.
            query = query.Where(s => s.NameAr.Contains(search)
                                  || s.NameEn.Contains(search)
                                  || (s.ContactPerson != null && s.ContactPerson.Contains(search))
                                  || (s.Phone != null && s.Phone.Contains(search)));
        }

        // Counting before Skip/Take makes the total cover every matching supplier, not just this
        // page.
        var total = await query.CountAsync(ct);
        // A request for 1000 rows gets 500.
        var pageSize = Math.Min(request.PageSize, 500);

        // For example, page 3 with size 20 skips 40 rows and takes the next 20.
        var paged = await query
            .OrderBy(s => s.NameAr)
            .Skip((request.Page - 1) * pageSize)
            .Take(pageSize)
            .Select(s => new
            {
                Supplier = s,
                LastPaymentAt = _db.SupplierTransactions
                    .Where(t => t.TenantId == _tenant.TenantId
                             && t.SupplierId == s.Id
                             && t.Type == "Payment")
                    .Max(t => (DateTime?)t.CreatedAt)
            })
            .ToListAsync(ct);

        var items = paged.Select(r => new SupplierDto(
            r.Supplier.Id,
            r.Supplier.NameAr,
            r.Supplier.NameEn,
            r.Supplier.ContactPerson,
            r.Supplier.Phone,
            r.Supplier.Email,
            r.Supplier.Address,
            r.Supplier.PaymentTerms,
            r.Supplier.IsActive,
            r.Supplier.CreatedAt,
            Piasters.ToEgp(r.Supplier.CurrentBalance),
            r.LastPaymentAt.HasValue
                ? DateTime.SpecifyKind(r.LastPaymentAt.Value, DateTimeKind.Utc)
                : null
        )).ToList();

        // The reported page size is the capped value, not the requested one.
        return new PagedResult<SupplierDto>(items, total, request.Page, pageSize);
    }
}
