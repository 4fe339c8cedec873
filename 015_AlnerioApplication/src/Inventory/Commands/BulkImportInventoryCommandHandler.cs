using Microsoft.EntityFrameworkCore;
using Alnerio.Application.Common.Interfaces;
using Microsoft.Extensions.Logging;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Alnerio.Application.Import;
using Alnerio.Application.Inventory.Stores;
using StoreRef = Alnerio.Domain.Inventory.StoreRef;

namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// Handles one bulk inventory import for the current tenant. Valid rows are saved, and invalid rows
/// are reported without blocking the others.
/// </summary>
public class BulkImportInventoryCommandHandler
    : IRequestHandler<BulkImportInventoryCommand, ImportResultDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly ILogger<BulkImportInventoryCommandHandler> _logger;
    // Inventory import column 'uomName' defaults to the singleton 'pcs' UOM when
    // the cell is blank. Applied per row before the UOM-existence check so the
    // error path sees the resolved name, not the empty source value.
    internal const string DefaultUomName = "pcs";

    public BulkImportInventoryCommandHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        ILogger<BulkImportInventoryCommandHandler> logger)
    {
        _tenant = tenant;
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Row numbers in errors are 1-based. Row 0 is used only for the batch-wide row-limit error.
    /// </summary>
    public async Task<ImportResultDto> Handle(
        BulkImportInventoryCommand request,
        CancellationToken ct)
    {
        _logger.LogInformation("Bulk importing {Count} inventory items for tenant {TenantId}",
            request.Rows.Count, _tenant.TenantId);

        var errors = new List<ImportErrorDto>();

        // Checked before any reference data is loaded. Over 1000 rows rejects the whole batch, so
        // nothing is saved and every row counts as failed.
        if (request.Rows.Count > 1000)
        {
            errors.Add(new ImportErrorDto(
                Row: 0,
                Field: "Rows",
                Error: "Maximum 1000 rows allowed per import.",
                Code: Alnerio.Domain.Common.ErrorCodes.IMPORT_TOO_MANY_ROWS,
                Values: ImportErrorDto.With("max", 1000)));
            // Total, successful and failed: for 1200 rows this returns 1200, 0, 1200.
            return new ImportResultDto(request.Rows.Count, 0, request.Rows.Count, errors);
        }

        // Pre-load reference data for FK validation
        var uoms = await _db.UnitsOfMeasurement
            .AsNoTracking()
            .Where(u => u.TenantId == _tenant.TenantId)
            .ToListAsync(ct);
        // UOM name resolution is case-insensitive but exact, after trim. Order is deterministic:
        // English name wins over Arabic-only, ensuring "pcs" (EN) beats a pure-Arabic UOM
        // that happens to share letters. No glyph folding — Arabic operator variants
        // (ي, ك, ى, ه, ة) would map to the canonical form if folding existed; we avoid that
        // surprise by leaving Arabic input strings exactly as the operator wrote them.
        var uomLookup = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first entry for a key. Because all English names are added before any
        // Arabic name, an Arabic name matching another unit's English name never replaces it.
        foreach (var u in uoms)
            uomLookup.TryAdd(u.Name.Trim(), u.Id);
        foreach (var u in uoms)
            if (!string.IsNullOrWhiteSpace(u.NameAr))
                uomLookup.TryAdd(u.NameAr.Trim(), u.Id);

        // Seed every newly-created inventory item into the tenant's selling stores.
        // Items with no BranchStock rows couldn't be issued/received anywhere.
        var sellingStores = (await _db.Stores.AsNoTracking()
            .Where(s => s.TenantId == _tenant.TenantId && s.IsSellingStore && s.IsActive)
            .Join(_db.Branches.AsNoTracking().Where(b => b.IsActive),
                s => s.BranchId,
                b => b.Id,
                (s, _) => s)
            .ToListAsync(ct))
            .Select(StoreDirectory.RefOf)
            .ToList();

        // Compared case-insensitively, so "abc-1" in the file collides with a stored "ABC-1".
        var existingSkus = (await _db.InventoryItems
            .AsNoTracking()
            .Where(i => i.TenantId == _tenant.TenantId && i.SKU != null)
            .Select(i => i.SKU!)
            .ToListAsync(ct))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Track SKUs within the batch: duplicate SKU rows must fail the duplicate row
        // only, not the whole batch.
        var seenInBatch = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var createdItems = new List<InventoryItem>();

        for (int i = 0; i < request.Rows.Count; i++)
        {
            var row = request.Rows[i];
            // Shifts the zero-based index so the first data row reports as 1, keeping 0 free for
            // batch-level errors.
            int rowNum = i + 1;

            // 1. NameAr required
            var rowHasError = false;
            // Every check below runs even after an earlier one fails, so one row can report
            // several column errors in a single pass.
            if (string.IsNullOrWhiteSpace(row.NameAr))
            {
                errors.Add(new ImportErrorDto(rowNum, "NameAr",
                    "Arabic name is required.",
                    Alnerio.Domain.Common.ErrorCodes.IMPORT_NAME_AR_REQUIRED));
                rowHasError = true;
            }

            // 2. ItemType must be one of the allowed values; casing is normalized to the canonical
            // form before persistence — otherwise a later equality query expecting EXACTLY "Stocked"
            // would silently miss rows written as "stocked" or "STOCKED".
            if (!ImportRules.ItemTypes.Contains(row.ItemType))
            {
                errors.Add(new ImportErrorDto(rowNum, "ItemType",
                    $"Invalid item type '{row.ItemType}'. Must be one of: Stocked, NonStocked, Service.",
                    Alnerio.Domain.Common.ErrorCodes.IMPORT_ITEM_TYPE_INVALID,
                    ImportErrorDto.With("value", row.ItemType)));
                rowHasError = true;
            }

            // 3. TrackingMode
            if (!ImportRules.TrackingModes.Contains(row.TrackingMode))
            {
                errors.Add(new ImportErrorDto(rowNum, "TrackingMode",
                    $"Invalid tracking mode '{row.TrackingMode}'. Must be one of: Basic, Batch, Serial.",
                    Alnerio.Domain.Common.ErrorCodes.IMPORT_TRACKING_MODE_INVALID,
                    ImportErrorDto.With("value", row.TrackingMode)));
                rowHasError = true;
            }

            // 4. CostingMethod
            if (!ImportRules.CostingMethods.Contains(row.CostingMethod))
            {
                errors.Add(new ImportErrorDto(rowNum, "CostingMethod",
                    $"Invalid costing method '{row.CostingMethod}'. Must be one of: WeightedAverage, FIFO, FEFO.",
                    Alnerio.Domain.Common.ErrorCodes.IMPORT_COSTING_METHOD_INVALID,
                    ImportErrorDto.With("value", row.CostingMethod)));
                rowHasError = true;
            }

            // 5. UomName — resolve to UOM id. Blank → default 'pcs'.
            Guid uomId = Guid.Empty;
            var resolvedUomName = string.IsNullOrWhiteSpace(row.UomName) ? DefaultUomName : row.UomName.Trim();
            // On a miss uomId stays Guid.Empty, but the row is skipped and that value is never
            // used.
            if (!uomLookup.TryGetValue(resolvedUomName, out uomId))
            {
                errors.Add(new ImportErrorDto(rowNum, "UomName",
                    $"Unit of measurement '{resolvedUomName}' not found.",
                    Alnerio.Domain.Common.ErrorCodes.IMPORT_UOM_NOT_FOUND,
                    ImportErrorDto.With("value", resolvedUomName)));
                rowHasError = true;
            }

            // 6. SKU uniqueness
            if (!string.IsNullOrWhiteSpace(row.SKU))
            {
                // The stored-SKU check runs first, and such a SKU is never added to seenInBatch.
                // So repeated rows that all clash with a stored SKU each report "already exists"
                // rather than "duplicate".
                if (existingSkus.Contains(row.SKU))
                {
                    errors.Add(new ImportErrorDto(rowNum, "SKU",
                        $"SKU '{row.SKU}' already exists.",
                        Alnerio.Domain.Common.ErrorCodes.IMPORT_SKU_EXISTS,
                        ImportErrorDto.With("value", row.SKU)));
                    rowHasError = true;
                }
                else if (!seenInBatch.Add(row.SKU))
                {
                    // HashSet.Add returns false if the SKU was already in the set → duplicate in this batch
                    errors.Add(new ImportErrorDto(rowNum, "SKU",
                        $"Duplicate SKU '{row.SKU}' within import batch.",
                        Alnerio.Domain.Common.ErrorCodes.IMPORT_SKU_DUPLICATE_IN_FILE,
                        ImportErrorDto.With("value", row.SKU)));
                    rowHasError = true;
                }
            }

            // Rows with any error create nothing, so partial items are never persisted.
            if (rowHasError) continue;

            // All validations passed — create item. Apply canonical-case for type-safe enum inputs
            // so the persisted column holds exactly the enum name, regardless of what the caller sent.
            var item = InventoryItem.Create(
                _tenant.TenantId,
                row.SKU,
                row.NameAr,
                row.NameEn,
                ImportRules.Canonical(ImportRules.ItemTypes,    row.ItemType),
                ImportRules.Canonical(ImportRules.TrackingModes, row.TrackingMode),
                uomId,
                ImportRules.Canonical(ImportRules.CostingMethods, row.CostingMethod));

            // If the operator left SKU blank, generate a stable INV- prefixed SKU now and persist it.
            if (item.SKU is null)
                item.SKU = "INV-" + item.Id.ToString("N")[..8].ToUpperInvariant();

            // Barcode is copied as given, with no validation in this handler.
            item.Barcode = row.Barcode;

            createdItems.Add(item);
        }

        // Skipped when no row passed, so an all-invalid batch makes no database write.
        if (createdItems.Count > 0)
        {
            // Items and their stock rows are queued together and saved in one SaveChangesAsync
            // call, so they are persisted in the same call. With no selling stores, items are
            // still created but get no stock rows.
            _db.InventoryItems.AddRange(createdItems);
            // Seed one zero-quantity BranchStock per (item × selling store).
            _db.BranchStocks.AddRange(createdItems.SelectMany(item => sellingStores.Select(store =>
                BranchStock.Create(_tenant.TenantId, store, item.Id, 0m, 0m))));
            // Stock rows reference item.Id, which is already set on the created items before
            // saving.
            await _db.SaveChangesAsync(ct);
        }

        var successful = createdItems.Count;
        // Counts rows, not errors. Of 10 rows where 3 fail with 5 errors between them, successful
        // is 7 and failed is 3.
        var failed = request.Rows.Count - successful;

        _logger.LogInformation("Bulk import complete: {Success} succeeded, {Errors} failed out of {Total}",
            successful, failed, request.Rows.Count);

        // The errors list can hold more entries than failed, because one row may contribute
        // several.
        return new ImportResultDto(request.Rows.Count, successful, failed, errors);
    }
}
