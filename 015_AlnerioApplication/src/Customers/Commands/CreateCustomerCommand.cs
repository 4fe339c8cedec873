/*
 * Creates a customer for the current tenant. The handler rejects a phone number that is already
 * stored, builds the entity through the domain factory, fills in the remaining fields, saves,
 * logs, and maps the saved entity to a CustomerDto. The command record also names the permission
 * string its callers need.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Customers.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Customers.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Customers.Commands;

public record CreateCustomerCommand(
    string Name,
    string Phone,
    string Address,
    string Notes,
    string Tags) : IRequest<CustomerDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "customers:manage";
}

public class CreateCustomerCommandHandler : IRequestHandler<CreateCustomerCommand, CustomerDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CreateCustomerCommandHandler> _logger;

    public CreateCustomerCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<CreateCustomerCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<CustomerDto> Handle(CreateCustomerCommand request, CancellationToken ct)
    {
        // This is an untracked existence query: it only needs a yes or no answer, so no entity is
        // loaded. The match is exact string equality on Phone, and it runs before anything is
        // added to the context.
        var phoneExists = await _db.Customers
            .AsNoTracking()
            .AnyAsync(c => c.Phone == request.Phone, ct);

        // The duplicate error carries a code and a Details object holding the phone, so callers
        // can tell this case apart from other domain errors.
        if (phoneExists)
            throw new DomainException("CUSTOMER_PHONE_DUPLICATE",
                $"A customer with phone '{request.Phone}' already exists.")
            { Details = new { Phone = request.Phone } };

        var customer = Customer.Create(_tenant.TenantId, request.Name, request.Phone);
        customer.Address = request.Address;
        customer.Notes = request.Notes;
        customer.Tags = request.Tags;

        _db.Customers.Add(customer);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Customer {CustomerId} created for tenant {TenantId}", customer.Id, _tenant.TenantId);

        // The DTO is built from the entity rather than from the request, so the balance, active
        // flag and timestamps are whatever Customer.Create and the save left on it.
        return new CustomerDto(
            customer.Id,
            customer.Name,
            customer.Phone,
            customer.Address,
            customer.Notes,
            customer.Tags,
            customer.CurrentBalance,
            customer.IsActive,
            customer.CreatedAt,
            customer.UpdatedAt);
    }
}
