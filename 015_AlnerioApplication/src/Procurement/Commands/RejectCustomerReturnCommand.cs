/*
 * Rejects one customer return for the current tenant. The handler looks up the return by both the
 * requested id and the tenant id, throws NotFoundException when nothing matches, calls Reject on
 * the entity, and then saves changes. The command record carries only the id and declares the
 * permission it needs.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Procurement.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

public record RejectCustomerReturnCommand(Guid ReturnId) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "procurement:manage";
}

public class RejectCustomerReturnCommandHandler : IRequestHandler<RejectCustomerReturnCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<RejectCustomerReturnCommandHandler> _logger;

    public RejectCustomerReturnCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<RejectCustomerReturnCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<Unit> Handle(RejectCustomerReturnCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Rejecting customer return {ReturnId}", request.ReturnId);

        // Filtering on TenantId as well as Id means a return that belongs to another tenant fails
        // with the same NotFoundException as an unknown id.
        var cReturn = await _db.CustomerReturns
            .FirstOrDefaultAsync(x => x.Id == request.ReturnId && x.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException(nameof(CustomerReturn), request.ReturnId);

        cReturn.Reject();

        // Changes are saved only after Reject returns, so a failed lookup or a throwing Reject
        // persists nothing.
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
