using System;
using System.Collections.Generic;
using Alnerio.Domain.Catalog.Enums;

namespace Alnerio.Application.Import;

/// <summary>A catalog row the import will CREATE or UPDATE, fully analysed and attributed to its
/// file/row. This is the "change-plan" produced before any write, so the operator sees exactly
/// what each row will do — and, on a failed transaction, exactly which row + what operation failed.</summary>
public sealed record PlannedProduct(
    /// <summary>Stable id of this planned row (also names its savepoint).</summary>
    Guid RowId,
    /// <summary>The existing product this row maps to (resolved from the file's Id column by the
    /// ENGINE, or from a Recipe operation's ProductId), or null = a NEW product the import creates.</summary>
    Guid? ExistingId,
    string NameAr, string NameEn,
    string CategoryName,
    Guid? CategoryId,
    decimal? Price, string? Barcode, string? ScaleCode, ProductSoldBy? SoldBy, int? Decimals,
    /// <summary>The product's effective sell-by mode. A new product's default item + unit base
    /// time on this so a scale or fixed-price weight product can sell at import, without making
    /// its priced pack base a portion.</summary>
    ProductSoldBy EffectiveSoldBy,
    /// <summary>True when the product has NO default item yet (a new product, or an existing
    /// service) so the import must create one. So an existing, itemised product is UPDATED in
    /// place, never given a second item.</summary>
    bool CreatesItem,
    /// <summary>The default unit for a new default item.</summary>
    Guid? NewItemUnitId,
    /// <summary>When CreatesItem, the item's own operational barcode (separate from the product
    /// card): an <c>ItemBarcode</c> column, else the <c>Barcode</c> column the file already
    /// mapped. Null = none.</summary>
    string? ItemBarcode = null,
    /// <summary>False for a Recipe operation's ProductId reference (a BOM component): it must
    /// resolve to an existing product, but its own fields are IGNORED — never overwritten.</summary>
    bool ChangesFields = true,
    /// <summary>Create-only default-item tracking and costing. Existing items are never changed
    /// by an import: changing tracking/costing is a stock operation, not a catalog update.</summary>
    string ItemTracking = "Basic",
    string ItemCosting = "WeightedAverage");

/// <summary>A recipe line to create. Ingredient is either an existing product's id or another
/// import row — resolved at discovery into an id the workflow can assign.
/// Both the entry quantity/unit (as typed) and the base quantity (converted to the component's
/// base at discovery) are carried.</summary>
public sealed record PlannedRecipeLine(
    Guid RowId,
    ImportRef Ingredient,
    decimal Quantity,
    Guid UnitId,
    decimal? BaseQuantity,
    Guid? BaseUnitId);

/// <summary>A recipe to REPLACE its dish's component lines. The import REPLACES a dish's recipe
/// when the file has one.</summary>
public sealed record PlannedRecipe(ImportRef Dish, IReadOnlyList<PlannedRecipeLine> Lines);
