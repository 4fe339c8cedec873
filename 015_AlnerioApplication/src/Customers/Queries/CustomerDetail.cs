/*
 * Loads one customer by id as a read-only projection into the customer DTO. A missing row becomes
 * a NotFoundException, so the handler never returns null.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Customers.DTOs;
using Alnerio.Mediation;

namespace Alnerio.Application.Customers.Queries;

public record CustomerDetailQuery(Guid CustomerId) : IRequest<CustomerDto>, IRequirePermission
{
    /// <summary>
    /// Viewing one customer needs the same permission as listing or summarising customers.
    /// </summary>
    string IRequirePermission.RequiredPermission => "customers:view";
}

public class CustomerDetailQueryHandler : IRequestHandler<CustomerDetailQuery, CustomerDto>
{
    private readonly ITenantDbContext _db;

    public CustomerDetailQueryHandler(ITenantDbContext db)
    {
        _db = db;
    }

    public async Task<CustomerDto> Handle(CustomerDetailQuery request, CancellationToken ct)
    {
        // Projecting inside the query fetches only the columns the DTO needs rather than tracking
        // a whole entity. FirstOrDefaultAsync yields null when no row has the id.
        var customer = await _db.Customers
            .AsNoTracking()
            .Where(c => c.Id == request.CustomerId)
            .Select(c => new CustomerDto(
                c.Id, c.Name, c.Phone, c.Address, c.Notes, c.Tags,
                c.CurrentBalance, c.IsActive, c.CreatedAt, c.UpdatedAt))
            .FirstOrDefaultAsync(ct);

        if (customer is null)
            throw new NotFoundException("Customer", request.CustomerId);

        return customer;
    }
}
