/*
 * Updates the names, default state, state list and custom-field JSON of one existing entity type
 * and returns it as a DTO. The handler uses the current tenant to find the type by Id within that
 * tenant. The entity applies all five values in one Update call, the change is saved, and the
 * saved entity is then mapped through EntityTypeMapping.ToDto.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Application.Entities.Queries;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Exceptions = Alnerio.Application.Common.Exceptions;

namespace Alnerio.Application.Entities.Commands;

public record UpdateEntityTypeCommand(
    Guid Id,
    string NameAr,
    string NameEn,
    string DefaultState,
    string StatesJson,
    string CustomFieldsJson) : IRequest<EntityTypeDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "entities:manage";
}

public class UpdateEntityTypeCommandHandler : IRequestHandler<UpdateEntityTypeCommand, EntityTypeDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<UpdateEntityTypeCommandHandler> _logger;

    public UpdateEntityTypeCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<UpdateEntityTypeCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<EntityTypeDto> Handle(UpdateEntityTypeCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Updating entity type {EntityTypeId} for tenant {TenantId}", request.Id, _tenant.TenantId);

        // The TenantId condition scopes the lookup, so a type that belongs to another tenant
        // raises NotFoundException instead of being changed.
        var entityType = await _db.EntityTypes
            .FirstOrDefaultAsync(e => e.Id == request.Id && e.TenantId == _tenant.TenantId, ct)
            ?? throw new Exceptions.NotFoundException("EntityType", request.Id);

        entityType.Update(
            request.NameAr,
            request.NameEn,
            request.DefaultState,
            request.StatesJson,
            request.CustomFieldsJson);

        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Entity type {EntityTypeId} updated successfully", request.Id);

        // Mapping runs after SaveChangesAsync, so the DTO reflects the entity as it stood when
        // saved.
        return EntityTypeMapping.ToDto(entityType);
    }
}
