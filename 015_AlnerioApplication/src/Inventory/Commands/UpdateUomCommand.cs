/*
 * Updates one unit of measurement for the current tenant. The handler loads the unit only within
 * that tenant, refuses a group change, checks a changed name against the tenant's other units in
 * the same group, keeps the base unit's factor pinned, then saves once and returns the stored
 * values as a DTO. The validator holds the field rules the handler relies on: a non-empty Id, name
 * length limits and a factor above zero.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// A null, empty or whitespace GroupName skips the group check, so callers may omit it. A non-blank
/// value must name the unit's current group.
/// </summary>
public record UpdateUomCommand(
    Guid Id,
    string Name,
    string NameAr,
    decimal ConversionFactor,
    string? GroupName = null)
    : IRequest<UomDto>, IRequirePermission, IRequireFeature, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "inventory:manage";
    string IRequireFeature.RequiredFeature => "Inventory";
}

public class UpdateUomCommandHandler : IRequestHandler<UpdateUomCommand, UomDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<UpdateUomCommandHandler> _logger;

    public UpdateUomCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<UpdateUomCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<UomDto> Handle(UpdateUomCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Updating UOM {UomId} for tenant {TenantId}", request.Id, _tenant.TenantId);

        // Filtering by tenant in the same query means an Id that belongs to another tenant ends in
        // NotFoundException, just like an Id that does not exist.
        UnitOfMeasurement? uom = await _db.UnitsOfMeasurement.FirstOrDefaultAsync(
            u => u.Id == request.Id && u.TenantId == _tenant.TenantId, ct);
        if (uom is null)
        {
            throw new NotFoundException(nameof(UnitOfMeasurement), request.Id);
        }

        // The group is fixed. Each unit carries a factor relative to its group's base, so a
        // unit that switched groups would keep a number — and recipes that already use it —
        // with no meaning in the new scale. Refuse rather than silently re-scale recipes.
        if (request.GroupName is not null
            && !string.IsNullOrWhiteSpace(request.GroupName)
            && !UnitGroups.Same(request.GroupName, uom.GroupName))
        {
            throw new DomainException(
                "UOM_GROUP_FIXED",
                $"A unit's group cannot change ('{uom.GroupName}'). Create a new unit in the other group instead.")
            {
                Details = new { CurrentGroup = uom.GroupName }
            };
        }

        // A blank English name falls back to the trimmed Arabic name. For example, Name " " with
        // NameAr " كيلو " stores Name "كيلو". NameAr itself is saved untrimmed.
        string name = string.IsNullOrWhiteSpace(request.Name) ? request.NameAr.Trim() : request.Name.Trim();

        // The uniqueness query runs only when the trimmed name really changes, ignoring case.
        // Renaming "Box" to "box" skips it. The unit's own row is excluded, so keeping its name
        // never counts as a clash.
        if (!string.Equals(name, uom.Name.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            string groupKey = UnitGroups.QueryKey(uom.GroupName);
            string nameKey = name.ToLowerInvariant();
            bool nameTaken = await _db.UnitsOfMeasurement.AnyAsync(
                u => u.TenantId == _tenant.TenantId
                     && u.GroupName.Trim().ToLower() == groupKey
                     && u.Name.Trim().ToLower() == nameKey
                     && u.Id != request.Id, ct);
            if (nameTaken)
            {
                throw new DomainException(
                    "UOM_DUPLICATE_NAME",
                    $"A UOM with name '{name}' already exists in group '{uom.GroupName}'.")
                {
                    Details = new { Name = name, uom.GroupName }
                };
            }
        }

        uom.Name = name;
        uom.NameAr = request.NameAr;
        // The base unit anchors its group's scale: its factor may be saved again as it is or set
        // back to one, never moved to another value; the validator only guarantees it is above zero.
        if (uom.IsBaseUnit && request.ConversionFactor != 1m && request.ConversionFactor != uom.ConversionFactor)
        {
            throw new DomainException(
                "UOM_BASE_FACTOR_FIXED",
                $"The base unit of group '{uom.GroupName}' must keep a conversion factor of 1.")
            {
                Details = new { uom.GroupName, request.ConversionFactor }
            };
        }

        uom.ConversionFactor = request.ConversionFactor;
        // One save writes the name, Arabic name and factor together, after every check has passed.
        await _db.SaveChangesAsync(ct);
        _logger.LogInformation("UOM {UomId} updated", uom.Id);

        return new UomDto(uom.Id, uom.GroupName, uom.Name, uom.NameAr, uom.ConversionFactor, uom.IsBaseUnit);
    }
}

public class UpdateUomCommandValidator : AbstractValidator<UpdateUomCommand>
{
    public UpdateUomCommandValidator()
    {
        RuleFor(x => x.Id).NotEmpty().WithMessage("UOM ID is required.");
        RuleFor(x => x.Name).MaximumLength(50).WithMessage("UOM name must not exceed 50 characters.");
        RuleFor(x => x.NameAr)
            .NotEmpty().WithMessage("Arabic UOM name is required.")
            .MaximumLength(100).WithMessage("Arabic UOM name must not exceed 100 characters.");
        // This rule applies only when Name is blank. In that case NameAr becomes Name, so it must
        // also fit Name's limit of 50 characters.
        RuleFor(x => x.NameAr)
            .MaximumLength(50)
            .When(x => string.IsNullOrWhiteSpace(x.Name))
            .WithMessage("Without an English name, the Arabic UOM name must not exceed 50 characters.");
        // Zero and negative factors are rejected here, so the handler only ever sees a positive
        // value.
        RuleFor(x => x.ConversionFactor)
            .GreaterThan(0)
            .WithMessage("Conversion factor must be greater than zero.");
    }
}
