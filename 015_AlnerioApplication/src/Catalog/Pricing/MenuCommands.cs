/*
 * Handles creating, updating and deleting menus. Create and update follow the same order: build
 * the menu or load and rename it, check that its Arabic name is unused, replace its category and
 * product entries, save through the price-list writer with the collision detector, then read the
 * menu back. Delete begins or joins a transaction and locks the menu row. It then refuses to
 * remove a menu that any department still uses, so the check and the removal cannot be split by a
 * concurrent link.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Catalog;
using Alnerio.Domain.Catalog.Pricing;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Catalog.Pricing;

public sealed class CreateMenuCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    IPricingCollisionDetector collisions,
    TimeProvider clock)
    : IRequestHandler<CreateMenuCommand, MenuDto>
{
    public async Task<MenuDto> Handle(CreateMenuCommand request, CancellationToken ct)
    {
        Menu menu = Menu.Create(tenant.TenantId, request.NameAr, request.NameEn, clock.GetUtcNow().UtcDateTime);
        // Passing self as null means any existing menu with this Arabic name is a clash.
        await MenuWriter.EnsureNameFreeAsync(db, menu.NameAr, self: null, ct);
        db.Menus.Add(menu);
        await MenuWriter.ReplaceEntriesAsync(db, tenant.TenantId, menu, request.CategoryIds, request.ProductIds, ct);
        // Changes are saved through the price-list writer with the collision detector instead of a
        // direct SaveChangesAsync.
        await PriceListWriter.SaveAsync(db, collisions, ct);
        // The result is read back by id rather than built from the in-memory menu.
        return await MenuWriter.ReadAsync(db, menu.Id, ct);
    }
}

public sealed class UpdateMenuCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    IPricingCollisionDetector collisions,
    TimeProvider clock)
    : IRequestHandler<UpdateMenuCommand, MenuDto>
{
    public async Task<MenuDto> Handle(UpdateMenuCommand request, CancellationToken ct)
    {
        // An id that matches no menu in the context ends the update with NotFoundException.
        Menu menu = await db.Menus.FirstOrDefaultAsync(m => m.Id == request.Id, ct)
            ?? throw new NotFoundException(nameof(Menu), request.Id);
        menu.Rename(request.NameAr, request.NameEn, clock.GetUtcNow().UtcDateTime);
        // Passing the menu's own id lets it keep its current name while still rejecting a name
        // used by another menu.
        await MenuWriter.EnsureNameFreeAsync(db, menu.NameAr, self: menu.Id, ct);
        await MenuWriter.ReplaceEntriesAsync(db, tenant.TenantId, menu, request.CategoryIds, request.ProductIds, ct);
        await PriceListWriter.SaveAsync(db, collisions, ct);
        return await MenuWriter.ReadAsync(db, menu.Id, ct);
    }
}

public sealed class DeleteMenuCommandHandler(ITenantDbContext db)
    : IRequestHandler<DeleteMenuCommand, Unit>
{
    public async Task<Unit> Handle(DeleteMenuCommand request, CancellationToken ct)
    {
        Menu menu = await db.Menus.FirstOrDefaultAsync(m => m.Id == request.Id, ct)
            ?? throw new NotFoundException(nameof(Menu), request.Id);

        // When this is null, the method neither commits nor disposes a transaction; it does both
        // only for one it receives here.
        Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? tx = await StoreTransactions.BeginOrJoinAsync(db, ct);
        try
        {
            // Serialise the check-and-delete so a linking department cannot slip in between.
            if (!await PricingLocks.LockMenuAsync(db, menu.Id, ct))
            {
                // A failed lock is reported as not found, the same as a missing menu.
                throw new NotFoundException(nameof(Menu), request.Id);
            }

            // Departments are read after the lock, so the in-use check sees links made before it.
            List<PricingDepartmentRefDto> users = (await PricingDepartments.ByMenuAsync(db, ct))
                .GetValueOrDefault(menu.Id) ?? [];
            if (users.Count > 0)
            {
                // The error's Details lists the departments that use the menu, in
                // PricingDepartmentRefDto form.
                throw new DomainException("MENU_IN_USE", "Departments still use this menu.")
                {
                    Details = new { Departments = users },
                };
            }

            db.Menus.Remove(menu);
            // The removal is saved before the commit so it belongs to the transaction.
            await db.SaveChangesAsync(ct);
            if (tx is not null)
                await tx.CommitAsync(ct);
            return Unit.Value;
        }
        finally
        {
            // Disposing a transaction that was never committed, as when an exception was thrown,
            // rolls back the removal.
            if (tx is not null)
                await tx.DisposeAsync();
        }
    }
}
