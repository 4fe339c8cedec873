/*
 * Seeds an empty desktop database once, and does nothing if any user row already exists. It writes
 * an owner user, a tenant and the owner link to the catalog database, sets the scoped tenant
 * context, and initializes the tenant database through TenantInitializer. In first-run mode the
 * owner is inactive with no password hash and the tenant name is empty, so setup stays unfinished.
 * Otherwise the tenant is marked complete for "fnb", the dev sample starter runs, and
 * SeedFnbDataAsync and SeedDemoUsersAsync add sample stock, recipes and role-bound users. Any
 * failure removes the catalog rows tied to the new tenant and owner and rethrows, so the next
 * launch finds no users and seeds again.
 */
using Alnerio.Application.Automation;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Application.Identity.Services;
using Alnerio.Application.Seeding;
using Alnerio.Infrastructure.Sqlite.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Catalog.Enums;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Identity.Enums;
using Alnerio.Domain.Inventory;
using Alnerio.Domain.Inventory.Aggregates;
using Alnerio.Domain.Inventory.Entities;

namespace Alnerio.Infrastructure.Sqlite.Seeding;

/// <summary>
/// Seeds the desktop's one-time data on an empty database: the owner account and its tenant.
/// When the first-run flag is present, or development seeding is not allowed, only a pending
/// owner and an empty tenant are created so the browser Setup wizard runs. Otherwise the
/// development owner, the F&amp;B sample catalog and demo users are seeded.
/// </summary>
public static class DesktopSeeder
{
    /// <summary>
    /// allowDevSeed never stops seeding; when it is false and the database is empty, the method
    /// still seeds, but in first-run mode.
    /// </summary>
    public static async Task SeedAsync(IServiceProvider services, ILogger logger, bool allowDevSeed)
    {
        // Both database contexts and the tenant context set below belong to this scope and are
        // disposed when SeedAsync returns.
        using var scope = services.CreateScope();
        var catalogDb = scope.ServiceProvider.GetRequiredService<DesktopCatalogDbContext>();
        var passwordHasher = scope.ServiceProvider.GetRequiredService<IPasswordHasher>();
        var tenantDb = scope.ServiceProvider.GetRequiredService<ITenantDbContext>();
        var firstRun = scope.ServiceProvider.GetRequiredService<DesktopFirstRunFlag>();

        // The seeded check looks only at Users, so a database holding any user counts as seeded
        // even if it has no tenant.
        if (await catalogDb.Users.AnyAsync())
        {
            logger.LogInformation("Desktop database already seeded, skipping");
            return;
        }

        // Cases: flag present gives first run; flag absent with allowDevSeed false gives first
        // run; only flag absent with allowDevSeed true takes the sample-data path.
        bool isFirstRun = firstRun.IsPresent || !allowDevSeed;
        if (firstRun.IsPresent)
        {
            logger.LogInformation("First-run flag present; skipping sample data and leaving tenant setup incomplete so the browser wizard runs");
        }
        else if (!allowDevSeed)
        {
            logger.LogWarning("Empty database without the first-run flag outside Development; seeding a pending owner (no dev credentials)");
        }

        // The ids are generated before the try block so the catch can delete exactly these rows.
        // branchId is never written to the catalog; it only goes to the tenant context and the
        // tenant database.
        var now = DateTime.UtcNow;
        var userId = Guid.NewGuid();
        var tenantId = Guid.NewGuid();
        Guid branchId = Guid.NewGuid();
        // In first-run mode the owner gets a placeholder email, an empty PasswordHash and IsActive
        // false, leaving the account for the wizard to complete.
        string ownerEmail = isFirstRun ? "pending-owner@setup.local" : "admin@desktop.dev";

        var user = new UserIdentity
        {
            Id = userId,
            Email = ownerEmail,
            FullName = isFirstRun ? "Owner" : "أحمد المدير",
            PasswordHash = isFirstRun ? string.Empty : passwordHasher.Hash("Admin123!"),
            IsActive = !isFirstRun,
            CreatedAt = now
        };
        // Each SaveChangesAsync commits on its own, so the user is stored before the tenant that
        // names it as OwnerUserId, and the link comes last. A failure between saves leaves partial
        // rows, which the catch removes.
        try
        {
            catalogDb.Users.Add(user);
            await catalogDb.SaveChangesAsync();

            var tenant = new TenantRecord
            {
                Id = tenantId,
                Name = isFirstRun ? string.Empty : "مطعم ومشروبات",
                OwnerUserId = userId,
                Status = TenantStatus.Active,
                CreatedAt = now
            };
            catalogDb.Tenants.Add(tenant);
            await catalogDb.SaveChangesAsync();

            catalogDb.TenantUsers.Add(new TenantUser
            {
                UserId = userId,
                TenantId = tenantId,
                Role = TenantUserRole.Owner,
                IsDefaultTenant = true,
                CreatedAt = now
            });
            await catalogDb.SaveChangesAsync();

            logger.LogInformation("Seeded catalog: user {Email}, tenant {TenantName}", ownerEmail, tenant.Name);

            // The wildcard entry is the only permission given to the new owner for the rest of
            // this scope's work against tenantDb.
            var tenantContext = scope.ServiceProvider.GetRequiredService<ICurrentTenantService>();
            tenantContext.SetTenant(tenantId, userId, branchId, new List<string> { "*" });

            // TenantMetadata provides CurrencyCode for branch creation — create before initializer
            tenantDb.TenantMetadata.Add(TenantMetadata.Create(tenantId, tenant.Name, "EGP", "ar-EG"));

            // Receives the same "EGP" currency as the metadata row. The language argument here is
            // "ar", while the metadata row uses the locale "ar-EG".
            await TenantInitializer.InitializeAsync(
                tenantId, branchId, userId, user.FullName,
                tenantDb,
                tenant.Name,
                "EGP",
                "ar",
                default,
                null,
                false);

            // Only the development path gets a completed setup and sample data; first-run tenants
            // stop after initialization.
            if (!isFirstRun)
            {
                // The settings row is expected from the initializer. If it is missing, business
                // type, setup completion and vertical features are skipped, but the sample data
                // below is still seeded.
                var tenantSettings = await tenantDb.TenantSettings
                                                   .FirstOrDefaultAsync(s => s.TenantId == tenantId);
                if (tenantSettings is not null)
                {
                    tenantSettings.SetBusinessType("fnb");
                    tenantSettings.MarkSetupComplete();
                    await TenantInitializer.UpdateFeaturesForVerticalAsync(
                        tenantDb, tenantId, "fnb", CancellationToken.None);
                }

                // Applies the dev sample start for "fnb". The bundle applier is built with three
                // null arguments.
                await Alnerio.Application.Setup.ShopTypeStarter.StartAsync(
                    tenantDb, tenantId,
                    Alnerio.Application.Setup.ShopTypeStarter.DevSampleStart("fnb"),
                    new Alnerio.Application.Settings.WorkflowBundles.WorkflowBundleApplier(null, null, null),
                    CancellationToken.None);
                logger.LogInformation("Seeded tenant operational data (ticket states, rules, UoM, printers)");

                // Relies on the "g", "mL" and "pcs" units already stored for this tenant. A
                // missing unit throws and reaches the catch cleanup.
                await SeedFnbDataAsync(tenantId, branchId, tenantDb);
                logger.LogInformation("Seeded F&B sample data (products, inventory, recipes)");

                // Demo users are tied to roles already present in the tenant database, so this
                // runs after the initializer and the starter.
                await SeedDemoUsersAsync(catalogDb, tenantDb, passwordHasher, tenantId, branchId, now);
                logger.LogInformation("Seeded demo users (manager/cashier/waiter/kitchen)");
                // Returning here skips the first-run log message below.
                return;
            }

            logger.LogInformation("Seeded admin user + empty tenant; wizard will set business type and catalog");
        }
        catch
        {
            // Remove the catalog rows written so far so the next launch seeds again from scratch.
            catalogDb.ChangeTracker.Clear();
            // Clearing the tracker first drops any unsaved entities, so the save below writes only
            // deletions. The linked user ids also catch demo users already committed to the
            // catalog by SeedDemoUsersAsync.
            var linkedUserIds = await catalogDb.TenantUsers.Where(tu => tu.TenantId == tenantId).Select(tu => tu.UserId).ToListAsync();
            catalogDb.TenantUsers.RemoveRange(catalogDb.TenantUsers.Where(tu => tu.TenantId == tenantId));
            catalogDb.Tenants.RemoveRange(catalogDb.Tenants.Where(t => t.Id == tenantId));
            // The linked ids are read before the link rows are marked for removal, so users
            // reachable only through those links are still deleted.
            catalogDb.Users.RemoveRange(catalogDb.Users.Where(u => u.Id == userId || linkedUserIds.Contains(u.Id)));
            await catalogDb.SaveChangesAsync();
            // Rethrows the original exception. If the cleanup save itself fails, that later
            // exception propagates instead.
            throw;
        }
    }

    /// <summary>
    /// Adds every sample row to the tenant context and saves once at the end, so the categories,
    /// stock, products and recipes commit together.
    /// </summary>
    static async Task SeedFnbDataAsync(Guid tenantId, Guid branchId, ITenantDbContext db)
    {
        var now = DateTime.UtcNow;

        var catHotDrinks = Category.Create(tenantId, "مشروبات ساخنة", "Hot Drinks", null, 1);
        var catJuices = Category.Create(tenantId, "عصائر", "Juices", null, 2);
        var catMainDishes = Category.Create(tenantId, "وجبات رئيسية", "Main Dishes", null, 3);

        db.Categories.AddRange(catHotDrinks, catJuices, catMainDishes);

        // The ids are read before any save, so they come from Category.Create. They feed the
        // products and FnbWorkflowSeeder.
        var catHotDrinksId = catHotDrinks.Id;
        var catJuicesId = catJuices.Id;
        var catMainDishesId = catMainDishes.Id;

        var units = await db.UnitsOfMeasurement.Where(u => u.TenantId == tenantId).ToListAsync();
        // First throws if a unit with this exact name is absent.
        var gramId = units.First(u => u.Name == "g").Id;
        var mlId = units.First(u => u.Name == "mL").Id;
        var pcsId = units.First(u => u.Name == "pcs").Id;

        // Tuple fields in order: Arabic name, English name, item code, unit id, opening quantity,
        // and the per-unit value passed with that quantity to stock and movement.
        var materials = new[]
        {
            ("بن قهوة", "Coffee Beans", "RM-COFFEE", gramId, 5000m, 0.3m),
            ("شاي", "Tea Leaves", "RM-TEA", gramId, 3000m, 0.1m),
            ("سكر", "Sugar", "RM-SUGAR", gramId, 10000m, 0.02m),
            ("مانجو", "Mango", "RM-MANGO", gramId, 10000m, 0.08m),
            ("لبن", "Milk", "RM-MILK", mlId, 20000m, 0.03m),
            ("برتقال", "Oranges", "RM-ORANGE", gramId, 15000m, 0.04m),
            ("لحمة بقري", "Beef", "RM-BEEF", gramId, 10000m, 0.35m),
            ("عيش", "Bread", "RM-BREAD", pcsId, 200m, 2m),
            ("خضروات", "Vegetables", "RM-VEG", gramId, 8000m, 0.05m),
            ("طحينة", "Tahini", "RM-TAHINI", gramId, 3000m, 0.1m),
            ("أرز", "Rice", "RM-RICE", gramId, 10000m, 0.03m),
            ("مرقة", "Broth", "RM-BROTH", mlId, 10000m, 0.02m),
        };

        // itemIds follows the order of materials. The recipe deconstruction reads it by position,
        // so reordering materials changes which item each recipe consumes.
        var itemIds = new Guid[materials.Length];
        for (int idx = 0; idx < materials.Length; idx++)
        {
            var m = materials[idx];
            var itemId = Guid.NewGuid();
            itemIds[idx] = itemId;
            var item = InventoryItem.Create(tenantId, m.Item3, m.Item1, m.Item2,
                "Stocked", "Basic", m.Item4, "WeightedAverage", itemId);
            db.InventoryItems.Add(item);

            // The opening quantity is written both as branch stock and as a receive movement, so
            // the balance and the movement history start out equal.
            db.BranchStocks.Add(BranchStock.Create(
                tenantId, StoreRef.Main(branchId), itemId, m.Item5, m.Item6));

            // Opening stock movement
            db.StockMovements.Add(StockMovement.CreateReceive(
                tenantId, StoreRef.Main(branchId), itemId, m.Item5, m.Item4,
                m.Item5, m.Item6, Guid.Empty, null,
                null, null, null, null, null, null, "OpeningStock"));
        }

        // Use indexed references to inventory item IDs for recipes
        var prod1Id = Guid.NewGuid(); // قهوة تركي
        var prod2Id = Guid.NewGuid(); // شاي
        var prod3Id = Guid.NewGuid(); // عصير مانجو
        var prod4Id = Guid.NewGuid(); // عصير برتقال
        var prod5Id = Guid.NewGuid(); // شاورما لحمة
        var prod6Id = Guid.NewGuid(); // فتة

        db.Products.AddRange(
            new Product { Id = prod1Id, TenantId = tenantId, NameAr = "قهوة تركي", NameEn = "Turkish Coffee",
                Price = 25m, CategoryId = catHotDrinksId, ProductType = ProductType.Simple, IsActive = true, CreatedBy = "system", CreatedAt = now },
            new Product { Id = prod2Id, TenantId = tenantId, NameAr = "شاي", NameEn = "Tea",
                Price = 15m, CategoryId = catHotDrinksId, ProductType = ProductType.Simple, IsActive = true, CreatedBy = "system", CreatedAt = now },
            new Product { Id = prod3Id, TenantId = tenantId, NameAr = "عصير مانجو", NameEn = "Mango Juice",
                Price = 35m, CategoryId = catJuicesId, ProductType = ProductType.Simple, IsActive = true, CreatedBy = "system", CreatedAt = now },
            new Product { Id = prod4Id, TenantId = tenantId, NameAr = "عصير برتقال", NameEn = "Orange Juice",
                Price = 30m, CategoryId = catJuicesId, ProductType = ProductType.Simple, IsActive = true, CreatedBy = "system", CreatedAt = now },
            new Product { Id = prod5Id, TenantId = tenantId, NameAr = "شاورما لحمة", NameEn = "Beef Shawarma",
                Price = 65m, CategoryId = catMainDishesId, ProductType = ProductType.Simple, IsActive = true, CreatedBy = "system", CreatedAt = now },
            new Product { Id = prod6Id, TenantId = tenantId, NameAr = "فتة", NameEn = "Fattah",
                Price = 55m, CategoryId = catMainDishesId, ProductType = ProductType.Simple, IsActive = true, CreatedBy = "system", CreatedAt = now }
        );

        // Add recipes
        var (coffeeId, teaId, sugarId, mangoId, milkId, orangeId, meatId, breadId, vegId, tahiniId, riceId, brothId) = (itemIds[0], itemIds[1], itemIds[2], itemIds[3], itemIds[4], itemIds[5], itemIds[6], itemIds[7], itemIds[8], itemIds[9], itemIds[10], itemIds[11]);

        // Quantities are per unit sold. For example, shawarma and fattah each take 150 g of the
        // 10000 g opening beef stock, so together about 66 portions use it up.
        db.ProductRecipes.AddRange(
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod1Id, InventoryItemId = coffeeId, Quantity = 10m, UomId = gramId },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod1Id, InventoryItemId = sugarId, Quantity = 5m, UomId = gramId },

            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod2Id, InventoryItemId = teaId, Quantity = 3m, UomId = gramId },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod2Id, InventoryItemId = sugarId, Quantity = 10m, UomId = gramId },

            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod3Id, InventoryItemId = mangoId, Quantity = 200m, UomId = gramId },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod3Id, InventoryItemId = milkId, Quantity = 50m, UomId = mlId },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod3Id, InventoryItemId = sugarId, Quantity = 20m, UomId = gramId },

            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod4Id, InventoryItemId = orangeId, Quantity = 300m, UomId = gramId },

            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod5Id, InventoryItemId = meatId, Quantity = 150m, UomId = gramId },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod5Id, InventoryItemId = breadId, Quantity = 1m, UomId = pcsId },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod5Id, InventoryItemId = vegId, Quantity = 50m, UomId = gramId },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod5Id, InventoryItemId = tahiniId, Quantity = 20m, UomId = gramId },

            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod6Id, InventoryItemId = riceId, Quantity = 200m, UomId = gramId },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod6Id, InventoryItemId = meatId, Quantity = 150m, UomId = gramId },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod6Id, InventoryItemId = brothId, Quantity = 100m, UomId = mlId },
            new ProductRecipe { Id = Guid.NewGuid(), TenantId = tenantId, ProductId = prod6Id, InventoryItemId = breadId, Quantity = 1m, UomId = pcsId }
        );

        // The KDS send rule is added only on the sample-data path.
        db.RuleDefinitions.Add(SystemRuleDefaults.CreateKdsSendRule(tenantId));

        // The workflow seeder gets the three category ids captured above, before the final save.
        await FnbWorkflowSeeder.SeedAsync(db,
            tenantId,
            branchId,
            catHotDrinksId,
            catJuicesId,
            catMainDishesId,
            null,
            CancellationToken.None);

        // This is the only save in this method, so nothing from it is stored if any earlier step
        // throws.
        await db.SaveChangesAsync();
    }

    static async Task SeedDemoUsersAsync(DesktopCatalogDbContext catalogDb, ITenantDbContext tenantDb, IPasswordHasher passwordHasher, Guid tenantId, Guid branchId, DateTime now)
    {
        // ToDictionaryAsync throws if two roles in this tenant share a name, and that exception
        // reaches the catch in SeedAsync.
        var rolesByName = await tenantDb.Roles.Where(r => r.TenantId == tenantId).ToDictionaryAsync(r => r.Name);

        foreach (var (email, password, roleName, displayName) in new[]
        {
            ("manager@desktop.dev",  "Manager123!",  "Manager", "مدير الفرع"),
            ("cashier@desktop.dev",  "Cashier123!",  "Cashier", "كاشير"),
            ("waiter@desktop.dev",   "Waiter123!",   "Waiter",  "نادل"),
            ("kitchen@desktop.dev",  "Kitchen123!",  "Kitchen", "مطبخ")
        })
        {
            // A role that does not exist means that demo user is skipped without an error.
            if (!rolesByName.TryGetValue(roleName, out var role)) continue;

            var userId = Guid.NewGuid();
            catalogDb.Users.Add(new UserIdentity
            {
                Id = userId,
                Email = email,
                FullName = displayName,
                PasswordHash = passwordHasher.Hash(password),
                IsActive = true,
                CreatedAt = now
            });

            // Demo users are catalog members with a non-default tenant link, unlike the owner's
            // Owner link.
            catalogDb.TenantUsers.Add(new TenantUser { UserId = userId, TenantId = tenantId, Role = TenantUserRole.Member, IsDefaultTenant = false, CreatedAt = now });

            // The profile receives a copy of the role's permissions at creation, and AssignRole
            // records the role id as well.
            var profile  = UserProfile.Create(tenantId, displayName, branchId, role.Permissions.ToList(), "system", userId);
            profile.AssignRole(role.Id);
            tenantDb.UserProfiles.Add(profile);
        }

        // The catalog is saved before the tenant database. If the second save fails, the committed
        // catalog users are still linked to the tenant, so the catch in SeedAsync deletes them.
        await catalogDb.SaveChangesAsync();
        await tenantDb.SaveChangesAsync();
    }
}
