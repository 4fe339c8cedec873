using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Stores;

/// <summary>Creates a store under an active branch of this tenant, after checking that its name
/// is free within that branch.</summary>
public sealed class CreateStoreCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    : IRequestHandler<CreateStoreCommand, StoreDto>
{
    public async Task<StoreDto> Handle(CreateStoreCommand request, CancellationToken ct)
    {
        // The branch is loaded through the tenant-filtered set: a branch id that belongs to
        // another company reads as absent here and the command fails closed instead of creating
        // a store under someone else's branch.
        var branch = await db.Branches
                             .AsNoTracking()
                             .FirstOrDefaultAsync(b => b.Id == request.BranchId && b.TenantId == tenant.TenantId, ct)
                     ?? throw new NotFoundException("Branch", request.BranchId);

        if (!branch.IsActive)
        {
            throw new DomainException("BRANCH_INACTIVE", "This branch is deactivated.")
                { Details = new { BranchName = branch.Name } };
        }

        // The name check runs on store.Name, the value after Store.Create, not on request.Name.
        var store = Store.Create(tenant.TenantId, branch.Id, request.Name);
        store.CreatedBy = tenant.UserId.ToString();

        // Null excludes no store, because a new store has no row of its own yet to skip.
        await StoreNames.EnsureFreeAsync(db, tenant.TenantId, branch.Id, store.Name, null, ct);

        db.Stores.Add(store);
        // StoreNames.SaveAsync gets the tenant, branch, store id and name together with the save.
        await StoreNames.SaveAsync(db, tenant.TenantId, branch.Id, store.Id, store.Name, ct);

        // The result is read back by store id and tenant, after the save.
        return await StoreReader.ReadAsync(db, tenant.TenantId, store.Id, ct);
    }
}

/// <summary>Edits a store's name; the branch it belongs to stays as it is.</summary>
public sealed class UpdateStoreCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
    : IRequestHandler<UpdateStoreCommand, StoreDto>
{
    public async Task<StoreDto> Handle(UpdateStoreCommand request, CancellationToken ct)
    {
        // This query filters on tenant too, so a store id from another tenant reads as absent.
        var store = await db.Stores.FirstOrDefaultAsync(s => s.Id == request.StoreId && s.TenantId == tenant.TenantId, ct)
                    ?? throw new NotFoundException(nameof(Store), request.StoreId);

        store.Rename(request.Name);
        store.ModifiedBy = tenant.UserId.ToString();

        // The store's own id is excluded, so keeping the current name does not count as a clash.
        await StoreNames.EnsureFreeAsync(db, tenant.TenantId, store.BranchId, store.Name, exceptId: store.Id, ct);
        await StoreNames.SaveAsync(db, tenant.TenantId, store.BranchId, store.Id, store.Name, ct);

        return await StoreReader.ReadAsync(db, tenant.TenantId, store.Id, ct);
    }
}
