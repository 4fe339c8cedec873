/*
 * Updates the name and field-value JSON of one existing entity instance and returns a summary of
 * it. The command record carries the request and names the permission it needs. The handler finds
 * the instance within the current tenant, applies the change through the entity's own Update
 * method, and saves before building the result. The validator checks only Id and Name;
 * FieldValuesJson has no rule here.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Entities.Commands;

public record UpdateEntityInstanceCommand(Guid Id, string Name, string FieldValuesJson)
    : IRequest<EntityInstanceDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// This is an explicit interface implementation, so the permission string is reachable only
    /// through an IRequirePermission reference, not as a public member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "entities:manage";
}

public class UpdateEntityInstanceCommandHandler : IRequestHandler<UpdateEntityInstanceCommand, EntityInstanceDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<UpdateEntityInstanceCommandHandler> _logger;

    public UpdateEntityInstanceCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<UpdateEntityInstanceCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<EntityInstanceDto> Handle(UpdateEntityInstanceCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Updating entity instance {EntityInstanceId} for tenant {TenantId}", request.Id, _tenant.TenantId);

        // Filtering on TenantId as well as Id means an instance owned by another tenant is
        // reported as not found, just like a missing one.
        var instance = await _db.EntityInstances
            .FirstOrDefaultAsync(e => e.Id == request.Id && e.TenantId == _tenant.TenantId, ct)
            ?? throw new Common.Exceptions.NotFoundException("EntityInstance", request.Id);

        instance.Update(request.Name, request.FieldValuesJson);

        await _db.SaveChangesAsync(ct);

        _logger.LogInformation("Entity instance {EntityInstanceId} updated successfully", request.Id);

        return new EntityInstanceDto(
            instance.Id,
            instance.EntityTypeId,
            instance.Name,
            instance.CurrentState,
            instance.IsActive,
            new Dictionary<string, string>());
    }
}

public class UpdateEntityInstanceCommandValidator : AbstractValidator<UpdateEntityInstanceCommand>
{
    public UpdateEntityInstanceCommandValidator()
    {
        // NotEmpty on a Guid rejects Guid.Empty, so a default Id fails here.
        RuleFor(x => x.Id).NotEmpty().WithMessage("Entity instance ID is required.");
        RuleFor(x => x.Name).NotEmpty().WithMessage("Name is required.")
            .MaximumLength(200).WithMessage("Name must not exceed 200 characters.");
    }
}
