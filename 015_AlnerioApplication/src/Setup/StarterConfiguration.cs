using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.WorkflowBundles;
using Alnerio.Domain.Settings;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Setup;

/// <summary>
/// The starter skeleton the tenant seed leaves behind: the default "in_store" ticket type and the
/// department paired with it. <see cref="InspectAsync"/> recognises it only while it is untouched;
/// <see cref="RemoveAsync"/> takes exactly those two rows away so a serving mode can take their place.
/// </summary>
public static class StarterConfiguration
{
    /// <summary>The code the seed gives its default ticket type.</summary>
    public const string TicketTypeCode = "in_store";

    /// <summary>The seed's ticket type and its paired department.</summary>
    public sealed record Starter(Guid TicketTypeId, Guid DepartmentId);

    /// <summary>The untouched starter, or null with the reason it was not recognised.</summary>
    public sealed record Inspection(Starter? Starter, string? SkipReason);

    /// <summary>
    /// The dataset is untouched when its only ticket type is the seed's default "in_store" type, its
    /// only department is that type's default pair, and no ticket has been taken yet.
    /// </summary>
    public static async Task<Inspection> InspectAsync(ITenantDbContext db, Guid tenantId, CancellationToken ct)
    {
        var types = await db.TicketTypes.AsNoTracking().Where(t => t.TenantId == tenantId).ToListAsync(ct);
        var departments = await db.Departments.AsNoTracking().Where(d => d.TenantId == tenantId).ToListAsync(ct);

        if (types.Count != 1 || departments.Count != 1)
            return new Inspection(null, "configured");
        var type = types[0];
        var department = departments[0];
        if (type.Code != TicketTypeCode || !type.IsDefault || !type.IsActive
            || department.TicketTypeId != type.Id || !department.IsDefault || !department.IsActive
            || department.BootstrapKey != WellKnownDepartments.BootstrapKeyFor(type.Id))
            return new Inspection(null, "configured");

        if (await db.Tickets.AsNoTracking().AnyAsync(t => t.TenantId == tenantId, ct))
            return new Inspection(null, "has_tickets");

        return new Inspection(new Starter(type.Id, department.Id), null);
    }

    /// <summary>True when the floor screen a Dine-In bundle would build already exists.</summary>
    public static Task<bool> FloorExistsAsync(ITenantDbContext db, Guid tenantId, CancellationToken ct) =>
        db.EntityScreens.AsNoTracking().AnyAsync(s => s.TenantId == tenantId
            && (s.Name == WorkflowBundleCatalog.FloorScreenName || s.Name == WorkflowBundleCatalog.FloorScreenNameEn), ct);

    /// <summary>True when the shared table entity type has been switched off.</summary>
    public static Task<bool> TableTypeInactiveAsync(ITenantDbContext db, Guid tenantId, CancellationToken ct) =>
        db.EntityTypes.AsNoTracking().AnyAsync(e => e.TenantId == tenantId
            && e.BootstrapKey == WorkflowBundleCatalog.TableEntityTypeKey && !e.IsActive, ct);

    /// <summary>Deletes the inspected ticket type and its department in one save.</summary>
    public static async Task RemoveAsync(ITenantDbContext db, Guid tenantId, Starter starter, CancellationToken ct)
    {
        var department = await db.Departments.SingleAsync(d => d.TenantId == tenantId && d.Id == starter.DepartmentId, ct);
        var type = await db.TicketTypes.SingleAsync(t => t.TenantId == tenantId && t.Id == starter.TicketTypeId, ct);
        db.Departments.Remove(department);
        db.TicketTypes.Remove(type);
        await db.SaveChangesAsync(ct);
    }
}
