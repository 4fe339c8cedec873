using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Domain.Import;

namespace Alnerio.Application.Import;

/// <summary>
/// The permissions one caller holds over an import, and the read and write rules derived
/// from them, so reading, validating, and committing answer the same way.
/// </summary>
public sealed record ImportAccess(
    bool CatalogView,
    bool CatalogCreate,
    bool CatalogEdit,
    bool InventoryOn,
    bool InventoryView,
    bool InventoryManage,
    bool InventoryReceive,
    bool OwnsDraft = false)
{
    /// <summary>
    /// Every column an opening-only reader can see on the product sheet; any column outside this
    /// list is hidden from such a reader.
    /// </summary>
    public static readonly IReadOnlyList<string> OpeningReadColumns =
    [
        "product.nameAr", "product.nameEn", "product.barcode",
        "product.openingQuantity", "product.unitCost",
    ];

    /// <summary>
    /// A subset of OpeningReadColumns, so an opening-only writer only ever edits cells it can also
    /// see.
    /// </summary>
    public static readonly IReadOnlyList<string> OpeningEditColumns =
    [
        "product.openingQuantity", "product.unitCost",
    ];

    public static async Task<ImportAccess> ForAsync(
        ICurrentTenantService tenant,
        IFeatureStatus features,
        CancellationToken ct)
    {
        var catalogView = tenant.HasPermission("catalog:view");
        var catalogCreate = tenant.HasPermission("catalog:create");
        var catalogEdit = tenant.HasPermission("catalog:edit");
        // Only the inventory feature flag is awaited; OwnsDraft keeps its default false until
        // ForDraft sets it.
        var inventoryOn = await features.IsOnAsync("Inventory", ct);

        return new ImportAccess(
            catalogView,
            catalogCreate,
            catalogEdit,
            inventoryOn,
            InventoryView: tenant.HasPermission("inventory:view"),
            InventoryManage: tenant.HasPermission("inventory:manage"),
            InventoryReceive: tenant.HasPermission("inventory:receive"));
    }

    /// <summary>The same caller, judged against one draft they are reading, validating, or committing.</summary>
    public ImportAccess ForDraft(ImportDraft draft, Guid userId) =>
        this with { OwnsDraft = draft.CreatedByUserId == userId };

    /// <summary>Inventory is on and the caller may view stock.</summary>
    public bool ReadsStock => InventoryOn && InventoryView;

    /// <summary>Inventory is on and the caller may receive stock.</summary>
    public bool Receives => InventoryOn && InventoryReceive;

    /// <summary>Receives stock, on a draft the caller created.</summary>
    public bool ReceivesHere => Receives && OwnsDraft;

    /// <summary>Receives stock, either on their own draft or with both manage and view rights.</summary>
    public bool WritesLots => Receives && (OwnsDraft || (InventoryManage && InventoryView));

    /// <summary>Views the catalog or the inventory.</summary>
    public bool ViewsImports => CatalogView || InventoryView;

    /// <summary>A caller without either view right is limited to their own drafts.</summary>
    public bool OwnDraftsOnly => !ViewsImports;

    /// <summary>
    /// On the product sheet, a caller who cannot view the catalog but receives on their own
    /// draft reads only the opening columns.
    /// </summary>
    public bool ReadsOpeningOnly(string sheet) => sheet == "product" && !CatalogView && ReceivesHere;

    /// <summary>
    /// On the product sheet, a caller who can neither create nor edit catalog items but receives
    /// on their own draft writes only the opening columns.
    /// </summary>
    public bool WritesOpeningOnly(string sheet) => sheet == "product" && !CatalogCreate && !CatalogEdit && ReceivesHere;

    /// <summary>
    /// Whether a caller's standing reaches a sheet's rows at all. A product sheet also admits
    /// the opening-only reader above.
    /// </summary>
    public bool CanReadSheet(string sheet) => sheet switch
    {
        "product" => CatalogView || ReadsOpeningOnly(sheet),
        "lot" => ReadsOwnStock,
        _ => ReadsStock,
    };

    /// <summary>Reads stock, or receives on their own draft.</summary>
    public bool ReadsOwnStock => ReadsStock || ReceivesHere;

    /// <summary>Stock cells need stock read rights; every other cell is readable.</summary>
    public bool CanReadCell(ImportColumn column) => !column.IsStockCell || ReadsOwnStock;

    /// <summary>
    /// Whether a column survives a sheet's read projection: its own standing reaches it, and a
    /// caller reading only the opening sees nothing but the opening columns.
    /// </summary>
    public bool ShowsCell(string sheet, ImportColumn column) =>
        CanReadCell(column) && (!ReadsOpeningOnly(sheet) || OpeningReadColumns.Contains(column.Id));

    /// <summary>
    /// Whether a shown column may be edited: a caller writing only the opening edits nothing
    /// but the opening edit columns.
    /// </summary>
    public bool CanEditCell(string sheet, ImportColumn column) =>
        ShowsCell(sheet, column) && (!WritesOpeningOnly(sheet) || OpeningEditColumns.Contains(column.Id));

    /// <summary>
    /// Whether a write of the given action on a sheet is allowed for this caller.
    /// </summary>
    /// <returns>
    /// The import code saying why the write is refused, or null when it is allowed.
    /// </returns>
    public string? WriteRefusal(
        string sheet,
        string action,
        bool createsInventoryConfig,
        bool booksMovement)
    {
        // A skipped row writes nothing, so nothing refuses it.
        if (action == "skip") return null;

        // The product sheet needs no feature; every other sheet needs inventory.
        if (sheet != "product" && !InventoryOn)
            return "IMPORT_SHEET_FEATURE_OFF";

        // On the product sheet, the action picks the right: "update" needs edit, and every other
        // non-skip action needs create.
        var permitted = sheet switch
        {
            "product" => action == "update" ? CatalogEdit : CatalogCreate,
            "lot" => WritesLots,
            _ => InventoryManage,
        };
        if (!permitted)
            return "IMPORT_SHEET_NOT_PERMITTED";

        // A stock movement or a new inventory configuration needs its own standing as well.
        if ((booksMovement || createsInventoryConfig) && !InventoryOn)
            return "IMPORT_SHEET_FEATURE_OFF";
        // Receive is required even where the sheet-level check only asked for manage.
        if (booksMovement && !InventoryReceive)
            return "IMPORT_SHEET_NOT_PERMITTED";
        // A movement row already needed receive, so manage is asked for only when configuration is
        // created without a movement.
        if (!booksMovement && createsInventoryConfig && !InventoryManage)
            return "IMPORT_SHEET_NOT_PERMITTED";

        return null;
    }

    /// <summary>
    /// Why one row's write is refused, or null when it is allowed. A lot row is judged as booking
    /// a movement and creating inventory configuration.
    /// </summary>
    public string? RowRefusal(ImportWorkRow row, ImportLookups lookups)
    {
        if (row.Sheet == "lot")
            return WriteRefusal(row.Sheet, row.Action, true, true);

        var opening = ImportChangeSet.OpeningOf(row, lookups);
        // Only a strictly positive base quantity books a movement; zero or a missing opening
        // writes no stock.
        var movement = opening is { BaseQuantity: > 0 };
        var create = row.Action == "update" ? CatalogEdit : CatalogCreate;

        var refusal = WriteRefusal(row.Sheet, row.Action, opening?.CreatesConfig == true, movement);

        // A receiver on their own draft who may not author the item may still book a positive
        // opening on an existing item, as long as the row changes nothing else about it.
        if (refusal == "IMPORT_SHEET_NOT_PERMITTED" && row.Sheet == "product"
            && ReceivesHere && !create)
        {
            // Creating an item, or an update not yet resolved to an existing item, needs catalog
            // rights even for a receiver.
            if (row is not ({ Action: "update" } and
                { Resolution.TargetId: not null }))
                return "IMPORT_ROW_NEEDS_CATALOG";
            // Any other changed field needs catalog rights. If nothing changes, the only write
            // left is the opening, and it must be positive.
            return ImportChangeSet.ChangesOf(row, lookups).Count > 0 ? "IMPORT_ROW_NEEDS_CATALOG"
                : !movement ? "IMPORT_QUANTITY_NOT_POSITIVE"
                : null;
        }
        return refusal;
    }

    /// <summary>
    /// Whether this row could be a write for this caller at all: its sheet is not refused, and a
    /// caller writing only the opening has an item, or candidates for one, to target.
    /// </summary>
    public bool CouldEverWrite(ImportWorkRow row)
    {
        if (SheetRefusal(row.Sheet) is not null) return false;
        // An opening-only writer cannot create items, so a row with neither a target nor
        // candidates could never become a write.
        if (WritesOpeningOnly(row.Sheet)) return row.Resolution.TargetId is not null || row.Resolution.Candidates is { Count: > 0 };
        return true;
    }

    /// <summary>
    /// The commit report this caller may read, and how much of it was withheld: the full result
    /// projected down to the sheets the caller can read (<see cref="CanReadSheet"/>).
    /// </summary>
    public ImportCommitResultDto Project(ImportCommitResultDto full)
    {
        var rows = full.Rows.Where(r => CanReadSheet(r.Sheet)).ToList();
        var held = full.Held.Where(h => CanReadSheet(h.Sheet)).ToList();
        // Hidden counts let the report say how much was withheld without showing those rows.
        return full with
        {
            Rows = rows,
            Held = held,
            HiddenRows = full.Rows.Count - rows.Count,
            HiddenHeld = full.Held.Count - held.Count,
        };
    }

    /// <returns>
    /// Why the sheet is refused outright, or null when it admits.
    /// </returns>
    public string? SheetRefusal(string sheet)
    {
        if (sheet == "product")
        {
            // Creating, editing, or receiving on one's own draft each opens the product sheet.
            return CatalogCreate || CatalogEdit || ReceivesHere ? null : "IMPORT_SHEET_NOT_PERMITTED";
        }
        // A lot sheet opens on WritesLots and any other sheet on manage; with inventory off, every
        // non-product sheet is refused as a missing feature.
        return InventoryOn ? (sheet == "lot" ? WritesLots : InventoryManage) ? null : "IMPORT_SHEET_NOT_PERMITTED"
            : "IMPORT_SHEET_FEATURE_OFF";
    }
}
