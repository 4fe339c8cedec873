/*
 * Populates one tenant with sample coffee-shop data: three categories, twelve raw materials with
 * opening stock at the branch's main store, six products, and recipe lines linking each product to
 * the materials it consumes. SeedAsync runs the helpers in a fixed order. Guids are generated in
 * memory, so later steps can reference rows that earlier steps have only queued on the context.
 * Small private records carry those ids between helpers. The tenant's units of measurement must
 * already exist, and the closing SaveChangesAsync writes whatever is still pending.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Enums;
using InvItem = Alnerio.Domain.Inventory.Aggregates.InventoryItem;
using Alnerio.Domain.Catalog.Enums;
using ProductEntity = Alnerio.Domain.Catalog.Aggregates.Product;
using Alnerio.Application.Automation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Api.Seeders;

/// <summary>
/// Sample tenant data for the Coffee Shop vertical — products, categories, inventory,
/// and starter recipes so FNB deductions can be tested end-to-end.
/// </summary>
public static class FnbVerticalSeeder
{
    /// <summary>Matches <c>"hostId":"terminal-1"</c> in <c>appsettings.json</c> <c>Settings:KitchenPrinter</c>.</summary>
    private const string SampleKitchenPrinterHostId = "terminal-1";

    /// <summary>
    /// The order matters: recipes need the ids returned by both the inventory and product steps,
    /// and the workflow seeder receives the category ids. The category, inventory, product and
    /// recipe steps do not check for existing rows, so a second call adds a second full set with
    /// fresh Guids.
    /// </summary>
    public static async Task SeedAsync(Guid tenantId, Guid branchId, ITenantDbContext db, CancellationToken ct = default)
    {
        // One timestamp is shared by every CreatedAt set in this run, so all seeded rows carry the
        // same creation time.
        var now = DateTime.UtcNow;

        // Categories
        var catHotDrinks  = Guid.NewGuid();
        var catJuices     = Guid.NewGuid();
        var catMainDishes = Guid.NewGuid();
        // Category ids are created here rather than inside SeedCategories because the product step
        // and the workflow seeder also need them.
        SeedCategories(db, tenantId, catHotDrinks, catJuices, catMainDishes, now);

        // Units of measurement
        var uom = await GetUomIdsAsync(db, tenantId, ct);

        // Inventory items
        var inv = SeedInventoryItems(db, tenantId, branchId, uom, now);

        // Products
        var products = SeedProducts(db, tenantId, catHotDrinks, catJuices, catMainDishes, now);

        // Recipes (BOM)
        SeedRecipes(db, tenantId, products, inv, uom);

        // Runs before the final save, so anything it queues on the same context is persisted
        // together with the rows above.
        await Alnerio.Application.Seeding.FnbWorkflowSeeder.SeedAsync(
            db, tenantId, branchId,
            catHotDrinks, catJuices, catMainDishes, null, ct);
        await SeedAdditionalRulesAsync(db, tenantId, now, ct);
        // Categories, inventory, products and recipes are only added to the context, so nothing is
        // stored until this call. A failure in an earlier await leaves them unsaved.
        await db.SaveChangesAsync(ct);
    }

    private static void SeedCategories(
        ITenantDbContext db,
        Guid tenantId,
        Guid catHotDrinks,
        Guid catJuices,
        Guid catMainDishes,
        DateTime now)
    {
        // SortOrder 1 to 3 fixes the display order of the three categories.
        db.Categories.AddRange(
            new Category { Id = catHotDrinks, TenantId = tenantId, NameAr = "مشروبات ساخنة", NameEn = "Hot Drinks", SortOrder = 1, IsActive = true, CreatedAt = now },
            new Category { Id = catJuices, TenantId = tenantId, NameAr = "عصائر", NameEn = "Juices", SortOrder = 2, IsActive = true, CreatedAt = now },
            new Category { Id = catMainDishes, TenantId = tenantId, NameAr = "وجبات رئيسية", NameEn = "Main Dishes", SortOrder = 3, IsActive = true, CreatedAt = now });
    }

    /// <summary>
    /// Loads all of the tenant's units in one query, then picks them by exact, case-sensitive name
    /// in memory. First throws if any of "kg", "g", "L", "mL" or "pcs" is missing, which aborts
    /// seeding before any save.
    /// </summary>
    private static async Task<UomIds> GetUomIdsAsync(ITenantDbContext db, Guid tenantId, CancellationToken ct)
    {
        // The query has no ordering, so if a name appears twice, which row First picks is
        // unspecified.
        var uoms = await db.UnitsOfMeasurement.Where(u => u.TenantId == tenantId).ToListAsync(ct);
        // UomIds is positional, so the order of arguments must match the record's parameters. All
        // are Guids, so swapping two would still compile.
        return new UomIds(
            uoms.First(u => u.Name == "kg").Id,
            uoms.First(u => u.Name == "g").Id,
            uoms.First(u => u.Name == "L").Id,
            uoms.First(u => u.Name == "mL").Id,
            uoms.First(u => u.Name == "pcs").Id);
    }

    /// <summary>
    /// For each material it queues three rows: the item itself, a stock balance at the branch's
    /// main store, and a receipt movement with the opening-stock reason, so the starting balance
    /// has a matching movement.
    /// </summary>
    private static InventoryIds SeedInventoryItems(ITenantDbContext db, Guid tenantId, Guid branchId, UomIds uom, DateTime now)
    {
        // Ids are pre-assigned so recipes can point at items before they are saved. Example:
        // Coffee Beans start at 5000 g, and Turkish Coffee's recipe uses 10 g, so the stock covers
        // 500 cups if each sale deducts its recipe quantity.
        var items = new[]
        {
            (Id: Guid.NewGuid(), NameAr: "بن قهوة", NameEn: "Coffee Beans", Code: "RM-COFFEE", UomId: uom.G, Qty: 5000m, Cost: 0.3m),
            (Id: Guid.NewGuid(), NameAr: "شاي", NameEn: "Tea Leaves", Code: "RM-TEA", UomId: uom.G, Qty: 3000m, Cost: 0.1m),
            (Id: Guid.NewGuid(), NameAr: "سكر", NameEn: "Sugar", Code: "RM-SUGAR", UomId: uom.G, Qty: 10000m, Cost: 0.02m),
            (Id: Guid.NewGuid(), NameAr: "مانجو", NameEn: "Mango", Code: "RM-MANGO", UomId: uom.G, Qty: 10000m, Cost: 0.08m),
            (Id: Guid.NewGuid(), NameAr: "لبن", NameEn: "Milk", Code: "RM-MILK", UomId: uom.ML, Qty: 20000m, Cost: 0.03m),
            (Id: Guid.NewGuid(), NameAr: "برتقال", NameEn: "Oranges", Code: "RM-ORANGE", UomId: uom.G, Qty: 15000m, Cost: 0.04m),
            (Id: Guid.NewGuid(), NameAr: "لحمة بقري", NameEn: "Beef", Code: "RM-BEEF", UomId: uom.G, Qty: 10000m, Cost: 0.35m),
            (Id: Guid.NewGuid(), NameAr: "عيش", NameEn: "Bread", Code: "RM-BREAD", UomId: uom.Pcs, Qty: 200m, Cost: 2m),
            (Id: Guid.NewGuid(), NameAr: "خضروات", NameEn: "Vegetables", Code: "RM-VEG", UomId: uom.G, Qty: 8000m, Cost: 0.05m),
            (Id: Guid.NewGuid(), NameAr: "طحينة", NameEn: "Tahini", Code: "RM-TAHINI", UomId: uom.G, Qty: 3000m, Cost: 0.1m),
            (Id: Guid.NewGuid(), NameAr: "أرز", NameEn: "Rice", Code: "RM-RICE", UomId: uom.G, Qty: 10000m, Cost: 0.03m),
            (Id: Guid.NewGuid(), NameAr: "مرقة", NameEn: "Broth", Code: "RM-BROTH", UomId: uom.ML, Qty: 10000m, Cost: 0.02m),
        };

        foreach (var i in items)
        {
            // The tuple's Id is passed as the last argument so the created item uses the same Guid
            // that the stock rows and recipes reference.
            var inv = InvItem.Create(tenantId, i.Code, i.NameAr, i.NameEn, "Stocked", "Basic", i.UomId, "WeightedAverage", i.Id);
            db.InventoryItems.Add(inv);

            // StoreRef.Main is rebuilt for each row from the same branchId, so the balance and the
            // movement name the same store.
            db.BranchStocks.Add(BranchStock.Create(tenantId, StoreRef.Main(branchId), i.Id, i.Qty, i.Cost));

            // Qty and Cost are the same values used for the BranchStock above, so the movement
            // total and the opening balance agree.
            db.StockMovements.Add(StockMovement.CreateReceive(
                tenantId, StoreRef.Main(branchId), i.Id, i.Qty, i.UomId, i.Qty, i.Cost, Guid.Empty,
                reasonCode: Alnerio.Application.Inventory.MovementReasonCodes.OpeningStock));
        }

        // The array indexes map to InventoryIds parameters by position: index 0 is CoffeeBeans and
        // index 11 is Broth. Reordering or inserting into the array without updating this call
        // mislabels ids without any compile error.
        return new InventoryIds(
            items[0].Id, items[1].Id, items[2].Id, items[3].Id, items[4].Id, items[5].Id,
            items[6].Id, items[7].Id, items[8].Id, items[9].Id, items[10].Id, items[11].Id);
    }

    /// <summary>
    /// Each product gets one category and a fixed price. ProductType is left at the enum's default
    /// value.
    /// </summary>
    private static ProductIds SeedProducts(ITenantDbContext db, Guid tenantId, Guid catHotDrinks, Guid catJuices, Guid catMainDishes, DateTime now)
    {
        var turkishCoffee = Guid.NewGuid();
        var tea = Guid.NewGuid();
        var mangoJuice = Guid.NewGuid();
        var orangeJuice = Guid.NewGuid();
        var shawarma = Guid.NewGuid();
        var fattah = Guid.NewGuid();

        var products = new[]
        {
            new Product { Id = turkishCoffee, TenantId = tenantId, NameAr = "قهوة تركي", NameEn = "Turkish Coffee", Price = 25m, CategoryId = catHotDrinks, ProductType = default, IsActive = true, CreatedBy = "system", CreatedAt = now },
            new Product { Id = tea, TenantId = tenantId, NameAr = "شاي", NameEn = "Tea", Price = 15m, CategoryId = catHotDrinks, ProductType = default, IsActive = true, CreatedBy = "system", CreatedAt = now },
            new Product { Id = mangoJuice, TenantId = tenantId, NameAr = "عصير مانجو", NameEn = "Mango Juice", Price = 35m, CategoryId = catJuices, ProductType = default, IsActive = true, CreatedBy = "system", CreatedAt = now },
            new Product { Id = orangeJuice, TenantId = tenantId, NameAr = "عصير برتقال", NameEn = "Orange Juice", Price = 30m, CategoryId = catJuices, ProductType = default, IsActive = true, CreatedBy = "system", CreatedAt = now },
            new Product { Id = shawarma, TenantId = tenantId, NameAr = "شاورما لحمة", NameEn = "Beef Shawarma", Price = 65m, CategoryId = catMainDishes, ProductType = default, IsActive = true, CreatedBy = "system", CreatedAt = now },
            new Product { Id = fattah, TenantId = tenantId, NameAr = "فتة", NameEn = "Fattah", Price = 55m, CategoryId = catMainDishes, ProductType = default, IsActive = true, CreatedBy = "system", CreatedAt = now },
        };

        // Returns the locally created Guids, not ids read back from the database. They are valid
        // for recipe links before saving because they were assigned explicitly.
        db.Products.AddRange(products);
        return new ProductIds(turkishCoffee, tea, mangoJuice, orangeJuice, shawarma, fattah);
    }

    /// <summary>
    /// Each line names a product, a material, a quantity and a unit. The unit matches the one the
    /// material was stocked in, such as mL for Milk and Broth and pcs for Bread.
    /// </summary>
    private static void SeedRecipes(ITenantDbContext db, Guid tenantId, ProductIds products, InventoryIds inv, UomIds uom)
    {
        // Sugar is shared by three products (5 g, 10 g and 20 g), while Beef and Bread are each
        // shared by Shawarma and Fattah. A Shawarma plus a Fattah therefore take 300 g of Beef and
        // 2 pcs of Bread.
        db.ProductRecipes.AddRange(
            // Turkish Coffee
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.TurkishCoffee, InventoryItemId = inv.CoffeeBeans, Quantity = 10m, UomId = uom.G },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.TurkishCoffee, InventoryItemId = inv.Sugar, Quantity = 5m, UomId = uom.G },
            // Tea
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.Tea, InventoryItemId = inv.Tea, Quantity = 3m, UomId = uom.G },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.Tea, InventoryItemId = inv.Sugar, Quantity = 10m, UomId = uom.G },
            // Mango Juice
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.MangoJuice, InventoryItemId = inv.Mango, Quantity = 200m, UomId = uom.G },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.MangoJuice, InventoryItemId = inv.Milk, Quantity = 50m, UomId = uom.ML },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.MangoJuice, InventoryItemId = inv.Sugar, Quantity = 20m, UomId = uom.G },
            // Orange Juice
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.OrangeJuice, InventoryItemId = inv.Oranges, Quantity = 300m, UomId = uom.G },
            // Beef Shawarma
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.Shawarma, InventoryItemId = inv.Beef, Quantity = 150m, UomId = uom.G },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.Shawarma, InventoryItemId = inv.Bread, Quantity = 1m, UomId = uom.Pcs },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.Shawarma, InventoryItemId = inv.Vegetables, Quantity = 50m, UomId = uom.G },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.Shawarma, InventoryItemId = inv.Tahini, Quantity = 20m, UomId = uom.G },
            // Fattah
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.Fattah, InventoryItemId = inv.Rice, Quantity = 200m, UomId = uom.G },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.Fattah, InventoryItemId = inv.Beef, Quantity = 150m, UomId = uom.G },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.Fattah, InventoryItemId = inv.Broth, Quantity = 100m, UomId = uom.ML },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = products.Fattah, InventoryItemId = inv.Bread, Quantity = 1m, UomId = uom.Pcs });
    }
    /// <summary>
    /// Sample device config for operational flow test.
    /// Align <see cref="SampleKitchenPrinterHostId"/> with <c>Settings:KitchenPrinter:hostId</c> (used for remote device map) or the dispatcher will not see this printer.
    /// </summary>
    private static Guid SeedKitchenPrinter(ITenantDbContext db, Guid tenantId, Guid branchId, DateTime now)
    {
        // Arguments are positional, so their order must follow Printer.Create's parameters. The
        // host id comes from the constant so the configured value is kept in one place.
        var printer = Printer.Create(
            tenantId,
            branchId,
            "kitchen-printer",
            "طابعة المطبخ",
            "Kitchen Printer",
            "Kitchen",
            80,
            true,
            false,
            SampleKitchenPrinterHostId,
            connectionKind: default);
        db.Printers.Add(printer);
        // The printer is only added to the context. It reaches the database with the caller's next
        // save.
        return printer.Id;
    }

    /// <summary>
    /// Public so it can be used apart from the full seed. It adds at most one rule and does not
    /// save, so the caller must call SaveChangesAsync.
    /// </summary>
    public static async Task SeedAdditionalRulesAsync(ITenantDbContext db, Guid tenantId, DateTime now,
        CancellationToken ct = default)
    {
        // AnyAsync queries the database, so a matching rule that is added but not yet saved is not
        // seen. Two calls before a save would queue two rules.
        var exists = await db.RuleDefinitions.AnyAsync(
            r => r.TenantId == tenantId && r.Name == "Send to KDS on order submit", ct);
        // The guard matches only this tenant and this exact name. A rule under any other name does
        // not prevent the add.
        if (!exists)
        {
            db.RuleDefinitions.Add(Alnerio.Application.Automation.SystemRuleDefaults.CreateKdsSendRule(tenantId));
        }
    }


    /// <summary>
    /// Holds the ids of the five units looked up by name, in the same order as in GetUomIdsAsync.
    /// </summary>
    private record UomIds(Guid Kg, Guid G, Guid L, Guid ML, Guid Pcs);
    /// <summary>
    /// Filled by array position in SeedInventoryItems, so the parameter order must follow the item
    /// array.
    /// </summary>
    private record InventoryIds(Guid CoffeeBeans, Guid Tea, Guid Sugar, Guid Mango, Guid Milk, Guid Oranges,
        Guid Beef, Guid Bread, Guid Vegetables, Guid Tahini, Guid Rice, Guid Broth);
    /// <summary>
    /// Filled directly from the named Guids in SeedProducts, then read by SeedRecipes to link
    /// recipe lines.
    /// </summary>
    private record ProductIds(Guid TurkishCoffee, Guid Tea, Guid MangoJuice, Guid OrangeJuice, Guid Shawarma, Guid Fattah);
}
