/*
 * Updates one product variant's names, price, barcode and sort order. The record carries the new
 * values and requires the catalog:edit permission. The validator bounds their lengths and ranges.
 * The handler then loads the variant within the current tenant and product, overwrites every field
 * and saves.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Commands;

public record UpdateProductVariantCommand(
    Guid ProductId,
    Guid VariantId,
    string NameAr,
    string? NameEn,
    decimal Price,
    string? Barcode,
    int SortOrder) : IRequest, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "catalog:edit";
}

public class UpdateProductVariantCommandValidator : AbstractValidator<UpdateProductVariantCommand>
{
    public UpdateProductVariantCommandValidator()
    {
        RuleFor(x => x.ProductId).NotEmpty();
        RuleFor(x => x.VariantId).NotEmpty();
        // Both names are capped at 300 characters, but only NameAr must be non-empty, so a null
        // NameEn passes validation.
        RuleFor(x => x.NameAr).NotEmpty().WithMessage("Arabic variant name is required.").MaximumLength(300);
        RuleFor(x => x.NameEn).MaximumLength(300);
        RuleFor(x => x.Price).GreaterThanOrEqualTo(0);
        RuleFor(x => x.Barcode).MaximumLength(100);
        RuleFor(x => x.SortOrder).GreaterThanOrEqualTo(0);
    }
}

public class UpdateProductVariantCommandHandler : IRequestHandler<UpdateProductVariantCommand>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public UpdateProductVariantCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<Unit> Handle(UpdateProductVariantCommand request, CancellationToken ct)
    {
        // The query matches tenant and product as well as variant id, so a variant belonging to
        // another product or tenant raises NotFoundException instead of being edited.
        var variant = await _db.ProductVariants
            .FirstOrDefaultAsync(
                v => v.Id == request.VariantId
                && v.ProductId == request.ProductId
                && v.TenantId == _tenant.TenantId,
                ct)
            ?? throw new NotFoundException("ProductVariant", request.VariantId);

        // Every field is replaced rather than merged, so a null NameEn or Barcode in the request
        // clears the stored value.
        variant.NameAr = request.NameAr;
        variant.NameEn = request.NameEn;
        variant.Price = request.Price;
        variant.Barcode = request.Barcode;
        variant.SortOrder = request.SortOrder;

        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
