/*
 * Deletes one entity type of the current tenant. The type is looked up by both id and tenant. If
 * any instances of it remain, the delete is refused. Otherwise the link rows that tie ticket types
 * to it are removed together with the type. All the removals are written by a single
 * SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Domain.Settings.Entities;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Entities.Commands;

public record DeleteEntityTypeCommand(Guid Id) : IRequest<Unit>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "entities:manage";
}

public class DeleteEntityTypeCommandHandler : IRequestHandler<DeleteEntityTypeCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<DeleteEntityTypeCommandHandler> _logger;

    public DeleteEntityTypeCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<DeleteEntityTypeCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<Unit> Handle(DeleteEntityTypeCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Deleting entity type {EntityTypeId} for tenant {TenantId}",
            request.Id,
            _tenant.TenantId);

        // Matching on the tenant as well as the id means an id belonging to another tenant throws
        // NotFoundException, exactly like an id that does not exist.
        var entityType = await _db.EntityTypes
            .FirstOrDefaultAsync(e => e.Id == request.Id && e.TenantId == _tenant.TenantId, ct);

        if (entityType is null)
            throw new NotFoundException(nameof(EntityType), request.Id);

        // This builds a query only. Nothing runs until AnyAsync, which needs just one matching row
        // to answer.
        var instanceIds = _db.EntityInstances
            .Where(i => i.EntityTypeId == request.Id && i.TenantId == _tenant.TenantId);
        var hasInstances = await instanceIds
            .AnyAsync(ct);
        if (hasInstances)
        {
            throw new DomainException(
                "ENTITY_TYPE_HAS_INSTANCES",
                "Cannot delete entity type because it has existing instances.");
        }

        // This collects every link row for this type id. These rows are removed rather than left
        // behind to point at a deleted type.
        var requiredEntityTypeRefs = _db.TicketTypeRequiredEntityTypes
            .Where(r => r.EntityTypeId == request.Id);

        var requiredEntityTypeRefsList = await requiredEntityTypeRefs
            .ToListAsync(ct);

        // Both removals are only staged in the context here. The following SaveChangesAsync writes
        // them together.
        _db.TicketTypeRequiredEntityTypes.RemoveRange(requiredEntityTypeRefsList);
        _db.EntityTypes.Remove(entityType);
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("Entity type {EntityTypeId} deleted", request.Id);
        return Unit.Value;
    }
}
