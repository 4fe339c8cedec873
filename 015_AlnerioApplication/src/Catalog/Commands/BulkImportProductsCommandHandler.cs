/*
 * Imports product rows for the current tenant in one pass: each row is checked, gets a category
 * resolved or created, has its sale, scale and timed settings applied, and on success is held in a
 * list that is saved in one call at the end. The same list serves as a uniqueness source, so
 * barcodes and scale codes are checked against earlier rows of this import as well as the tenant's
 * active products in the database. Row failures become error entries rather than exceptions.
 */
using Alnerio.Application.Catalog;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Import;
using Alnerio.Application.Inventory.Commands;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.Commands;

/// <summary>
/// Bulk-creates products. Each row is validated independently and collected as
/// an ImportErrorDto so one bad row never aborts the whole batch. Categories are
/// resolved (or created) by name as rows are processed.
/// </summary>
public class BulkImportProductsCommandHandler : IRequestHandler<BulkImportProductsCommand, ImportResultDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<BulkImportProductsCommandHandler> _logger;

    /// <summary>
    /// Above this count the whole batch is rejected before any row is read or any query runs.
    /// </summary>
    private const int MaxRows = 1000;

    public BulkImportProductsCommandHandler(ICurrentTenantService tenant, ITenantDbContext db,
        ILogger<BulkImportProductsCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    public async Task<ImportResultDto> Handle(BulkImportProductsCommand request, CancellationToken ct)
    {
        var errors = new List<ImportErrorDto>();
        if (request.Rows.Count > MaxRows)
        {
            // Row number 0 marks a batch-level error, since row errors use 1-based numbers.
            errors.Add(new ImportErrorDto(0, "Rows", $"Maximum {MaxRows} rows allowed per import.",
                "IMPORT_TOO_MANY_ROWS", ImportErrorDto.With("max", MaxRows)));
            // Every row counts as failed and none as imported.
            return new ImportResultDto(request.Rows.Count, 0, request.Rows.Count, errors);
        }

        var categories = await _db.Categories.AsNoTracking()
            .Where(c => c.TenantId == _tenant.TenantId && c.IsActive).ToListAsync(ct);
        // Keyed by both English and Arabic names, case-insensitively, so a row may name a category
        // in either language; if two categories share a name, the one read later wins.
        var catCache = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in categories)
        {
            if (!string.IsNullOrWhiteSpace(c.NameEn))
                catCache[c.NameEn] = c.Id;
            if (!string.IsNullOrWhiteSpace(c.NameAr))
                catCache[c.NameAr] = c.Id;
        }

        var userId = _tenant.UserId.ToString();
        var success = new List<Product>();

        for (var i = 0; i < request.Rows.Count; i++)
        {
            var row = request.Rows[i];
            // A row's number in its errors is its 1-based position in the request, so the third
            // row reports as 3.
            var rowNo = i + 1;
            var rowOk = true;

            if (string.IsNullOrWhiteSpace(row.NameAr))
            {
                errors.Add(new ImportErrorDto(rowNo, nameof(row.NameAr), "Arabic name is required.", "IMPORT_NAME_AR_REQUIRED"));
                rowOk = false;
            }
            // A missing price counts as zero and passes.
            if ((row.Price ?? 0) < 0)
            {
                errors.Add(new ImportErrorDto(rowNo, nameof(row.Price), "Price cannot be negative.", "IMPORT_PRICE_NEGATIVE"));
                rowOk = false;
            }
            if (!ImportRules.TryParseSoldBy(row.SoldBy, out var soldBy))
            {
                errors.Add(new ImportErrorDto(rowNo, nameof(row.SoldBy), "Way of selling must be unit, weight or length.", "IMPORT_SOLD_BY_INVALID"));
                rowOk = false;
            }

            // A blank barcode becomes null, which skips the uniqueness check and leaves the
            // product without one.
            var barcode = string.IsNullOrWhiteSpace(row.Barcode) ? null : row.Barcode.Trim();
            // Only rows that passed the earlier checks pay for the database lookup, so a row
            // reports either its name, price and sold-by errors or a single barcode error.
            if (rowOk && barcode is not null)
            {
                // The in-memory check catches two rows of this import sharing a barcode, since
                // neither is in the database yet.
                var barcodeTaken = success.Any(p => p.Barcode == barcode) ||
                    await _db.Products.AsNoTracking().AnyAsync(p =>
                        p.TenantId == _tenant.TenantId && p.IsActive && p.Barcode == barcode, ct);
                if (barcodeTaken)
                {
                    errors.Add(new ImportErrorDto(rowNo, nameof(row.Barcode),
                        $"Barcode {barcode} is already used by another active product.",
                        "IMPORT_BARCODE_TAKEN", ImportErrorDto.With("value", barcode)));
                    rowOk = false;
                }
            }

            // Up to here a row can collect several errors; from here on each failure adds one
            // error and skips the row.
            if (!rowOk) continue;

            Guid? categoryId = null;
            if (!string.IsNullOrWhiteSpace(row.Category))
            {
                var name = row.Category.Trim();
                // A category created by an earlier row is already cached, so a new name repeated
                // across rows, in any letter case, is added only once.
                if (!catCache.TryGetValue(name, out var id))
                {
                    // The trimmed name is passed for both name arguments.
                    var category = Category.Create(_tenant.TenantId, name, name);
                    _db.Categories.Add(category);
                    catCache[name] = category.Id;
                    id = category.Id;
                }
                categoryId = id;
            }

            var product = Product.Create(
                _tenant.TenantId,
                row.NameAr.Trim(),
                (row.NameEn ?? string.Empty).Trim(),
                ProductType.Simple,
                row.Price ?? 0m,
                "EGP",
                categoryId,
                string.IsNullOrWhiteSpace(row.Barcode) ? null : row.Barcode.Trim());
            product.CreatedBy = userId;

            // Only this error code is caught; any other DomainException leaves the handler before
            // SaveChangesAsync, so nothing from the batch is saved.
            try { ProductSaleSettings.Apply(product, soldBy, null, row.QuantityDecimals, null); }
            catch (DomainException ex) when (ex.Code == "QUANTITY_DECIMALS_INVALID")
            {
                errors.Add(new ImportErrorDto(rowNo, nameof(row.QuantityDecimals), ex.Message, "IMPORT_QUANTITY_DECIMALS_INVALID"));
                continue;
            }

            if (!string.IsNullOrWhiteSpace(row.ScaleCode))
            {
                try { product.SetScaleCode(row.ScaleCode); }
                catch (DomainException ex) when (ex.Code == "SCALE_CODE_INVALID")
                {
                    errors.Add(new ImportErrorDto(rowNo, nameof(row.ScaleCode), ex.Message, "IMPORT_SCALE_CODE_INVALID"));
                    continue;
                }
                // The duplicate check uses the code as held by the product after SetScaleCode, not
                // the raw row text.
                var code = product.ScaleCode!;
                var codeTaken = success.Any(p => p.ScaleCode == code) ||
                    await _db.Products.AsNoTracking().AnyAsync(p =>
                        p.TenantId == _tenant.TenantId && p.IsActive && p.ScaleCode == code, ct);
                if (codeTaken)
                {
                    errors.Add(new ImportErrorDto(rowNo, nameof(row.ScaleCode), $"Scale code {code} is already used.",
                        "IMPORT_SCALE_CODE_TAKEN", ImportErrorDto.With("value", code)));
                    continue;
                }
            }

            // Null or zero block minutes leave the product untimed; missing minimum and grace
            // values become 0.
            if (row.TimedBlockMinutes is > 0)
            {
                try { product.SetTimed(row.TimedBlockMinutes.Value, row.TimedMinimumMinutes ?? 0, row.TimedGraceMinutes ?? 0); }
                catch (DomainException ex) when (ex.Code == "TIMED_PRODUCT_INVALID")
                {
                    errors.Add(new ImportErrorDto(rowNo, nameof(row.TimedBlockMinutes), ex.Message, "IMPORT_TIMED_INVALID"));
                    continue;
                }
            }

            success.Add(product);
        }

        // All passing products go in through one AddRange and one SaveChangesAsync; when no row
        // passed, no save is made.
        if (success.Count > 0)
        {
            _db.Products.AddRange(success);
            await _db.SaveChangesAsync(ct);
        }

        _logger.LogInformation("Bulk product import for tenant {TenantId}: {Success} imported, {Errors} errors",
            _tenant.TenantId, success.Count, errors.Count);

        // The third value is errors.Count, which counts error entries, not rows: a row with no
        // Arabic name and a negative price adds two.
        return new ImportResultDto(request.Rows.Count, success.Count, errors.Count, errors);
    }
}
