/*
 * Adds a priced option to an existing modifier group of a product. The validator checks ids, names
 * and sort order. The handler then confirms that the group belongs to both the given product and
 * the current tenant, creates and saves the option, and maps the saved entity to a DTO.
 */
using FluentValidation;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Commands;

public record AddModifierOptionCommand(
    Guid ProductId,
    Guid GroupId,
    string NameAr,
    string NameEn,
    decimal PriceAdjustment,
    int SortOrder) : IRequest<ModifierDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// This is an explicit interface implementation, so the permission string is reachable only
    /// through IRequirePermission and is not a public member of the record.
    /// </summary>
    string IRequirePermission.RequiredPermission => "catalog:edit";
}

public class AddModifierOptionCommandValidator : AbstractValidator<AddModifierOptionCommand>
{
    public AddModifierOptionCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty();
        RuleFor(x => x.GroupId).NotEmpty();
        RuleFor(x => x.NameAr).NotEmpty().WithMessage("Arabic option name is required.").MaximumLength(300);
        // Only the English name's length is capped, so it may be empty, unlike the required Arabic
        // name.
        RuleFor(x => x.NameEn).MaximumLength(300);
        RuleFor(x => x.SortOrder).GreaterThanOrEqualTo(0);
    }
}

public class AddModifierOptionCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db)
    : IRequestHandler<AddModifierOptionCommand, ModifierDto>
{
    public async Task<ModifierDto> Handle(AddModifierOptionCommand request, CancellationToken ct)
    {
        // The query matches on product and tenant as well as group id, so a group id that belongs
        // to another product or tenant is reported as not found.
        var groupExists = await db.ProductModifierGroups
            .AsNoTracking()
            .AnyAsync(g => g.Id == request.GroupId
                        && g.ProductId == request.ProductId
                        && g.TenantId == tenant.TenantId, ct);

        if (!groupExists)
            throw new NotFoundException("ModifierGroup", request.GroupId);

        var option = ProductModifierEntity.Create(
            request.GroupId,
            request.NameAr,
            request.NameEn,
            request.PriceAdjustment,
            true,
            request.SortOrder,
            null);

        db.ProductModifiers.Add(option);
        await db.SaveChangesAsync(ct);

        // The DTO is built from the entity after the save, so every field reflects the created
        // option rather than the raw request.
        return new ModifierDto(
            option.Id,
            option.NameAr,
            option.NameEn,
            option.PriceAdjustment,
            option.IsActive,
            option.SortOrder
        );
    }
}
