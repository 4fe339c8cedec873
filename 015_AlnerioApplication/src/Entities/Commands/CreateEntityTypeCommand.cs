/*
 * Defines a request that creates a new entity type for the current tenant, the handler that
 * carries it out, and the validation rules for it. The request carries a required permission
 * through its interface and is marked auditable. The handler takes the tenant id from the tenant
 * service, builds the aggregate through its domain factory, saves it, and returns it as a DTO. The
 * validator checks only the Arabic name and the default state.
 */
using FluentValidation;
using Alnerio.Mediation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Application.Entities.Queries;
using Alnerio.Domain.Entities.Aggregates;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Entities.Commands;

public record CreateEntityTypeCommand(
    string NameAr,
    string NameEn,
    string DefaultState) : IRequest<EntityTypeDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Explicit interface implementation, so the permission string is readable only through
    /// IRequirePermission and not as a member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "entities:manage";
}

public class CreateEntityTypeCommandHandler : IRequestHandler<CreateEntityTypeCommand, EntityTypeDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CreateEntityTypeCommandHandler> _logger;

    public CreateEntityTypeCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<CreateEntityTypeCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<EntityTypeDto> Handle(CreateEntityTypeCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Creating entity type {NameAr}/{NameEn} for tenant {TenantId}",
            request.NameAr, request.NameEn, _tenant.TenantId);

        // The tenant id comes from the tenant service rather than the request, so a caller cannot
        // create types under another tenant.
        var entityType = EntityType.Create(
            _tenant.TenantId, request.NameAr, request.NameEn, request.DefaultState, null);

        _db.EntityTypes.Add(entityType);
        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Entity type {EntityTypeId} created successfully", entityType.Id);
        return EntityTypeMapping.ToDto(entityType);
    }
}

public class CreateEntityTypeCommandValidator : AbstractValidator<CreateEntityTypeCommand>
{
    public CreateEntityTypeCommandValidator()
    {
        // A one-character name such as "a" passes NotEmpty but fails the two-character minimum.
        RuleFor(x => x.NameAr).NotEmpty().WithMessage("Arabic entity type name is required.").MinimumLength(2).WithMessage("Arabic entity type name must be at least 2 characters.");
        RuleFor(x => x.DefaultState).NotEmpty().WithMessage("Default state is required.");
    }
}
