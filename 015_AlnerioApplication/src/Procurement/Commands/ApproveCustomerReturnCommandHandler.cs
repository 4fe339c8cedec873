/*
 * Handles a customer-return approval by loading the return that matches both the requested id and
 * the current tenant, calling its Approve method and saving. It returns no value, and throws
 * NotFoundException when nothing matches.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Procurement.Commands;

public class ApproveCustomerReturnCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<ApproveCustomerReturnCommandHandler> logger)
    : IRequestHandler<ApproveCustomerReturnCommand, Unit>
{
    public async Task<Unit> Handle(ApproveCustomerReturnCommand request, CancellationToken ct)
    {
        logger.LogInformation("Approving customer return {ReturnId}", request.ReturnId);

        // Filtering on TenantId as well as Id means a return owned by another tenant is reported
        // as not found, the same as an unknown id.
        var entity = await db.CustomerReturns
            .FirstOrDefaultAsync(x => x.Id == request.ReturnId && x.TenantId == tenant.TenantId, ct)
            ?? throw new NotFoundException("CustomerReturn", request.ReturnId);

        entity.Approve();
        // Persists whatever state Approve changed on the tracked entity.
        await db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
