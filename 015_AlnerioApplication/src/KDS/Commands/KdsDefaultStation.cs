/*
 * Clears the default flag from every other station in the given station's tenant and branch, so
 * that the given station can be the branch default.
 */
using System.Linq;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.KDS.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.KDS.Commands;

internal static class KdsDefaultStation
{
    public static async Task ClearOthersAsync(ITenantDbContext db, KdsStation station, CancellationToken ct)
    {
        var others = await db.KdsStations.Where(s => s.TenantId == station.TenantId
            && s.BranchId == station.BranchId
            && s.Id != station.Id
            && s.IsDefault)
            .ToListAsync(ct);
        // This only marks tracked entities; the caller's SaveChangesAsync persists them.
        foreach (var other in others)
            other.ClearDefault();
    }
}
