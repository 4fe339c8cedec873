using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Settings.Enums;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Services;

/// <summary>
/// Syncs a department's screen links to a requested set, changing only the rows that differ.
/// </summary>
public static class DepartmentScreenSelection
{
    public static async Task ReplaceAsync(ITenantDbContext db, Guid tenantId, Guid departmentId,
        DepartmentEntryMode entryMode, IReadOnlyCollection<Guid> screenIds, CancellationToken ct = default)
    {
        var existing = await db.DepartmentEntityScreens
            .Where(s => s.TenantId == tenantId && s.DepartmentId == departmentId)
            .ToListAsync(ct);

        // Outside EntityScreen mode the wanted set is empty, so every existing link is removed.
        var wanted = entryMode == DepartmentEntryMode.EntityScreen ? screenIds.Distinct().ToList() : new List<Guid>();

        // Clearing the links of a department that is EntityScreen and already has screens would
        // widen it to every screen. An empty request for a department with no links yet passes.
        if (wanted.Count == 0 && existing.Count > 0 && entryMode == DepartmentEntryMode.EntityScreen)
            throw new DomainException(
                "SELECT_AT_LEAST_ONE_SCREEN",
                "This department is restricted to specific screens. Clearing the selection would widen it to every screen. Pick at least one screen, or change the entry mode.");

        // Only queues the removes and adds, so the caller must save the changes.
        foreach (var row in existing.Where(r => !wanted.Contains(r.EntityScreenId)))
            db.DepartmentEntityScreens.Remove(row);

        foreach (var id in wanted.Where(id => existing.All(r => r.EntityScreenId != id)))
            db.DepartmentEntityScreens.Add(DepartmentEntityScreen.Create(tenantId, departmentId, id));
    }
}
