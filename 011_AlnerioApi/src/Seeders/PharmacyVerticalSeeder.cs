/*
 * Seeds demo data for a newly provisioned pharmacy tenant. It creates two entity types with states
 * and custom fields, three categories, and six products. Each product gets an inventory item,
 * main-store branch stock and opening-stock receipts, with batch stock for batch-tracked items. It
 * also adds one automation rule. SeedAsync generates category ids up front so products can
 * reference them, then looks up the tenant's existing "pcs" unit. Everything is only added to the
 * context until one SaveChangesAsync at the end. Two adapters expose this seeder and an FnB seeder
 * through IVerticalSeeder, keyed by a business-type string.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Domain.Entities.Enums;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Api.Seeders;

/// <summary>
/// Seeds pharmacy-vertical demo data for a freshly provisioned tenant
/// (BusinessType = Pharmacy).
/// </summary>
public static class PharmacyVerticalSeeder
{
    public static async Task SeedAsync(Guid tenantId, Guid branchId, ITenantDbContext db, CancellationToken ct = default)
    {
        // One timestamp is shared so every row seeded in this call gets the same CreatedAt.
        var now = DateTime.UtcNow;

        SeedEntityTypes(db, tenantId, now);

        // Category ids are generated here so products can point at their category before anything
        // is saved.
        var catMedicine = Guid.NewGuid();
        var catMedicalSupplies = Guid.NewGuid();
        var catPersonalCare = Guid.NewGuid();

        SeedCategories(db, tenantId, catMedicine, catMedicalSupplies, catPersonalCare, now);

        // FirstAsync throws if the tenant has no unit named exactly "pcs", so that unit must be
        // seeded beforehand. If it throws, the entity types and categories already added are never
        // saved here, because SaveChangesAsync is not reached.
        var pcsUomId = await GetPcsUomIdAsync(db, tenantId, ct);

        SeedProductsAndInventory(db, tenantId, branchId, catMedicine, catMedicalSupplies, catPersonalCare, pcsUomId, now);

        SeedAdditionalRules(db, tenantId, now);

        // All the Add calls above are persisted together by this single save.
        await db.SaveChangesAsync(ct);
    }

    private static void SeedEntityTypes(ITenantDbContext db, Guid tenantId, DateTime now)
    {
        // The fourth argument matches the first state name listed in StatesJson below.
        var customer = EntityType.Create(tenantId, "عميل", "Customer", "Active");
        // StatesJson is an array of name and hex-colour pairs that this seeder writes as a literal
        // string.
        customer.StatesJson = "[{\"name\":\"Active\",\"color\":\"#10B981\"},{\"name\":\"Inactive\",\"color\":\"#6B7280\"}]";
        customer.CustomFieldsJson = CustomFieldsJson.Build(
            ("الهاتف", "Phone", CustomFieldType.Phone),
            ("العنوان", "Address", CustomFieldType.Text));
        customer.CreatedAt = now;
        db.EntityTypes.Add(customer);

        // The automation rule below depends on the type name "Prescription" and the state
        // "Dispensed". Renaming either here stops that rule from matching or from reaching a valid
        // state.
        var prescription = EntityType.Create(tenantId, "روشتة", "Prescription", "Received");
        prescription.StatesJson = "[{\"name\":\"Received\",\"color\":\"#3B82F6\"},{\"name\":\"Dispensed\",\"color\":\"#F59E0B\"},{\"name\":\"Completed\",\"color\":\"#10B981\"}]";
        prescription.CustomFieldsJson = CustomFieldsJson.Build(
            ("اسم الطبيب", "DoctorName", CustomFieldType.Text),
            ("اسم المريض", "PatientName", CustomFieldType.Text));
        prescription.CreatedAt = now;
        db.EntityTypes.Add(prescription);
    }

    private static void SeedCategories(ITenantDbContext db, Guid tenantId, Guid catMedicine, Guid catMedicalSupplies, Guid catPersonalCare, DateTime now)
    {
        // SortOrder runs 1 to 3 in the order Medicine, Medical Supplies, Personal Care.
        db.Categories.AddRange(
            new Alnerio.Domain.Catalog.Aggregates.Category { Id = catMedicine, TenantId = tenantId, NameAr = "أدوية", NameEn = "Medicine", SortOrder = 1, IsActive = true, CreatedAt = now },
            new Alnerio.Domain.Catalog.Aggregates.Category { Id = catMedicalSupplies, TenantId = tenantId, NameAr = "مستلزمات طبية", NameEn = "Medical Supplies", SortOrder = 2, IsActive = true, CreatedAt = now },
            new Alnerio.Domain.Catalog.Aggregates.Category { Id = catPersonalCare, TenantId = tenantId, NameAr = "عناية شخصية", NameEn = "Personal Care", SortOrder = 3, IsActive = true, CreatedAt = now });
    }

    private static async Task<Guid> GetPcsUomIdAsync(ITenantDbContext db, Guid tenantId, CancellationToken ct)
    {
        var pcs = await db.UnitsOfMeasurement.FirstAsync(u => u.TenantId == tenantId && u.Name == "pcs", ct);
        return pcs.Id;
    }

    private static void SeedProductsAndInventory(ITenantDbContext db, Guid tenantId, Guid branchId, Guid catMedicine, Guid catMedicalSupplies, Guid catPersonalCare, Guid pcsUomId, DateTime now)
    {
        // Panadol's branch-stock quantity of 350 equals the two batch receipts below, 200 + 150.
        var panadol = AddStockedProduct(db, tenantId, branchId, catMedicine, pcsUomId, now,
            "MED-PANADOL", "بانادول", "Panadol", 30m, "Batch", "FEFO", 350m, 18.5m);
        // Two batches with different expiry dates give the FEFO item more than one batch to choose
        // between.
        ReceiveOpeningStock(db, tenantId, branchId, panadol, pcsUomId, 200m, 18m,
            "PAN-2026-01", new DateTime(2027, 6, 30, 0, 0, 0, DateTimeKind.Utc));
        ReceiveOpeningStock(db, tenantId, branchId, panadol, pcsUomId, 150m, 19m,
            "PAN-2026-02", new DateTime(2027, 12, 31, 0, 0, 0, DateTimeKind.Utc));

        var augmentin = AddStockedProduct(db, tenantId, branchId, catMedicine, pcsUomId, now,
            "MED-AUGMENTIN", "أوجمنتين", "Augmentin", 95m, "Batch", "FEFO", 100m, 65m);
        ReceiveOpeningStock(db, tenantId, branchId, augmentin, pcsUomId, 100m, 65m,
            "AUG-2026-01", new DateTime(2027, 3, 31, 0, 0, 0, DateTimeKind.Utc));

        var vitaminC = AddStockedProduct(db, tenantId, branchId, catMedicine, pcsUomId, now,
            "MED-VITC", "فيتامين سي", "Vitamin C", 45m, "Batch", "FEFO", 180m, 28m);
        ReceiveOpeningStock(db, tenantId, branchId, vitaminC, pcsUomId, 180m, 28m,
            "VITC-2026-01", new DateTime(2028, 1, 31, 0, 0, 0, DateTimeKind.Utc));

        var masks = AddStockedProduct(db, tenantId, branchId, catMedicalSupplies, pcsUomId, now,
            "SUP-MASKS", "كمامات طبية", "Medical Masks", 25m, "Batch", "FEFO", 500m, 12m);
        ReceiveOpeningStock(db, tenantId, branchId, masks, pcsUomId, 500m, 12m,
            "MASK-2026-01", new DateTime(2028, 6, 30, 0, 0, 0, DateTimeKind.Utc));

        // Basic-tracked items are received without a batch number, so ReceiveOpeningStock adds no
        // BatchStock for them.
        var shampoo = AddStockedProduct(db, tenantId, branchId, catPersonalCare, pcsUomId, now,
            "PC-SHAMPOO", "شامبو", "Shampoo", 65m, "Basic", "WeightedAverage", 40m, 38m);
        ReceiveOpeningStock(db, tenantId, branchId, shampoo, pcsUomId, 40m, 38m);

        var moisturizer = AddStockedProduct(db, tenantId, branchId, catPersonalCare, pcsUomId, now,
            "PC-MOIST", "كريم مرطب", "Moisturizer", 80m, "Basic", "WeightedAverage", 30m, 48m);
        ReceiveOpeningStock(db, tenantId, branchId, moisturizer, pcsUomId, 30m, 48m);
    }

    /// <summary>
    /// Adds a product, its linked inventory item and the item's main-store branch stock.
    /// Returns the inventory item id.
    /// </summary>
    private static Guid AddStockedProduct(ITenantDbContext db, Guid tenantId, Guid branchId, Guid categoryId, Guid pcsUomId, DateTime now,
        string sku, string nameAr, string nameEn, decimal price, string trackingMode, string costingMethod, decimal openingQuantity, decimal averageCost)
    {
        // Both ids are created before the entities so the product can link to the inventory item
        // before that item exists.
        var productId = Guid.NewGuid();
        var itemId = Guid.NewGuid();

        var product = new Product
        {
            Id = productId,
            TenantId = tenantId,
            NameAr = nameAr,
            NameEn = nameEn,
            Price = price,
            CategoryId = categoryId,
            ProductType = ProductType.Simple,
            IsActive = true,
            CreatedBy = "system",
            CreatedAt = now
        };
        product.LinkInventoryItem(itemId);
        db.Products.Add(product);

        // The item is created with the pre-generated itemId, which is passed as the last argument.
        // The "pcs" unit and the caller's tracking mode and costing method strings are passed
        // straight through.
        db.InventoryItems.Add(InventoryItem.Create(tenantId, sku, nameAr, nameEn, "Stocked", trackingMode, pcsUomId, costingMethod, itemId));
        // Branch stock gets its quantity and average cost directly from the arguments. These
        // values are not computed from the receipts recorded by ReceiveOpeningStock.
        db.BranchStocks.Add(BranchStock.Create(tenantId, StoreRef.Main(branchId), itemId, openingQuantity, averageCost, null));

        return itemId;
    }

    /// <summary>
    /// Records an opening-stock receipt; when a batch number is given, the matching batch stock is added too.
    /// </summary>
    private static void ReceiveOpeningStock(ITenantDbContext db, Guid tenantId, Guid branchId, Guid itemId, Guid pcsUomId,
        decimal quantity, decimal unitCost, string? batchNumber = null, DateTime? expiryDate = null)
    {
        // A movement id is generated only for batch receipts. The same id is passed to the
        // movement and to the batch, which links the batch to its receipt.
        Guid? movementId = batchNumber is null ? null : Guid.NewGuid();

        // The movement is tagged "OpeningStock" and recorded against the branch's main store.
        db.StockMovements.Add(StockMovement.CreateReceive(
            tenantId, StoreRef.Main(branchId), itemId, quantity, pcsUomId, quantity, unitCost, Guid.Empty,
            batchNumber, expiryDate, null, null, null, movementId, null, "OpeningStock"));

        // The pattern match unwraps the nullable id. It succeeds exactly when batchNumber was
        // non-null.
        if (movementId is Guid receiptId)
        {
            // The null-forgiving operator is sound here because movementId is set only when
            // batchNumber is not null.
            db.BatchStocks.Add(BatchStock.Create(
                tenantId, itemId, StoreRef.Main(branchId), batchNumber!, expiryDate, receiptId, quantity, unitCost, null));
        }
    }

    /// <summary>
    /// Seeds an automation rule that moves a prescription to Dispensed when its ticket is closed.
    /// </summary>
    private static void SeedAdditionalRules(ITenantDbContext db, Guid tenantId, DateTime now)
    {
        // The conditions require both that the ticket state equals "Closed" and that the ticket's
        // entity type name equals "Prescription". The rule is evaluated on TicketStateChanged
        // events.
        var rule = Alnerio.Domain.Automation.Aggregates.RuleDefinition.Create(
            tenantId, "Set prescription to Dispensed on ticket close", "TicketStateChanged",
            conditionsJson: "{\"type\":\"and\",\"children\":[{\"type\":\"compare\",\"field\":\"ticket.state\",\"operator\":\"eq\",\"value\":\"Closed\"},{\"type\":\"compare\",\"field\":\"ticket.entityTypeName\",\"operator\":\"eq\",\"value\":\"Prescription\"}]}",
            sortOrder: 10);
        // The $$ raw string contains no interpolation holes, so it is the literal JSON shown. The
        // action is added with order 1 and mode "Transactional".
        rule.AddAction(tenantId, "UpdateEntityState", $$"""{"targetState":"Dispensed"}""", 1, "Transactional");
        db.RuleDefinitions.Add(rule);
    }
}

/// <summary>
/// The context comes from the primary constructor and is passed through, so seeding uses whatever
/// context instance the container supplies.
/// </summary>
public class FnbSeederAdapter(ITenantDbContext db) : Alnerio.Application.Common.Interfaces.IVerticalSeeder
{
    /// <summary>
    /// The lowercase "fnb" key is how this adapter is told apart from the pharmacy one.
    /// </summary>
    public string BusinessType => "fnb";
    public Task SeedAsync(Guid tenantId, Guid branchId, CancellationToken ct)
        => FnbVerticalSeeder.SeedAsync(tenantId, branchId, db, ct);
}

public class PharmacySeederAdapter(ITenantDbContext db) : Alnerio.Application.Common.Interfaces.IVerticalSeeder
{
    /// <summary>
    /// The key "pharmacy" selects PharmacyVerticalSeeder, which saves its own changes before the
    /// returned task completes.
    /// </summary>
    public string BusinessType => "pharmacy";
    public Task SeedAsync(Guid tenantId, Guid branchId, CancellationToken ct)
        => PharmacyVerticalSeeder.SeedAsync(tenantId, branchId, db, ct);
}
