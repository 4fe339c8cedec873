using Alnerio.Application.Common.Export;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Time;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Export;

/// <summary>
/// Exports the tenant's stock movements as CSV, optionally restricted to
/// <c>CreatedAt</c> bounds (inclusive, calendar days or raw UTC) and one store.
///
/// <para>Read-only: no UoW, no audit (an export is not a mutation, §29.4), no
/// domain events (§10.8), and no lifecycle state, so it works at any
/// <c>FoundationState</c> — health and removal included, per the pilot scope.
/// The bound carries Kingdom Time (§18.4): a calendar day is Asia/Riyadh
/// end-to-end; a raw UTC instant passes through instant-for-instant and gets an
/// unambiguous <c>Z</c> offset.</para>
///
/// <para>Movements are immutable and append-only, so they are read straight
/// off the tenant-scoped, <c>NoTracking</c> query rather than materialised into
/// an aggregate graph. The full set is collected before building the document (§18.3):
/// writing rows straight onto the response would commit to a successful 200 (and a
/// filename) before any error — a dependency outage, a cancelled request — could
/// surface, stranding the client with a malformed download.</para>
///
/// <para>Each row carries its ITEM by name (a <c>StockMovement</c> stores only
/// the item id), so the batch resolves the distinct items from the exported set
/// in one <c>NoTracking</c> query alongside it (§17.2). A movement whose item no
/// longer resolves — the 1:N back-reference never loads it — exports with a
/// blank name rather than failing the export. On a multi-store tenant a third
/// column resolves the movement's store by name via <see cref="StoreNames"/>;
/// single-store tenants keep the exact pilot layout.</para>
///
/// <para>The CSV header is exact: export ⇄ import round-trip is preserved
/// column-for-column.</para>
/// </summary>
public sealed class ExportStockMovementsQueryHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    IBusinessCalendarProvider calendar)
    : IRequestHandler<ExportStockMovementsQuery, CsvFileDto>
{
    public async Task<CsvFileDto> Handle(ExportStockMovementsQuery request, CancellationToken ct)
    {
        var cal = await calendar.GetAsync(ct);
        // Either bound may come back null, meaning that side is open; the upper bound is
        // exclusive, so the lower bound uses >= and the upper uses <.
        var (fromUtc, toExclusiveUtc) = cal.RangeUtc(request.From, request.To);

        // The tenant filter is applied before the optional filters, so every later condition only
        // narrows this tenant's rows.
        IQueryable<StockMovement> q = db.StockMovements.AsNoTracking().Where(m => m.TenantId == tenant.TenantId);
        if (fromUtc is { } f)
            q = q.Where(m => m.CreatedAt >= f);
        if (toExclusiveUtc is { } t)
            q = q.Where(m => m.CreatedAt < t);
        if (request.StoreId is { } storeId)
            q = q.Where(m => m.StoreId == storeId);

        // The Id tie-break fixes the order of movements that share a CreatedAt instant, so
        // repeated exports of the same range list rows identically.
        var movements = await q.OrderBy(m => m.CreatedAt).ThenBy(m => m.Id).ToListAsync(ct);
        // Distinct keeps the Contains list to one entry per item; no movements gives an empty list
        // and an empty name map.
        var itemIds = movements.Select(m => m.InventoryItemId).Distinct().ToList();
        var itemNames = await db.InventoryItems.AsNoTracking()
            .Where(i => itemIds.Contains(i.Id))
            .ToDictionaryAsync(i => i.Id, i => i.NameAr, ct);

        // Store name resolved by the movement's own StoreId; a nameless/missing
        // store exports empty. Single-store tenants keep the exact pilot layout.
        var withStore = await StoreDirectory.TenantHasStoresAsync(db, tenant.TenantId, ct);
        // Single-store tenants skip the store lookup entirely; the empty map is never read because
        // withStore also gates the store columns.
        var storeNames = withStore
            ? await StoreNames.ForAsync(db, movements.Select(m => m.StoreId), ct)
            : new Dictionary<Guid, string>();

        string header = withStore
            ? "Id,BranchId,StoreId,StoreName," + HeaderTail
            : "Id,BranchId," + HeaderTail;

        // The store branch packs StoreId, StoreName and InventoryItemId into one joined field so
        // each row has as many commas as its header: 17 columns single-store (2 + 15 tail), 19
        // multi-store (4 + 15).
        IEnumerable<string> rows = movements.Select(m => string.Join(',',
            ExportFormat.Id(m.Id),
            ExportFormat.Id(m.BranchId),
            withStore ? ExportFormat.Id(m.StoreId) + "," + CsvExport.Escape(storeNames.GetValueOrDefault(m.StoreId) ?? string.Empty) + "," + ExportFormat.Id(m.InventoryItemId) : ExportFormat.Id(m.InventoryItemId),
            CsvExport.Escape(itemNames.TryGetValue(m.InventoryItemId, out var n) ? n : string.Empty),
            CsvExport.Escape(m.Type),
            ExportFormat.Num(m.Quantity),
            ExportFormat.Id(m.UomId),
            ExportFormat.Num(m.QuantityInBaseUnit),
            ExportFormat.Money(m.CostPerUnit),
            CsvExport.Escape(m.BatchNumber ?? string.Empty),
            ExportFormat.Date(m.ExpiryDate),
            CsvExport.Escape(m.Reason ?? string.Empty),
            CsvExport.Escape(m.ReasonCode ?? string.Empty),
            CsvExport.Escape(m.ReferenceType ?? string.Empty),
            ExportFormat.Id(m.ReferenceId),
            ExportFormat.Id(m.CreatedByUserId),
            ExportFormat.Date(m.CreatedAt)));

        // Rows are projected lazily but only from the already-loaded list, so building the CSV
        // runs no further queries.
        byte[] bytes = CsvExport.Build(header, rows);

        return new CsvFileDto(bytes, $"stock-movements-{(await calendar.GetAsync(ct)).TodayStamp()}.csv");
    }

    /// <summary>
    /// Both layouts end in this shared tail, so any change here changes both headers and breaks the
    /// column-for-column import round-trip.
    /// </summary>
    private const string HeaderTail =
        "InventoryItemId,ItemName,Type,Quantity,UomId,QuantityInBaseUnit,CostPerUnit,BatchNumber,ExpiryDate,Reason,ReasonCode,ReferenceType,ReferenceId,CreatedByUserId,CreatedAt";
}
