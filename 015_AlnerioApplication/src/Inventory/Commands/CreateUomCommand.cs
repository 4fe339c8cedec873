/*
 * Adds a unit of measurement for the current tenant. The validator checks the group, names,
 * lengths and factor. The handler picks the name to store and rejects a case-insensitive duplicate
 * within the same tenant and group. It then saves the new row and returns it as a UomDto. The
 * permission and feature strings are exposed only through explicit interface members on the
 * record.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;

namespace Alnerio.Application.Inventory.Commands;

// Creates one UOM within a group. The English name, when supplied, is stored as the name; when it's
// blank the Arabic name is stored in that field instead. Group/name uniqueness is scoped to the
// tenant. Requires the inventory:manage permission and the Inventory feature.
public record CreateUomCommand(
    string GroupName, string Name, string NameAr, decimal ConversionFactor, bool IsBaseUnit)
    : IRequest<UomDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "inventory:manage";
    string IRequireFeature.RequiredFeature => "Inventory";
}

public class CreateUomCommandHandler : IRequestHandler<CreateUomCommand, UomDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<CreateUomCommandHandler> _logger;

    public CreateUomCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<CreateUomCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<UomDto> Handle(CreateUomCommand request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Creating UOM {Name} for tenant {TenantId}", request.Name, _tenant.TenantId);

        // The English name wins when present; otherwise the Arabic name is stored into the Name field.
        var name = string.IsNullOrWhiteSpace(request.Name) ? request.NameAr.Trim() : request.Name.Trim();

        var groupKey = UnitGroups.QueryKey(request.GroupName);
        // The stored Name is trimmed and lowercased inside the query, so request " Box " gives
        // nameKey "box" and matches an existing "BOX".
        var nameKey = name.ToLowerInvariant();
        var exists = await _db.UnitsOfMeasurement
            .AnyAsync(
                u => u.TenantId == _tenant.TenantId
                     && u.GroupName.Trim().ToLower() == groupKey
                     && u.Name.Trim().ToLower() == nameKey,
                ct);
        // On a duplicate nothing is added or saved. The exception carries the code
        // UOM_DUPLICATE_NAME and the name and group in Details.
        if (exists)
        {
            throw new DomainException("UOM_DUPLICATE_NAME", $"A UOM with name '{name}' already exists in group '{request.GroupName}'.")
            {
                Details = new { Name = name, GroupName = request.GroupName }
            };
        }

        // Only name is trimmed. GroupName and NameAr are stored exactly as the request sent them.
        var uom = new UnitOfMeasurement
        {
            Id = Guid.NewGuid(),
            TenantId = _tenant.TenantId,
            GroupName = request.GroupName,
            Name = name,
            NameAr = request.NameAr,
            ConversionFactor = request.ConversionFactor,
            IsBaseUnit = request.IsBaseUnit,
            CreatedAt = DateTime.UtcNow
        };

        _db.UnitsOfMeasurement.Add(uom);
        // Add only stages the entity. The row, and uom.Id in the log and DTO, exist in the
        // database only after this save succeeds.
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("UOM {UomId} created", uom.Id);

        return new UomDto(uom.Id, uom.GroupName, uom.Name, uom.NameAr, uom.ConversionFactor, uom.IsBaseUnit);
    }
}

public class CreateUomCommandValidator : AbstractValidator<CreateUomCommand>
{
    public CreateUomCommandValidator()
    {
        RuleFor(x => x.GroupName).NotEmpty().WithMessage("Group name is required.");
        // Name is optional, so only its length is limited. A blank Name makes the handler store
        // NameAr in its place.
        RuleFor(x => x.Name).MaximumLength(50).WithMessage("UOM name must not exceed 50 characters.");
        RuleFor(x => x.NameAr).NotEmpty().WithMessage("Arabic UOM name is required.")
            .MaximumLength(100).WithMessage("Arabic UOM name must not exceed 100 characters.");
        // The Arabic name becomes the stored Name when Name is blank, so it must fit Name's
        // 50-character limit. An 80-character Arabic name passes with Name "kg" but fails with a
        // blank Name.
        RuleFor(x => x.NameAr).MaximumLength(50)
            .When(x => string.IsNullOrWhiteSpace(x.Name))
            .WithMessage("Without an English name, the Arabic UOM name must not exceed 50 characters.");
        // A zero or negative factor is rejected.
        RuleFor(x => x.ConversionFactor).GreaterThan(0).WithMessage("Conversion factor must be greater than zero.");
    }
}
