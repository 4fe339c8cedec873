/*
 * Seeds a tenant branch's food-and-beverage setup in one transaction: a default ticket numerator,
 * Waiter and Kitchen roles, three KDS stations each routed to one category, and, when a kitchen
 * printer id is given, printer routings and kitchen document targets for the same three
 * categories. SeedAsync joins the caller's open transaction or opens its own serializable one. It
 * queues every addition on the context, saves once, and commits only a transaction it opened. The
 * numerator and document targets are checked before adding; roles, stations and printer routings
 * are added on every call.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing.Documents;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.KDS.Entities;
using Alnerio.Domain.Printing.Entities;
using Alnerio.Domain.Printing.Enums;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Seeding;

public static class FnbWorkflowSeeder
{
    public static async Task SeedAsync(ITenantDbContext db,
        Guid tenantId, Guid branchId,
        Guid hotDrinksCategoryId, Guid juicesCategoryId, Guid mainDishesCategoryId,
        Guid? kitchenPrinterId,
        CancellationToken ct = default)
    {
        // If we're already inside a transaction, don't open a new one —
        // ride the caller's. Otherwise the seeder owns the transaction so a
        // failure either side rolls everything back.
        var ownsTransaction = db.Database.CurrentTransaction == null;
        // tx stays null when borrowing the caller's transaction, so the commit and dispose below
        // are skipped and the caller decides the outcome.
        var tx = ownsTransaction
            ? await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct)
            : null;
        try
        {
            await EnsureDefaultNumeratorAsync(db, tenantId, ct);
            SeedFnbRoles(db, tenantId);
            SeedKdsStations(db, tenantId, branchId, hotDrinksCategoryId, juicesCategoryId, mainDishesCategoryId);
            // The property pattern binds pid only when the printer id has a value.
            if (kitchenPrinterId is { } pid)
            {
                // Kitchen routing only fires when a kitchen printer is given.
                SeedKitchenPrintRouting(db, tenantId, pid, hotDrinksCategoryId, juicesCategoryId, mainDishesCategoryId);
                // Ensure FNB targets the kitchen printer by (printer, category).
                await SeedKitchenDocumentTargetsAsync(db, tenantId, pid, hotDrinksCategoryId, juicesCategoryId, mainDishesCategoryId, ct);
            }
            // A single save flushes all queued rows. If it throws, CommitAsync is never reached
            // and the finally disposes an uncommitted owned transaction, rolling it back.
            await db.SaveChangesAsync(ct);
            if (tx != null) await tx.CommitAsync(ct);
        }
        finally
        {
            if (tx != null) await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Ensures the KitchenOrder document has per-category targets pointing at the
    /// kitchen printer.
    /// </summary>
    private static async Task SeedKitchenDocumentTargetsAsync(
        ITenantDbContext db, Guid tenantId, Guid kitchenPrinterId,
        Guid hotDrinksCategoryId, Guid juicesCategoryId, Guid mainDishesCategoryId,
        CancellationToken ct)
    {
        // The targets are copied into a list so new ones can be appended without touching
        // doc.Targets until SetTargets is called.
        var doc = (await PrintDocumentsBootstrap.EnsureDocumentsAsync(db, tenantId, ct)).Kitchen;
        var targets = doc.Targets.ToList();

        // Only add a target for a category that doesn't already have one for the
        // kitchen printer, so a re-seed doesn't double-print.
        var categoryIds = new[] { hotDrinksCategoryId, juicesCategoryId, mainDishesCategoryId };
        foreach (var catId in categoryIds)
        {
            // A target counts only if it matches destination, printer and category. For example,
            // if hot drinks already targets this printer, only juices and main dishes gain one.
            // Newly appended targets are also checked, so a category id passed twice yields one
            // target.
            var existsForCategory = targets.Any(t =>
                t.Destination == "Printer" &&
                t.PrinterId == kitchenPrinterId &&
                t.CategoryId == catId);
            if (!existsForCategory)
            {
                targets.Add(Domain.Printing.Entities.PrintDocumentTarget.Create(
                    tenantId: tenantId,
                    destination: "Printer",
                    printerId: kitchenPrinterId,
                    copies: 1,
                    categoryId: catId));
            }
        }
        // The list only grows, so a changed count means something was appended; otherwise
        // SetTargets is skipped.
        if (targets.Count != doc.Targets.Count)
            PrintDocumentsBootstrap.SetTargets(db, doc, targets);
    }

    private static void SeedKitchenPrintRouting(ITenantDbContext db, Guid tenantId, Guid kitchenPrinterId, Guid hotDrinksCategoryId, Guid juicesCategoryId, Guid mainDishesCategoryId)
    {
        foreach (var catId in new[] { hotDrinksCategoryId, juicesCategoryId, mainDishesCategoryId })
        {
            // One KitchenTicket routing is added per category with no existence check, so the same
            // category id passed twice yields two rows.
            db.PrinterRoutings.Add(PrinterRouting.Create(tenantId, kitchenPrinterId, catId, PrintFormat.KitchenTicket));
        }
    }

    private static void SeedKdsStations(ITenantDbContext db, Guid tenantId, Guid branchId, Guid hotDrinksCategoryId, Guid juicesCategoryId, Guid mainDishesCategoryId)
    {
        // Hot Kitchen is the default station and sorts first. Each station gets an English and an
        // Arabic name.
        var hotKitchen = KdsStation.Create(tenantId, branchId, "Hot Kitchen", "المطبخ الساخن", sortOrder: 1, isDefault: true);
        var coldStation = KdsStation.Create(tenantId, branchId, "Cold Station", "المحطة الباردة", sortOrder: 2);
        var bar = KdsStation.Create(tenantId, branchId, "Bar", "البار", sortOrder: 3);

        db.KdsStations.AddRange(hotKitchen, coldStation, bar);

        // Station Ids are read before any save. Main dishes go to Hot Kitchen, juices to Cold
        // Station and hot drinks to Bar.
        db.KdsStationRoutings.AddRange(
            KdsStationRouting.ForCategory(tenantId, hotKitchen.Id, mainDishesCategoryId),
            KdsStationRouting.ForCategory(tenantId, coldStation.Id, juicesCategoryId),
            KdsStationRouting.ForCategory(tenantId, bar.Id, hotDrinksCategoryId)
        );
    }

    private static void SeedFnbRoles(ITenantDbContext db, Guid tenantId)
    {
        // Waiter gets POS ticket, shift and customer permissions; Kitchen gets only the two kds
        // permissions.
        db.Roles.Add(Role.Create(tenantId, "Waiter", new List<string>
        {
            "pos:create_ticket", "pos:move_orders", "pos:apply_discount", "pos:void_order",
            "pos:gift_order", "pos:change_ticket_type", "pos:change_ticket_status",
            "shift:open", "shift:close", "customers:view", "customers:manage"
        }));
        db.Roles.Add(Role.Create(tenantId, "Kitchen", new List<string>
        {
            "kds:view", "kds:manage"
        }));
    }

    /// <summary>
    /// Ensures the tenant has a default ticket numerator row.
    /// </summary>
    private static async Task EnsureDefaultNumeratorAsync(ITenantDbContext db, Guid tenantId, CancellationToken ct)
    {
        // AnyAsync queries the database, so a default numerator that was added but not yet saved
        // is not seen.
        var exists = await db.TicketNumerators.AnyAsync(
            n => n.TenantId == tenantId && n.SystemKey == "default", ct);
        if (!exists)
            db.TicketNumerators.Add(TicketNumerator.CreateDefault(tenantId));
    }
}
