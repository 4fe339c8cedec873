/*
 * Seeds one tenant's electronics demo data: two entity types (customer and warranty) with their
 * states and custom fields, three categories, six products with linked inventory, and one
 * automation rule. SeedAsync runs the steps in order, and each step only queues adds on the
 * context. The one read is the lookup of the tenant's "pcs" unit, which must already exist. A
 * single SaveChangesAsync at the end writes everything that was queued, so a failure before it
 * leaves nothing from this run stored.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Entities;
using Alnerio.Domain.Automation.Aggregates;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Domain.Common;
using Alnerio.Domain.Entities.Aggregates;
using Alnerio.Domain.Entities.Enums;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Api.Seeders;

public static class ElectronicsVerticalSeeder
{
    public static async Task SeedAsync(Guid tenantId, Guid branchId, ITenantDbContext db, CancellationToken ct = default)
    {
        // One timestamp is captured and passed down, so every seeded row gets the same CreatedAt.
        var now = DateTime.UtcNow;

        SeedEntityTypes(db, tenantId, now);

        // Category ids are made here, before anything is saved, so the products seeded later can
        // set CategoryId to them in the same batch.
        var catPhones = Guid.NewGuid();
        var catComputers = Guid.NewGuid();
        var catAccessories = Guid.NewGuid();
        SeedCategories(db, tenantId, catPhones, catComputers, catAccessories, now);

        // This awaits before any product is queued because every inventory item and stock movement
        // needs the unit id; if the unit is missing, FirstAsync throws and the save below is never
        // reached.
        var pcsUomId = await GetPcsUomIdAsync(db, tenantId, ct);

        SeedProductsAndInventory(db, tenantId, branchId, catPhones, catComputers, catAccessories, pcsUomId, now);

        SeedAdditionalRules(db, tenantId, now);

        // This is the only save point; every earlier step only adds entities to the context.
        await db.SaveChangesAsync(ct);
    }

    private static void SeedEntityTypes(ITenantDbContext db, Guid tenantId, DateTime now)
    {
        // The fourth argument matches the first state name in the StatesJson set just below
        // ("Active" here, "Submitted" for warranties).
        var customerType = EntityType.Create(tenantId, "عميل", "Customer", "Active");
        // Each state is a JSON object with a name and a hex color; the rule seeded later moves
        // customers to the "VIP" name defined here.
        customerType.StatesJson = """[{"name":"Active","color":"#10B981"},{"name":"VIP","color":"#F59E0B"},{"name":"Inactive","color":"#6B7280"}]""";
        // Each tuple gives the Arabic label, the English key and the field type.
        customerType.CustomFieldsJson = CustomFieldsJson.Build(("الهاتف", "Phone", CustomFieldType.Phone), ("البريد الإلكتروني", "Email", CustomFieldType.Email));
        customerType.CreatedAt = now;
        db.EntityTypes.Add(customerType);

        var warrantyType = EntityType.Create(tenantId, "ضمان", "Warranty", "Submitted");
        warrantyType.StatesJson = """[{"name":"Submitted","color":"#3B82F6"},{"name":"InReview","color":"#F59E0B"},{"name":"Approved","color":"#10B981"},{"name":"Rejected","color":"#EF4444"},{"name":"Completed","color":"#6B7280"}]""";
        warrantyType.CustomFieldsJson = CustomFieldsJson.Build(
            ("الرقم التسلسلي", "SerialNumber", CustomFieldType.Text),
            ("وصف المشكلة", "IssueDescription", CustomFieldType.Text));
        warrantyType.CreatedAt = now;
        db.EntityTypes.Add(warrantyType);
    }

    private static void SeedCategories(ITenantDbContext db, Guid tenantId,
        Guid catPhones, Guid catComputers, Guid catAccessories, DateTime now)
    {
        // The three categories get SortOrder 1, 2 and 3 and reuse the ids that SeedAsync made.
        db.Categories.AddRange(
            new Category { Id = catPhones, TenantId = tenantId, NameAr = "موبايلات", NameEn = "Phones", SortOrder = 1, IsActive = true, CreatedAt = now },
            new Category { Id = catComputers, TenantId = tenantId, NameAr = "لابتوب وكمبيوتر", NameEn = "Laptops & Computers", SortOrder = 2, IsActive = true, CreatedAt = now },
            new Category { Id = catAccessories, TenantId = tenantId, NameAr = "إكسسوارات", NameEn = "Accessories", SortOrder = 3, IsActive = true, CreatedAt = now });
    }

    private static async Task<Guid> GetPcsUomIdAsync(ITenantDbContext db, Guid tenantId, CancellationToken ct)
    {
        // The match needs both the tenant and the exact name "pcs"; a unit from another tenant is
        // not picked up.
        var uom = await db.UnitsOfMeasurement.FirstAsync(u => u.TenantId == tenantId && u.Name == "pcs", ct);
        return uom.Id;
    }

    private static void SeedProductsAndInventory(ITenantDbContext db, Guid tenantId, Guid branchId,
        Guid catPhones, Guid catComputers, Guid catAccessories, Guid pcsUomId, DateTime now)
    {
        // === Product 1: iPhone 15 (5 units) ===
        var phone1Id = Guid.NewGuid();
        // The inventory id is made up front so the same value can go to LinkInventoryItem and, as
        // the last argument, to InventoryItem.Create, tying the product to its item before either
        // is saved.
        var inv1Id = Guid.NewGuid();
        var product1 = new Product
        {
            Id = phone1Id, TenantId = tenantId, NameAr = "iPhone 15", NameEn = "iPhone 15",
            Price = 45000m, CategoryId = catPhones, ProductType = ProductType.Simple,
            IsActive = true, CreatedBy = "system", CreatedAt = now,
        };
        product1.LinkInventoryItem(inv1Id);
        db.Products.Add(product1);

        // Phones and the laptop use "Serial" tracking with "FIFO", while the accessories below use
        // "Basic" with "WeightedAverage".
        db.InventoryItems.Add(InventoryItem.Create(tenantId, "PHONE-IP15", "iPhone 15", "iPhone 15", "Stocked", "Serial", pcsUomId, "FIFO", inv1Id));

        // The 38000 passed here is also given to the receive movement below, so the branch stock
        // row and its opening movement carry the same figures; it differs from the product's 45000
        // price.
        db.BranchStocks.Add(BranchStock.Create(tenantId, StoreRef.Main(branchId), inv1Id, 5m, 38000m));

        var mv1Id = Guid.NewGuid();
        // The movement id is set here rather than left to the factory, so each serial record below
        // can point at this receive; the movement is tagged "OpeningStock".
        db.StockMovements.Add(StockMovement.CreateReceive(tenantId, StoreRef.Main(branchId), inv1Id, 5m, pcsUomId, 5m, 38000m, Guid.Empty, null, null, null, null, null, mv1Id, null, "OpeningStock"));

        // One serial record is made per received unit, so the count matches the stock quantity;
        // the D3 format gives SN-IP15-001 through SN-IP15-005.
        for (int i = 1; i <= 5; i++)
        {
            db.SerialNumbers.Add(SerialNumberRecord.Create(tenantId, inv1Id, StoreRef.Main(branchId), $"SN-IP15-{i:D3}", mv1Id));
        }

        // === Product 2: Samsung Galaxy S24 (3 units) ===
        var phone2Id = Guid.NewGuid();
        var inv2Id = Guid.NewGuid();
        var product2 = new Product
        {
            Id = phone2Id, TenantId = tenantId, NameAr = "Samsung Galaxy S24", NameEn = "Samsung Galaxy S24",
            Price = 35000m, CategoryId = catPhones, ProductType = ProductType.Simple,
            IsActive = true, CreatedBy = "system", CreatedAt = now,
        };
        product2.LinkInventoryItem(inv2Id);
        db.Products.Add(product2);

        db.InventoryItems.Add(InventoryItem.Create(tenantId, "PHONE-SS24", "Samsung Galaxy S24", "Samsung Galaxy S24", "Stocked", "Serial", pcsUomId, "FIFO", inv2Id));

        db.BranchStocks.Add(BranchStock.Create(tenantId, StoreRef.Main(branchId), inv2Id, 3m, 28000m));

        var mv2Id = Guid.NewGuid();
        db.StockMovements.Add(StockMovement.CreateReceive(tenantId, StoreRef.Main(branchId), inv2Id, 3m, pcsUomId, 3m, 28000m, Guid.Empty, null, null, null, null, null, mv2Id, null, "OpeningStock"));

        // The three serials, SN-SS24-001 to SN-SS24-003, match the quantity of 3 received above.
        for (int i = 1; i <= 3; i++)
        {
            db.SerialNumbers.Add(SerialNumberRecord.Create(tenantId, inv2Id, StoreRef.Main(branchId), $"SN-SS24-{i:D3}", mv2Id));
        }

        // === Product 3: Laptop Lenovo (2 units) ===
        var lt1Id = Guid.NewGuid();
        var inv3Id = Guid.NewGuid();
        var product3 = new Product
        {
            Id = lt1Id, TenantId = tenantId, NameAr = "Laptop Lenovo", NameEn = "Laptop Lenovo",
            Price = 28000m, CategoryId = catComputers, ProductType = ProductType.Simple,
            IsActive = true, CreatedBy = "system", CreatedAt = now,
        };
        product3.LinkInventoryItem(inv3Id);
        db.Products.Add(product3);

        db.InventoryItems.Add(InventoryItem.Create(tenantId, "PC-LENOVO", "Laptop Lenovo", "Laptop Lenovo", "Stocked", "Serial", pcsUomId, "FIFO", inv3Id));

        db.BranchStocks.Add(BranchStock.Create(tenantId, StoreRef.Main(branchId), inv3Id, 2m, 22000m));

        var mv3Id = Guid.NewGuid();
        db.StockMovements.Add(StockMovement.CreateReceive(tenantId, StoreRef.Main(branchId), inv3Id, 2m, pcsUomId, 2m, 22000m, Guid.Empty, null, null, null, null, null, mv3Id, null, "OpeningStock"));

        // The two serials, SN-LT-001 and SN-LT-002, match the laptop quantity of 2.
        for (int i = 1; i <= 2; i++)
        {
            db.SerialNumbers.Add(SerialNumberRecord.Create(tenantId, inv3Id, StoreRef.Main(branchId), $"SN-LT-{i:D3}", mv3Id));
        }

        // === Product 4: Type-C Charger (50 units) ===
        var chargerId = Guid.NewGuid();
        var inv4Id = Guid.NewGuid();
        var product4 = new Product
        {
            Id = chargerId, TenantId = tenantId, NameAr = "شاحن Type-C", NameEn = "Type-C Charger",
            Price = 250m, CategoryId = catAccessories, ProductType = ProductType.Simple,
            IsActive = true, CreatedBy = "system", CreatedAt = now,
        };
        product4.LinkInventoryItem(inv4Id);
        db.Products.Add(product4);

        db.InventoryItems.Add(InventoryItem.Create(tenantId, "ACC-CHARGER", "شاحن Type-C", "Type-C Charger", "Stocked", "Basic", pcsUomId, "WeightedAverage", inv4Id));

        db.BranchStocks.Add(BranchStock.Create(tenantId, StoreRef.Main(branchId), inv4Id, 50m, 120m));

        // Accessories use the shorter CreateReceive overload, with no movement id and no
        // "OpeningStock" tag, since no serial records refer to these movements.
        db.StockMovements.Add(StockMovement.CreateReceive(tenantId, StoreRef.Main(branchId), inv4Id, 50m, pcsUomId, 50m, 120m, Guid.Empty, null));

        // === Product 5: Phone Case (100 units) ===
        var caseId = Guid.NewGuid();
        var inv5Id = Guid.NewGuid();
        var product5 = new Product
        {
            Id = caseId, TenantId = tenantId, NameAr = "كفر موبايل", NameEn = "Phone Case",
            Price = 150m, CategoryId = catAccessories, ProductType = ProductType.Simple,
            IsActive = true, CreatedBy = "system", CreatedAt = now,
        };
        product5.LinkInventoryItem(inv5Id);
        db.Products.Add(product5);

        db.InventoryItems.Add(InventoryItem.Create(tenantId, "ACC-CASE", "كفر موبايل", "Phone Case", "Stocked", "Basic", pcsUomId, "WeightedAverage", inv5Id));

        db.BranchStocks.Add(BranchStock.Create(tenantId, StoreRef.Main(branchId), inv5Id, 100m, 60m));

        // As with the charger, 100 and 60 match the branch stock figures just above.
        db.StockMovements.Add(StockMovement.CreateReceive(tenantId, StoreRef.Main(branchId), inv5Id, 100m, pcsUomId, 100m, 60m, Guid.Empty, null));

        // === Product 6: Bluetooth Headphones (25 units) ===
        var headId = Guid.NewGuid();
        var inv6Id = Guid.NewGuid();
        var product6 = new Product
        {
            Id = headId, TenantId = tenantId, NameAr = "سماعات بلوتوث", NameEn = "Bluetooth Headphones",
            Price = 1200m, CategoryId = catAccessories, ProductType = ProductType.Simple,
            IsActive = true, CreatedBy = "system", CreatedAt = now,
        };
        product6.LinkInventoryItem(inv6Id);
        db.Products.Add(product6);

        db.InventoryItems.Add(InventoryItem.Create(tenantId, "ACC-BT-HEAD", "سماعات بلوتوث", "Bluetooth Headphones", "Stocked", "Basic", pcsUomId, "WeightedAverage", inv6Id));

        db.BranchStocks.Add(BranchStock.Create(tenantId, StoreRef.Main(branchId), inv6Id, 25m, 650m));

        // 25 and 650 repeat the branch stock figures, keeping the opening movement in line with
        // the stock row.
        db.StockMovements.Add(StockMovement.CreateReceive(tenantId, StoreRef.Main(branchId), inv6Id, 25m, pcsUomId, 25m, 650m, Guid.Empty, null));
    }

    private static void SeedAdditionalRules(ITenantDbContext db, Guid tenantId, DateTime now)
    {
        // The rule is tied to "TicketStateChanged", and its condition is an "and" of three
        // compares. For example, a closed ticket with grandTotal 5200 and entityTypeName
        // "Customer" matches, but a total of exactly 5000 does not, because the operator is "gt".
        // The threshold is stored as the string "5000".
        var vipUpgradeRule = RuleDefinition.Create(
            tenantId,
            "VIP upgrade on high-value ticket",
            "TicketStateChanged",
            """{"type":"and","children":[{"type":"compare","field":"ticket.state","operator":"eq","value":"Closed"},{"type":"compare","field":"ticket.grandTotal","operator":"gt","value":"5000"},{"type":"compare","field":"ticket.entityTypeName","operator":"eq","value":"Customer"}]}""",
            sortOrder: 10);
        // "VIP" must match a state name in the customer type's StatesJson, and the 1 and
        // "Transactional" arguments are passed as they stand.
        vipUpgradeRule.AddAction(tenantId, "UpdateEntityState", """{"targetState":"VIP"}""", 1, "Transactional");
        db.RuleDefinitions.Add(vipUpgradeRule);
    }
}
