/*
 * Marks one of the current tenant's batch recalls as resolved and returns its summary. Because the
 * lookup matches both recall id and tenant, a recall from another tenant raises NotFoundException.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Commands;


public class ResolveBatchRecallCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<ResolveBatchRecallCommandHandler> logger)
    : IRequestHandler<ResolveBatchRecallCommand, BatchRecallDto>
{
    public async Task<BatchRecallDto> Handle(
        ResolveBatchRecallCommand request, CancellationToken ct)
    {
        var recall = await db.BatchRecalls
            .FirstOrDefaultAsync(r =>
                r.Id == request.RecallId &&
                r.TenantId == tenant.TenantId, ct);

        if (recall is null)
            throw new NotFoundException(nameof(BatchRecall), request.RecallId);

        // Resolve records the current user and the notes. It must run before SaveChangesAsync so
        // that the change is saved, and the returned DTO shows the status as it is after Resolve.
        recall.Resolve(tenant.UserId, request.Notes);
        await db.SaveChangesAsync(ct);

        logger.LogInformation("Batch recall {RecallId} resolved", recall.Id);

        return new BatchRecallDto(
            recall.Id,
            recall.LotNumber,
            recall.ManufacturerName,
            recall.Reason,
            recall.Status,
            recall.AffectedBatchCount,
            recall.AffectedQuantity,
            recall.InitiatedByUserId,
            recall.InitiatedAt);
    }
}
