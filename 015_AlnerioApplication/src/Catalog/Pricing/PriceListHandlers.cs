/*
 * Handlers that list, read, create, update and delete price lists, all built on the stateless
 * helpers in PriceListWriter. Create and update follow the same order: get the list, check its
 * NameAr is free, reconcile the stored entries with the requested ones, save, then re-read through
 * ReadAsync so the caller gets the saved state. Reads use no-tracking queries and attach the
 * departments that sell at each list, with an empty list where there are none. Delete takes a
 * pricing lock inside a transaction, so the department check and the removal see the same state.
 */
using FluentValidation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Domain.Catalog.Pricing;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Alnerio.Application.Catalog.Pricing;

/// <summary>
/// Holds no state; every helper takes the context, so all changes a handler stages go through the
/// same unit of work.
/// </summary>
internal static class PriceListWriter
{
    /// <summary>
    /// Loads the list or throws NotFoundException, then its entries, the catalogue base prices for
    /// their products and the department map, and builds one row per stored entry.
    /// </summary>
    public static async Task<PriceListDto> ReadAsync(
        ITenantDbContext db, Guid id, CancellationToken ct)
    {
        var list = await db.PriceLists.AsNoTracking().FirstOrDefaultAsync(l => l.Id == id, ct)
            ?? throw new NotFoundException(nameof(PriceList), id);

        var entries = await db.PriceListEntries.AsNoTracking()
            .Where(e => e.PriceListId == id).ToListAsync(ct);

        var bases = await CatalogueBasePrices.LoadAsync(
            db, entries.Select(e => e.ProductId).ToList(), ct);
        var departments = await PricingDepartments.ByPriceListAsync(db, ct);

        var rows = entries.Select(e =>
        {
            // Current is null when the catalogue no longer knows the item. The current base price is
            // then null and the row reads as inactive.
            var current = bases.Of(e.ProductId, e.VariantId, e.ModifierId);
            // A product the catalogue no longer names still yields a row, with an empty name pair
            // instead of a null.
            var product = bases.NameOf(e.ProductId) ?? (string.Empty, string.Empty);
            // A row names its variant if it has one, otherwise its modifier. For example, an empty
            // VariantId with ModifierId M gives child M, while both empty gives a null childName.
            var child = e.VariantId != Guid.Empty ? e.VariantId : e.ModifierId;
            var childName = child == Guid.Empty ? null : bases.NameOf(child);
            return new PriceListEntryDto(e.ProductId, NullIfEmpty(e.VariantId),
                NullIfEmpty(e.ModifierId), e.Price, e.BasePriceAtWrite,
                current?.Price, current?.Active ?? false,
                product.Item1, product.Item2, childName?.Item1, childName?.Item2);
        }).ToList();

        // A list no department sells at gets an empty department list, never null.
        return new PriceListDto(list.Id, list.NameAr, list.NameEn, rows,
            departments.GetValueOrDefault(list.Id) ?? new List<PricingDepartmentRefDto>());
    }

    /// <summary>
    /// The whole <em>list</em> travels, not a delta. Every requested price must
    /// name a product, variant or modifier the catalogue knows, and only once.
    /// The stored entries are then diffed against the request: kept rows are
    /// repriced, dropped rows removed and new rows added.
    /// </summary>
    public static async Task ReplaceEntriesAsync(
        ITenantDbContext db,
        Guid tenantId,
        PriceList list,
        IReadOnlyList<PriceListEntryRequest> requested,
        DateTime now,
        CancellationToken ct)
    {
        // The size cap is checked before any catalogue load, so 5000 prices pass and 5001 are
        // rejected outright.
        if (requested.Count > 5000)
        {
            throw new DomainException("PRICE_LIST_TOO_LARGE",
                $"A price list holds at most {5000} prices.")
            {
                Details = new { MaxEntries = 5000 }
            };
        }

        var bases = await CatalogueBasePrices.LoadAsync(
            db, requested.Select(r => r.ProductId).ToList(), ct);

        // Missing variant or modifier ids become Guid.Empty in the key. That is the form the
        // stored entries compare in below, so a request with a null VariantId matches a stored row
        // whose VariantId is Guid.Empty.
        var wanted = new Dictionary<(Guid, Guid, Guid), PriceListEntryRequest>();
        foreach (var r in requested)
        {
            var key = (r.ProductId, r.VariantId ?? Guid.Empty, r.ModifierId ?? Guid.Empty);
            // TryAdd runs only for items the catalogue knows, and it returns false on the second
            // occurrence of a key. One bad price rejects the whole request before any row is
            // touched.
            if (bases.Of(key.Item1, key.Item2, key.Item3) is null || !wanted.TryAdd(key, r))
            {
                throw new DomainException("PRICE_LIST_ENTRY_INVALID",
                    "A price names a product, variant or modifier that is not there, " +
                    "or names it twice.")
                {
                    Details = new { r.ProductId, r.VariantId, r.ModifierId }
                };
            }
        }

        // AsTracking: reprices and removals need the rows loaded. One list is
        // at most a few thousand rows, held once, and the whole set is rewritten
        // inside this request.
        var stored = await db.PriceListEntries
            .Where(e => e.PriceListId == list.Id).ToListAsync(ct);

        // Removing each matched key from wanted leaves only the brand-new keys in it once this
        // loop ends.
        foreach (var existing in stored)
        {
            if (wanted.Remove((existing.ProductId, existing.VariantId, existing.ModifierId),
                    out var kept))
            {
                // The null-forgiving access holds because every key left in wanted passed the
                // catalogue check above. The current base price is recorded alongside the new
                // price.
                existing.Reprice(kept.Price, bases.Of(existing.ProductId,
                        existing.VariantId, existing.ModifierId)!.Value.Price);
            }
            else
            {
                // Stored rows that are absent from the request are deleted, because the request
                // carries the whole list.
                db.PriceListEntries.Remove(existing);
            }
        }

        // NullIfEmpty turns the Guid.Empty key parts back into nulls for Create.
        foreach (var ((product, variant, modifier), r) in wanted)
        {
            db.PriceListEntries.Add(PriceListEntry.Create(
                tenantId, list.Id, product,
                NullIfEmpty(variant), NullIfEmpty(modifier),
                r.Price, bases.Of(product, variant, modifier)!.Value.Price, now));
        }
    }

    /// <summary>
    /// Compares the trimmed name. Passing a self id skips that list so an update does not collide
    /// with its own name, while null checks against every list.
    /// </summary>
    public static async Task EnsureNameFreeAsync(
        ITenantDbContext db, string nameAr, Guid? self, CancellationToken ct)
    {
        var name = (nameAr ?? string.Empty).Trim();
        var taken = await db.PriceLists.AsNoTracking()
            .AnyAsync(l => l.NameAr == name && (self == null || l.Id != self), ct);
        if (taken)
        {
            throw new ConflictException("PRICE_LIST_NAME_TAKEN",
                "Another price list has this name.") { Details = new { NameAr = name } };
        }
    }

    /// <summary>
    /// A detected DB-level pricing collision surfaces as a
    /// <em>conflict</em> rejection, never as a 500. Any other database error is a
    /// real fault and propagates to the global handler.
    /// </summary>
    public static async Task SaveAsync(
        ITenantDbContext db, IPricingCollisionDetector collisions, CancellationToken ct)
    {
        // Only a DbUpdateException that the detector recognises becomes a conflict. Every other
        // exception propagates unchanged.
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (collisions.IsPricingCollision(ex))
        {
            throw new ConflictException("CONCURRENCY_CONFLICT",
                "Another save changed this at the same time. Refresh and try again.");
        }
    }

    /// <summary>
    /// Inverse of the request key mapping: Guid.Empty means the level is absent.
    /// </summary>
    public static Guid? NullIfEmpty(Guid id) => id == Guid.Empty ? null : id;
}

/// <summary>
/// Returns every list ordered by NameAr, each with its price count and the departments that sell at
/// it.
/// </summary>
public sealed class ListPriceListsQueryHandler
    : IRequestHandler<ListPriceListsQuery, List<PriceListSummaryDto>>
{
    private readonly ITenantDbContext _db;
    public ListPriceListsQueryHandler(ITenantDbContext db) => _db = db;

    public async Task<List<PriceListSummaryDto>> Handle(
        ListPriceListsQuery request, CancellationToken ct)
    {
        // The department map is loaded once and joined in memory per row.
        var departments = await PricingDepartments.ByPriceListAsync(_db, ct);

        // One query, not a count per row: a list can hold thousands of prices.
        var rows = await _db.PriceLists.AsNoTracking()
            .OrderBy(l => l.NameAr)
            .Select(l => new
            {
                l.Id, l.NameAr, l.NameEn,
                Count = _db.PriceListEntries.Count(e => e.PriceListId == l.Id)
            })
            .ToListAsync(ct);

        return rows.Select(l => new PriceListSummaryDto(l.Id, l.NameAr, l.NameEn, l.Count,
            departments.GetValueOrDefault(l.Id) ?? new List<PricingDepartmentRefDto>())).ToList();
    }
}

public sealed class GetPriceListQueryHandler : IRequestHandler<GetPriceListQuery, PriceListDto>
{
    private readonly ITenantDbContext _db;
    public GetPriceListQueryHandler(ITenantDbContext db) => _db = db;

    /// <summary>
    /// Delegates to the shared reader, so a missing id surfaces as NotFoundException.
    /// </summary>
    public Task<PriceListDto> Handle(GetPriceListQuery request, CancellationToken ct) =>
        PriceListWriter.ReadAsync(_db, request.Id, ct);
}

public sealed class CreatePriceListCommandHandler
    : IRequestHandler<CreatePriceListCommand, PriceListDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IPricingCollisionDetector _collisions;
    private readonly TimeProvider _clock;

    public CreatePriceListCommandHandler(ICurrentTenantService tenant, ITenantDbContext db,
        IPricingCollisionDetector collisions, TimeProvider clock)
    {
        _tenant = tenant;
        _db = db;
        _collisions = collisions;
        _clock = clock;
    }

    /// <summary>
    /// The list is added before its entries are staged, and nothing reaches the database until
    /// SaveAsync. A rejected name or entry therefore leaves nothing written by this handler.
    /// </summary>
    public async Task<PriceListDto> Handle(CreatePriceListCommand request, CancellationToken ct)
    {
        // One timestamp is shared by the list and all entries written in this request.
        var now = _clock.GetUtcNow().UtcDateTime;
        var list = PriceList.Create(_tenant.TenantId, request.NameAr, request.NameEn, now);
        // Checks list.NameAr, the value PriceList.Create stored, rather than the raw request name.
        await PriceListWriter.EnsureNameFreeAsync(_db, list.NameAr, null, ct);

        _db.PriceLists.Add(list);
        await PriceListWriter.ReplaceEntriesAsync(
            _db, _tenant.TenantId, list, request.Entries, now, ct);
        await PriceListWriter.SaveAsync(_db, _collisions, ct);

        // Re-reading after the save returns the stored rows, including the base prices recorded at
        // write time.
        return await PriceListWriter.ReadAsync(_db, list.Id, ct);
    }
}

public sealed class UpdatePriceListCommandHandler
    : IRequestHandler<UpdatePriceListCommand, PriceListDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly IPricingCollisionDetector _collisions;
    private readonly TimeProvider _clock;

    public UpdatePriceListCommandHandler(ICurrentTenantService tenant, ITenantDbContext db,
        IPricingCollisionDetector collisions, TimeProvider clock)
    {
        _tenant = tenant;
        _db = db;
        _collisions = collisions;
        _clock = clock;
    }

    public async Task<PriceListDto> Handle(UpdatePriceListCommand request, CancellationToken ct)
    {
        var now = _clock.GetUtcNow().UtcDateTime;
        // Loaded with tracking so that Rename and the entry changes are saved together.
        var list = await _db.PriceLists.FirstOrDefaultAsync(l => l.Id == request.Id, ct)
            ?? throw new NotFoundException(nameof(PriceList), request.Id);

        list.Rename(request.NameAr, request.NameEn, now);
        // The name check runs after Rename, so it tests the new name and excludes this list's own
        // id.
        await PriceListWriter.EnsureNameFreeAsync(_db, list.NameAr, list.Id, ct);
        await PriceListWriter.ReplaceEntriesAsync(
            _db, _tenant.TenantId, list, request.Entries, now, ct);
        await PriceListWriter.SaveAsync(_db, _collisions, ct);

        return await PriceListWriter.ReadAsync(_db, list.Id, ct);
    }
}

public sealed class DeletePriceListCommandHandler : IRequestHandler<DeletePriceListCommand, Unit>
{
    private readonly ITenantDbContext _db;
    public DeletePriceListCommandHandler(ITenantDbContext db) => _db = db;

    public async Task<Unit> Handle(DeletePriceListCommand request, CancellationToken ct)
    {
        // Tracked, because Remove needs the attached entity.
        var list = await _db.PriceLists.FirstOrDefaultAsync(l => l.Id == request.Id, ct)
            ?? throw new NotFoundException(nameof(PriceList), request.Id);

        // Take the pricing lock and re-read the holders under it: a list
        // chosen for a department a moment ago may have gone untagged since.
        // One transaction spanning the lock, the check and the delete.
        var tx = await StoreTransactions.BeginOrJoinAsync(_db, ct);
        try
        {
            // A lock that cannot be taken is reported as not found.
            if (!await PricingLocks.LockPriceListAsync(_db, list.Id, ct))
                throw new NotFoundException(nameof(PriceList), request.Id);

            var users = await PricingDepartments.ByPriceListAsync(_db, ct);
            var holders = users.GetValueOrDefault(list.Id) ?? new List<PricingDepartmentRefDto>();
            // Any remaining holder blocks the delete, and the error lists those departments.
            if (holders.Count > 0)
            {
                throw new DomainException("PRICE_LIST_IN_USE",
                    "Departments still sell at this price list.")
                    { Details = new { departments = holders } };
            }

            _db.PriceLists.Remove(list);
            await _db.SaveChangesAsync(ct);
            // Commit happens only when a transaction handle was returned. With a null handle, this
            // handler neither commits nor disposes anything.
            if (tx is not null) await tx.CommitAsync(ct);
            return Unit.Value;
        }
        finally
        {
            // Disposing an uncommitted EF Core transaction rolls it back, so a thrown in-use or
            // lock error undoes nothing but the lock.
            if (tx is not null)
            {
                await tx.DisposeAsync();
            }
        }
    }
}
