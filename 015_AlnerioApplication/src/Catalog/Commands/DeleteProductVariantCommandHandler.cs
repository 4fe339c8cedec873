using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Pricing;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Commands;

/// <summary>
/// Deletes a product variant and its associated price list entries.
/// The variant must exist and be owned by the given product and tenant.
/// </summary>
public class DeleteProductVariantCommandHandler : IRequestHandler<DeleteProductVariantCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public DeleteProductVariantCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<Unit> Handle(DeleteProductVariantCommand request, CancellationToken ct)
    {
        // Matching on product and tenant as well as id means a variant of another product or
        // tenant is reported as not found, never deleted.
        var variant = await _db.ProductVariants
            .FirstOrDefaultAsync(v =>
                v.Id == request.VariantId &&
                v.ProductId == request.ProductId &&
                v.TenantId == _tenant.TenantId, ct)
            ?? throw new NotFoundException("ProductVariant", request.VariantId);

        // Cascade: remove all price list entries referencing this variant
        _db.ProductVariants.Remove(variant);

        // Related entries are loaded and removed in the same unit of work, so one SaveChangesAsync
        // call deletes the variant and its entries together.
        var priceListEntries = _db.PriceListEntries;
        var relatedEntries = await priceListEntries
            .Where(e => e.VariantId == variant.Id)
            .ToListAsync(ct);
        priceListEntries.RemoveRange(relatedEntries);

        // Nothing is removed in the database until this call; a cancellation before it leaves all
        // rows in place.
        await _db.SaveChangesAsync(ct);
        return Unit.Value;
    }
}
