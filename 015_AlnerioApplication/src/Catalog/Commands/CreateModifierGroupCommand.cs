/*
 * Defines a request to add a modifier group to an existing product, a validator for its fields,
 * and a handler that stores the group. The handler first checks that the product exists under the
 * current tenant, then builds the group through the domain factory, saves it, and maps the saved
 * entity into a DTO.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Commands;

public record CreateModifierGroupCommand(
    Guid ProductId,
    string NameAr,
    string NameEn,
    bool IsRequired,
    bool AllowMultiple,
    int MinSelections,
    int MaxSelections,
    int SortOrder) : IRequest<ModifierGroupDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// The permission string can be read only through the IRequirePermission interface, because it
    /// is implemented explicitly.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:edit";
}

public class CreateModifierGroupCommandValidator : AbstractValidator<CreateModifierGroupCommand>
{
    public CreateModifierGroupCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty();
        RuleFor(x => x.NameAr).NotEmpty().WithMessage("Arabic group name is required.").MaximumLength(300);
        RuleFor(x => x.NameEn).MaximumLength(300);
        RuleFor(x => x.MinSelections).GreaterThanOrEqualTo(0);
        // A Max of 0 passes whatever Min is; any other Max must be at least Min. So Min 2 with Max
        // 1 fails with MAX_SELECTIONS_BELOW_MIN, while Min 2 with Max 0 or Max 3 passes.
        RuleFor(x => x.MaxSelections)
            .GreaterThanOrEqualTo(0)
            .Must((cmd, max) => max == 0 || max >= cmd.MinSelections)
            .WithMessage("Max selections must be 0 (no limit) or >= min selections.")
            .WithErrorCode("MAX_SELECTIONS_BELOW_MIN");
        RuleFor(x => x.SortOrder).GreaterThanOrEqualTo(0);
    }
}

public class CreateModifierGroupCommandHandler
    : IRequestHandler<CreateModifierGroupCommand, ModifierGroupDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public CreateModifierGroupCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db)
    {
        _tenant = tenant;
        _db     = db;
    }

    public async Task<ModifierGroupDto> Handle(
        CreateModifierGroupCommand request,
        CancellationToken ct)
    {
        // Verify the product belongs to this tenant
        var productExists = await _db.Products
            .AsNoTracking()
            .AnyAsync(p => p.Id == request.ProductId
                        && p.TenantId == _tenant.TenantId, ct);

        // The query matches on both the id and the tenant, so a product that belongs to another
        // tenant gets the same NotFoundException as one that does not exist.
        if (!productExists)
            throw new NotFoundException(nameof(Product), request.ProductId);

        var group = ProductModifierGroup.Create(
            request.ProductId,
            request.NameAr,
            request.NameEn,
            request.IsRequired,
            request.AllowMultiple,
            request.MinSelections,
            request.MaxSelections,
            request.SortOrder);

        _db.ProductModifierGroups.Add(group);
        await _db.SaveChangesAsync(ct);

        // A newly created group has no modifiers, so the DTO gets an empty list. Its other values
        // are read from the entity returned by Create, not from the request.
        return new ModifierGroupDto(
            group.Id, group.NameAr, group.NameEn,
            group.IsRequired, group.AllowMultiple,
            group.MinSelections, group.MaxSelections,
            group.SortOrder, new List<ModifierDto>());
    }
}
