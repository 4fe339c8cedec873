using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Tenancy;
using Alnerio.Application.Import;
using Alnerio.Application.Inventory.Mapping;
using Alnerio.Application.Inventory.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Enums;
using Microsoft.EntityFrameworkCore;
using Alnerio.Domain.Inventory.Enums;
using Alnerio.Application.Catalog.DTOs;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

public class UpdateProductCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<UpdateProductCommandHandler> logger,
    IAuditOutcome audit,
    ISender sender,
    IImportWriteFailureClassifier failures) : IRequestHandler<UpdateProductCommand, ProductDto>
{
    public async Task<ProductDto> Handle(UpdateProductCommand request, CancellationToken ct)
    {
        var product = await CategoryRequestProjection.LoadProductAsync(db, request.Id, ct, ProductSaleSettings.IncludeSaleSettings);

        product.Update(request.Name, request.Description, request.ImageUrl);
        product.ApplyEdit(request.Sizes, request.Colors, request.MixAndMatch,
            request.ImagesPerVariant, request.RequireImageUpload);
        var reordering = request.Variants != null;
        if (reordering) product.SetVariants(request.Variants);
        if (request.F == true) product.EnableFefo(); else if (request.F == false) product.DisableFefo();
        if (request.A == true) product.EnableFlexibleWorkflow(); else if (request.A == false) product.DisableFlexibleWorkflow();

        // Read once after the edits above, so the recipe checks see the product as edited by this
        // request.
        var linksItem = product.RecipeLinksItem;
        var turnsTimed = product.TurnsTimed;

        async Task ClearRecipesAsync()
        {
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            // Pending product edits are flushed inside the transaction, so they commit or roll
            // back together with the recipe clear.
            await db.SaveChangesAsync(ct);
            // The lock comes before the count, so the audited count matches the lines that
            // ReplaceAsync then removes.
            await ProductRecipeWriter.LockAsync(db, product.Id, ct);
            var recipeLineCount = await db.ProductRecipes.AsNoTracking()
                .CountAsync(r => r.ProductId == product.Id && r.TenantId == tenant.TenantId, ct);
            // The audit gets a before-value only when recipe lines existed; clearing an empty
            // recipe records nothing.
            if (recipeLineCount > 0)
                audit.Before("recipeLines", recipeLineCount);
            await ProductRecipeWriter.ReplaceAsync(db, tenant.TenantId, product.Id,
                [], ct);
            await tx.CommitAsync(ct);
        }

        async Task ValidateRecipesAsync()
        {
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            await db.SaveChangesAsync(ct);
            await ProductRecipeWriter.LockAsync(db, product.Id, ct);
            // Recipe lines clash only with a direct stock link or a timed product; with neither,
            // the lookup is skipped.
            if ((linksItem || turnsTimed) && await db.ProductRecipes.AsNoTracking()
                .AnyAsync(r => r.ProductId == product.Id && r.TenantId == tenant.TenantId, ct))
            {
                // When both apply, the direct-link conflict is the one reported.
                if (linksItem)
                    throw new DomainException("RECIPE_AND_DIRECT_CONFLICT",
                        "Cannot use both recipe and direct inventory link. Clear recipe first.");
                throw new DomainException("TIMED_PRODUCT_INVALID",
                    "A timed product draws no stock — clear its recipe first.")
                { Details = new { field = "recipe" } };
            }
            // The serial-tracking check runs even when the first check passes, before the commit.
            await ProductSaleSettings.EnsureNotSerialAsync(db, product, null, ct);
            await tx.CommitAsync(ct);
        }

        try
        {
            // An empty recipe list clears the recipe, while a null list keeps the lines and only
            // validates them against the edited product.
            if (request.Recipes is { Count: 0 })
                await ClearRecipesAsync();
            else
                await ValidateRecipesAsync();
        }
        catch (DbUpdateConcurrencyException ex)
        {
            // A concurrency failure on save is rethrown as a stale write.
            throw new StaleWriteException(ex);
        }
        catch (RecipeClosureException ex)
        {
            // Recipe closure failures become a conflict-phase domain error; whether it can be
            // retried is left to the failure classifier.
            throw new DomainException("INVENTORY_RECIPE_CONFLICT",
                $"Product {product.Id}: {ex.Message}",
                source: LineSource.Core, originalException: ex)
            { Phase = FaultPhase.Conflict, Retryable = failures.IsRetryable(ex) };
        }

        return new ProductDto
        {
            Id = product.Id,
            Code = product.Code,
            Version = product.Version,
            Name = request.Name.Trim(),
            Description = request.Description,
            CategoryId = product.CategoryId,
            BrandId = product.BrandId,
            ImageUrl = product.ImageUrl,
            HasVariants = product.HasVariants,
            Sizes = request.Sizes is { Length: > 0 } sizes
                ? string.Join(',', sizes.Select(s => s.Trim()).Where(s => s.Length > 0))
                : null,
            Colors = request.Colors is { Length: > 0 } colors
                ? string.Join(',', colors.Select(s => s.Trim()).Where(s => s.Length > 0))
                : null,
            MixAndMatch = request.MixAndMatch,
            ImagesPerVariant = request.ImagesPerVariant,
            RequireImageUpload = request.RequireImageUpload,
            F = product.NeedsFefo,
            A = product.IsFlexible,
            BarcodeManagement = product.BarcodeManagement.ToDomainValue(),
            Links = request.Links
        };
    }
}
