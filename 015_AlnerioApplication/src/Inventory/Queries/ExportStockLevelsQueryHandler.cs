/*
 * Builds a CSV of stock balances for the current tenant, optionally narrowed to one branch and one
 * store. Handle loads the matching balances, then batch-loads the items, base units and branch
 * names they reference into dictionaries keyed by id. Store names are loaded only when the tenant
 * uses stores. Each balance becomes one row, and the header and row layouts switch on the same
 * store flag so their columns line up. The file name is stamped from the business calendar's
 * current day.
 */
using Alnerio.Application.Common.Export;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Export;
using Alnerio.Application.Inventory.Services;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries;

public class ExportStockLevelsQueryHandler : IRequestHandler<ExportStockLevelsQuery, ExportStockLevelsDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IBusinessCalendarProvider _calendar;
    private readonly ILogger<ExportStockLevelsQueryHandler> _logger;

    public ExportStockLevelsQueryHandler(
        ICurrentTenantService tenant,
        ITenantDbContext db,
        IBusinessCalendarProvider calendar,
        ILogger<ExportStockLevelsQueryHandler> logger)
    {
        _tenant   = tenant;
        _db       = db;
        _calendar = calendar;
        _logger   = logger;
    }

    public async Task<ExportStockLevelsDto> Handle(ExportStockLevelsQuery request, CancellationToken ct)
    {
        _logger.LogInformation(
            "Exporting stock levels CSV. BranchId={BranchId}, StoreId={StoreId}",
            request.BranchId, request.StoreId);

        // The tenant filter always applies. The branch and store filters are added only when
        // supplied, so a null value means all branches or all stores.
        var q = _db.BranchStocks.AsNoTracking()
            .Where(bs => bs.TenantId == _tenant.TenantId);
        if (request.BranchId != null) q = q.Where(bs => bs.BranchId == request.BranchId.Value);
        if (request.StoreId  != null) q = q.Where(bs => bs.StoreId  == request.StoreId.Value);

        // Balances are loaded into memory here so that the following lookups can collect their ids
        // locally.
        var balances = await q.ToListAsync(ct);

        // Distinct ids keep the Contains lists short. If there are no balances, every lookup is
        // empty and no rows are produced.
        var itemIds = balances.Select(s => s.InventoryItemId).Distinct().ToList();
        var items = await _db.InventoryItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, ct);

        // Units come from the loaded items, so a balance whose item was not found adds no unit id.
        var uomIds = items.Values.Select(i => i.BaseUomId).Distinct().ToList();
        var uoms = await _db.UnitsOfMeasurement.AsNoTracking()
            .Where(u => uomIds.Contains(u.Id))
            .ToDictionaryAsync(u => u.Id, u => u.Name, ct);

        var branchIds = balances.Select(s => s.BranchId).Distinct().ToList();
        var branches = await _db.Branches.AsNoTracking()
            .Where(b => branchIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        // Store column appears only when the tenant uses stores
        var isMulti = await StoreDirectory.TenantHasStoresAsync(_db, _tenant.TenantId, ct);
        // Stays empty for tenants without stores, so the store column and its lookup are skipped.
        var stores = new Dictionary<Guid, string>();
        if (isMulti)
        {
            var storeIds = balances.Select(s => s.StoreId).Distinct().ToList();
            stores = await _db.Stores.AsNoTracking()
                .Where(s => storeIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Name, ct);
        }

        // The two headers differ only by the Store column. Their order must match the cells
        // assembled below.
        var header = isMulti
            ? "SKU,Name (AR),Name (EN),Branch,Store,Current Stock,Unit Cost,Stock Value,UOM,Reorder Point,Min Stock,Max Stock,Status"
            : "SKU,Name (AR),Name (EN),Branch,Current Stock,Unit Cost,Stock Value,UOM,Reorder Point,Min Stock,Max Stock,Status";
        var rows = new List<string>();

        // Rows are ordered by item, then by store, so repeated exports list rows in the same
        // order.
        foreach (var s in balances.OrderBy(s => s.InventoryItemId).ThenBy(s => s.StoreId))
        {
            // A balance whose item is not found is dropped, so there can be fewer rows than
            // balances.
            if (!items.TryGetValue(s.InventoryItemId, out var item)) continue;
            var sku = CsvExport.Escape(item.SKU ?? string.Empty);
            var ar  = CsvExport.Escape(item.NameAr);
            var en  = CsvExport.Escape(item.NameEn);
            // A missing branch name becomes an empty cell instead of raising an error.
            branches.TryGetValue(s.BranchId, out var branchName);
            var branch    = CsvExport.Escape(branchName ?? string.Empty);
            var qty       = s.CurrentStock;
            var cost      = s.CostPrice;
            // Stock Value = Qty × Cost; decimal round AwayFromZero to 4dp.
            var stockValue = decimal.Round(qty * cost, 4, MidpointRounding.AwayFromZero);
            uoms.TryGetValue(item.BaseUomId, out var uomName);
            var uom = CsvExport.Escape(uomName ?? string.Empty);
            var reorder = s.ReorderPoint;
            var min     = s.MinStockLevel;
            var max     = s.MaxStockLevel;
            // Status depends only on quantity and reorder point. The min and max levels are
            // exported but not consulted.
            var status  = StockStatus.Of(qty, reorder);
            var cols = new List<string>(4) { sku, ar, en, branch };
            if (isMulti)
            {
                stores.TryGetValue(s.StoreId, out var storeName);
                cols.Add(CsvExport.Escape(storeName ?? string.Empty));
            }
            cols.AddRange(new[]
            {
                ExportFormat.Num(qty),
                ExportFormat.Money(cost),
                ExportFormat.Money(stockValue),
                uom,
                ExportFormat.Num(reorder),
                ExportFormat.Num(min),
                ExportFormat.Num(max),
                status,
            });
            // Only the text cells were escaped. Numeric and status cells are joined as formatted.
            rows.Add(string.Join(',', cols));
        }

        var csv     = CsvExport.Build(header, rows);
        var today   = await _calendar.GetAsync(ct);
        var timeStr = $"stock-levels-{today.TodayStamp()}.csv";

        // The count is of loaded balances, including any dropped for a missing item.
        _logger.LogInformation("Stock levels CSV exported: {RowCount} rows", balances.Count);

        return new ExportStockLevelsDto(csv, timeStr);
    }
}
