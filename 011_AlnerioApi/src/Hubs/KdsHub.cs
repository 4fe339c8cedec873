using System.Security.Claims;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.KDS.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Api.Hubs;

/// <summary>
/// Kitchen display feed: a caller joins one station's group (<c>kds:{tenantId}:{stationId}</c>), or every
/// station of a branch, as <see cref="HubAccess.CanJoinKdsStation"/> / <see cref="HubAccess.CanJoinKdsBranch"/> allow.
/// </summary>
[Authorize]
public sealed class KdsHub : Hub<IKdsHubClient>
{
    private readonly IPermissionResolver _permissions;
    private readonly ITenantConnectionResolver _connectionResolver;
    private readonly ITenantDbContextFactory _dbFactory;

    public KdsHub(IPermissionResolver permissions, ITenantConnectionResolver connectionResolver, ITenantDbContextFactory dbFactory)
    {
        _permissions = permissions;
        _connectionResolver = connectionResolver;
        _dbFactory = dbFactory;
    }

    public async Task<bool> JoinStation(Guid stationId)
    {
        var tenantId = HubAccess.ClaimGuid(Context.User, "tenant_id");
        if (tenantId is null) return false;

        var stations = await StationsAsync(tenantId.Value, s => s.Id == stationId);
        var permissions = await HubAccess.PermissionsAsync(Context.User, _permissions, Context.ConnectionAborted);
        Guid? stationBranch = stations.Count == 1 ? stations[0].BranchId : null;
        if (!HubAccess.CanJoinKdsStation(permissions, HubAccess.ClaimGuid(Context.User, "branch_id"), stationBranch))
            return false;

        await Groups.AddToGroupAsync(Context.ConnectionId, $"kds:{tenantId}:{stationId}");
        return true;
    }

    public async Task<bool> JoinBranch(Guid branchId)
    {
        var tenantId = HubAccess.ClaimGuid(Context.User, "tenant_id");
        if (tenantId is null) return false;

        var permissions = await HubAccess.PermissionsAsync(Context.User, _permissions, Context.ConnectionAborted);
        if (!HubAccess.CanJoinKdsBranch(permissions, HubAccess.ClaimGuid(Context.User, "branch_id"), branchId))
            return false;

        foreach (var station in await StationsAsync(tenantId.Value, s => s.BranchId == branchId))
            await Groups.AddToGroupAsync(Context.ConnectionId, $"kds:{tenantId}:{station.Id}");
        return true;
    }

    private async Task<List<(Guid Id, Guid BranchId)>> StationsAsync(
        Guid tenantId, System.Linq.Expressions.Expression<Func<Alnerio.Domain.KDS.Entities.KdsStation, bool>> filter)
    {
        var connectionString = await _connectionResolver.ResolveAsync(tenantId, Context.ConnectionAborted);
        var db = _dbFactory.Create(connectionString);
        try
        {
            var rows = await db.KdsStations.AsNoTracking()
                .Where(s => s.TenantId == tenantId)
                .Where(filter)
                .Select(s => new { s.Id, s.BranchId })
                .ToListAsync(Context.ConnectionAborted);
            return rows.Select(r => (r.Id, r.BranchId)).ToList();
        }
        finally
        {
            if (db is IAsyncDisposable asyncDisposable)
                await asyncDisposable.DisposeAsync();
            else if (db is IDisposable disposable)
                disposable.Dispose();
        }
    }
}
