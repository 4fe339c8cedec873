/*
 * Loads one customer by id, lets the entity apply its own deactivation and saves the result. An
 * unknown id ends in NotFoundException before anything changes.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Customers.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Customers.Commands;

public record DeactivateCustomerCommand(Guid CustomerId) : IRequest, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "customers:manage";
}

public class DeactivateCustomerCommandHandler : IRequestHandler<DeactivateCustomerCommand>
{
    private readonly ITenantDbContext _db;
    private readonly ILogger<DeactivateCustomerCommandHandler> _logger;

    public DeactivateCustomerCommandHandler(ITenantDbContext db, ILogger<DeactivateCustomerCommandHandler> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task Handle(DeactivateCustomerCommand request, CancellationToken ct)
    {
        // The customer is loaded tracked, with no AsNoTracking, because SaveChangesAsync must pick
        // up the state change that Deactivate makes on this instance.
        var customer = await _db.Customers
            .FirstOrDefaultAsync(c => c.Id == request.CustomerId, ct)
            ?? throw new NotFoundException("Customer", request.CustomerId);

        customer.Deactivate();

        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Customer {CustomerId} deactivated", customer.Id);
    }
}
