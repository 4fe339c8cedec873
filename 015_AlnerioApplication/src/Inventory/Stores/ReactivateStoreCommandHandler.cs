/*
 * Reactivates one of the current tenant's stores and returns its refreshed view. The store is
 * looked up within the tenant, and the request is refused while the store's branch is deactivated.
 * A set-based update then marks the store active and stamps the modification time and user, and
 * StoreReader re-reads the result.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Inventory.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Inventory.Stores;

public sealed class ReactivateStoreCommandHandler : IRequestHandler<ReactivateStoreCommand, StoreDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public ReactivateStoreCommandHandler(ICurrentTenantService tenant, ITenantDbContext db)
        => (_tenant, _db) = (tenant, db);

    public async Task<StoreDto> Handle(ReactivateStoreCommand request, CancellationToken ct)
    {
        // Because of the tenant filter, a store that belongs to another tenant is reported as not
        // found instead of being reactivated.
        var store = await _db.Stores.AsNoTracking()
                        .FirstOrDefaultAsync(s => s.Id == request.StoreId && s.TenantId == _tenant.TenantId, ct)
                        ?? throw new NotFoundException(nameof(Store), request.StoreId);

        // can't come back while the store's branch is itself deactivated
        var branch = await _db.Branches.AsNoTracking().FirstAsync(b => b.Id == store.BranchId, ct);
        if (!branch.IsActive)
        {
            throw new DomainException("BRANCH_INACTIVE", "This branch is deactivated.")
                      { Details = new { branch = branch.Name } };
        }

        var actor = _tenant.UserId.ToString();
        // The !IsActive filter turns a repeat request into a no-op, so ModifiedAt and ModifiedBy
        // stay unchanged. ExecuteUpdateAsync writes straight to the database, so no SaveChanges is
        // needed.
        await _db.Stores.Where(s => s.Id == store.Id && !s.IsActive)
                 .ExecuteUpdateAsync(s => s.SetProperty(x => x.IsActive, true)
                                           .SetProperty(x => x.ModifiedAt, DateTime.UtcNow)
                                           .SetProperty(x => x.ModifiedBy, actor), ct);

        // The store is read again because the copy fetched above is an untracked snapshot taken
        // before the update.
        return await StoreReader.ReadAsync(_db, _tenant.TenantId, store.Id, ct);
    }
}
