/*
 * Creates a new entity instance for the current tenant. The command declares that it needs the
 * "entities:manage" permission and marks itself as auditable. The validator rejects an empty type
 * id or name. The handler checks that the entity type exists for this tenant. It then builds the
 * instance in that type's default state, saves it and returns it as a DTO.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using FluentValidation;

namespace Alnerio.Application.Entities.Commands;

/// <summary>
/// Command to create a new entity instance.
/// </summary>
public record CreateEntityInstanceCommand(
    Guid EntityTypeId,
    string Name
) : IRequest<EntityInstanceDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// This is an explicit interface implementation, so the permission string is reachable only
    /// through IRequirePermission and not as a public member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "entities:manage";
}

public class CreateEntityInstanceCommandHandler : IRequestHandler<CreateEntityInstanceCommand, EntityInstanceDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CreateEntityInstanceCommandHandler> _logger;

    public CreateEntityInstanceCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, ILogger<CreateEntityInstanceCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// If the type is missing or owned by another tenant, NotFoundException is thrown before
    /// anything is added to the context, so nothing is written.
    /// </summary>
    public async Task<EntityInstanceDto> Handle(CreateEntityInstanceCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Creating entity instance {Name} of type {EntityTypeId} for tenant {TenantId}",
            request.Name, request.EntityTypeId, _tenant.TenantId);

        // Validate that entity type exists and belongs to tenant
        var entityType = await _db.EntityTypes
            .AsNoTracking()
            .FirstOrDefaultAsync(e => e.Id == request.EntityTypeId && e.TenantId == _tenant.TenantId, ct) 
            ?? throw new NotFoundException(nameof(EntityType), request.EntityTypeId);

        // CurrentState is set from EntityType's DefaultState
        var entity = EntityInstance.Create(
            tenantId: _tenant.TenantId,
            entityTypeId: request.EntityTypeId,
            name: request.Name,
            initialState: entityType.DefaultState);

        // The instance is only staged by Add. It reaches the database when SaveChangesAsync
        // completes, and a failing save propagates without the success log.
        _db.EntityInstances.Add(entity);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Entity instance {EntityInstanceId} created successfully", entity.Id);

        // As with state changes, the DTO gets an empty attribute dictionary.
        return new EntityInstanceDto(
            entity.Id,
            entity.EntityTypeId,
            entity.Name,
            entity.CurrentState,
            entity.IsActive,
            new Dictionary<string, string>());
    }
}

public class CreateEntityInstanceCommandValidator : AbstractValidator<CreateEntityInstanceCommand>
{
    public CreateEntityInstanceCommandValidator()
    {
        // For a Guid, NotEmpty rejects Guid.Empty. For a string, it rejects null, an empty string
        // or whitespace only.
        RuleFor(x => x.EntityTypeId)
            .NotEmpty().WithMessage("Entity type is required.");

        RuleFor(x => x.Name)
            .NotEmpty().WithMessage("Entity name is required.");
    }
}
