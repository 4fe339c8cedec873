/*
 * Updates a customer's name, phone, address, notes and tags, and requires the customers:manage
 * permission. The handler loads the tracked customer and rejects a phone already held by another
 * customer. It then applies the changes, saves them and maps the entity to a CustomerDto.
 */
using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Customers.DTOs;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Domain.Customers.Aggregates;
using Alnerio.Domain.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Customers.Commands;

public record UpdateCustomerCommand(
    Guid CustomerId,
    string Name,
    string? Phone,
    string? Address,
    string? Notes,
    string? Tags) : IRequest<CustomerDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Implemented explicitly, so the permission is reachable only through IRequirePermission and
    /// is not a public member of the command.
    /// </summary>
    string IRequirePermission.RequiredPermission => "customers:manage";
}

/// <summary>Handler for UpdateCustomerCommand.</summary>
public class UpdateCustomerCommandHandler : IRequestHandler<UpdateCustomerCommand, CustomerDto>
{
    private readonly ITenantDbContext _db;
    private readonly ILogger<UpdateCustomerCommandHandler> _logger;

    public UpdateCustomerCommandHandler(ITenantDbContext db, ILogger<UpdateCustomerCommandHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<CustomerDto> Handle(UpdateCustomerCommand request, CancellationToken ct)
    {
        // Loaded with tracking so SaveChangesAsync picks up the changes made below; an unknown id
        // throws before the phone check runs.
        var customer = await _db.Customers.FirstOrDefaultAsync(c => c.Id == request.CustomerId, ct)
            ?? throw new NotFoundException(nameof(Customer), request.CustomerId);

        // Leaves out this customer's own row, so resubmitting its current phone is not a
        // duplicate; the check runs before any change, so nothing is saved on conflict.
        var phoneTaken = await _db.Customers.AsNoTracking()
            .AnyAsync(c => c.Phone == request.Phone && c.Id != request.CustomerId, ct);
        if (phoneTaken)
        {
            // Details carries the conflicting phone as structured data next to the error code.
            throw new DomainException("CUSTOMER_PHONE_DUPLICATE",
                $"A customer with phone '{request.Phone}' already exists.")
            {
                Details = new { Phone = request.Phone }
            };
        }

        // Address, notes and tags are overwritten as given, so a null in the request clears the
        // stored value.
        customer.Update(request.Name, request.Phone);
        customer.Address = request.Address;
        customer.Notes = request.Notes;
        customer.Tags = request.Tags;

        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Customer {CustomerId} updated", customer.Id);

        // The DTO is built from the entity in memory after saving, without a second query.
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
