using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Identity.Services;

/// <summary>
/// Shared rules for assigning <b>departments</b> (Settings' "الإدارات") to a
/// user — the Dept↔User link ("ربط الإدارات بالمستخدم").
///
/// One place for the membership tables so the commands and the query set
/// <i>replace</i> the same every way. Unlike geofences (which are informational),
/// a department assignment is <b>authorization data</b>: it is what a Settings
/// notification audience means by "the users of department X", and what the
/// department-scoped workflow dispatch checks. A wrong replace therefore grants
/// or silently strips departments, so all four call sites share this class.
/// </summary>
public static class UserDepartmentAssignment
{
    /// <summary>
    /// Fails with <c>DEPARTMENT_NOT_FOUND</c> if any id is not one of the
    /// tenant's <b>departments</b> — so a despatcher/attendant cannot be pointed
    /// at a group (دفعة), a مؤسسة or "الشركة الأم", which are different things.
    /// No-op for an empty list.
    /// </summary>
    public static async Task EnsureKnownAsync(
        ITenantDbContext db, Guid tenantId, IReadOnlyCollection<Guid> departmentIds, CancellationToken ct = default)
    {
        // Duplicate ids are collapsed so that each missing id is listed once in the error.
        var wanted = departmentIds.Distinct().ToList();
        // An empty request means no check is needed, so this returns before any query runs.
        if (wanted.Count == 0) return;

        // Only ids are fetched, and without tracking, because this is an existence check and
        // nothing here is modified.
        var existing = await db.Departments.AsNoTracking()
            .Where(d => d.TenantId == tenantId && wanted.Contains(d.Id))
            .Select(d => d.Id)
            .ToListAsync(ct);

        // Any requested id absent from the result is reported, including ids that belong to
        // another tenant, since the query only matched this tenant's departments.
        var missing = wanted.Except(existing).ToList();
        if (missing.Count > 0)
            throw new DomainException(
                "DEPARTMENT_NOT_FOUND",
                $"No such department: {string.Join(", ", missing)}.");
    }

    /// <summary>
    /// Brings the user's department set to exactly <paramref name="departmentIds"/>,
    /// matching the create contract's semantics: added ids are linked, removed
    /// ones unlinked, already-selected ones left untouched. An empty collection
    /// clears every assignment — create has always treated "no departments
    /// supplied" as "unassigned", so edit matches rather than silently keeping
    /// a department the edit form no longer shows.
    ///
    /// <para>
    /// Removal is a hard delete by design: <see cref="UserDepartment"/> has no
    /// <c>RequireDelete</c> registration and no soft-delete filter, so the row is
    /// erased outright rather than flipped inactive. That matches
    /// <c>UserGeofence</c> and the M:N-membership norm (a link that no longer
    /// exists is represented by its absence, not an <c>IsActive = false</c>
    /// tombstone); if unlink history is ever required it must come in together
    /// with new columns on this table, not as a side effect of changed usage.
    /// </para>
    /// </summary>
    public static async Task ReplaceAsync(
        ITenantDbContext db, Guid tenantId, Guid userProfileId,
        IReadOnlyCollection<Guid> departmentIds, CancellationToken ct = default)
    {
        // Duplicates are dropped first so that a repeated id cannot queue two Add calls for the
        // same department.
        var wanted = departmentIds.Distinct().ToList();

        // Fail before touching the existing set, on the create path's
        // DEPARTMENT_NOT_FOUND code — never let a bad id drop an assignment.
        if (wanted.Count > 0)
            await EnsureKnownAsync(db, tenantId, wanted, ct);

        var existing = await db.UserDepartments
            .Where(a => a.TenantId == tenantId && a.UserProfileId == userProfileId)
            .ToListAsync(ct);

        // These rows are tracked, unlike the read queries, because Remove needs tracked entities.
        // Nothing is written until the caller saves, so the removals and additions land together.
        foreach (var row in existing.Where(r => !wanted.Contains(r.DepartmentId)))
            db.UserDepartments.Remove(row);

        // Only ids with no existing row are added, so an id already linked keeps its current row
        // and is never duplicated. With existing {A, B} and wanted {B, C}, A is removed, C is
        // added and B is untouched.
        foreach (var id in wanted.Where(id => existing.All(r => r.DepartmentId != id)))
            db.UserDepartments.Add(UserDepartment.Create(tenantId, userProfileId, id));
    }

    /// <summary>
    /// This user's department assignments: the ACTIVE departments, in
    /// Settings' display order. Assignments pointing at a deactivated
    /// department resurface the instant it is reactivated, exactly like the
    /// geofence link.
    /// </summary>
    public static async Task<List<AssignedDepartmentDto>> LoadAsync(
        ITenantDbContext db, Guid tenantId, Guid userProfileId, CancellationToken ct = default)
    {
        // The join on tenant-scoped departments drops links whose department is not found for this
        // tenant. The Id tie-break keeps the order deterministic when SortOrder values are equal.
        return await db.UserDepartments.AsNoTracking()
            .Where(a => a.TenantId == tenantId && a.UserProfileId == userProfileId)
            .Join(db.Departments.AsNoTracking().Where(d => d.TenantId == tenantId),
                a => a.DepartmentId,
                d => d.Id,
                (a, d) => new { d.Id, d.NameAr, d.NameEn, d.SortOrder, d.IsActive })
            .OrderBy(d => d.SortOrder).ThenBy(d => d.Id)
            .Select(d => new AssignedDepartmentDto(d.Id, d.NameAr, d.NameEn, d.IsActive))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Every given user's department assignments in ONE query, for the list
    /// views — the same batching the geofence list uses, so either list costs a
    /// single extra query rather than one per row.
    /// </summary>
    public static async Task<Dictionary<Guid, List<AssignedDepartmentDto>>> LoadManyAsync(
        ITenantDbContext db, Guid tenantId, IReadOnlyCollection<Guid> userProfileIds,
        CancellationToken ct = default)
    {
        // With no users there is nothing to look up, so this returns an empty dictionary without a
        // database round trip.
        if (userProfileIds.Count == 0) return new();

        // The ids are copied into a List so the query translates Contains over a concrete
        // collection.
        var ids = userProfileIds.ToList();
        var rows = await db.UserDepartments.AsNoTracking()
            .Where(a => ids.Contains(a.UserProfileId))
            .Join(db.Departments.AsNoTracking().Where(d => d.TenantId == tenantId),
                a => a.DepartmentId,
                d => d.Id,
                (a, d) => new { a.UserProfileId, d.Id, d.NameAr, d.NameEn, d.SortOrder, d.IsActive })
            .ToListAsync(ct);

        // Ordering happens in memory for each user, by SortOrder and then by Id, so departments
        // with equal SortOrder still come back in a stable order. Users with no joined rows are
        // absent from the dictionary rather than mapped to an empty list.
        return rows.GroupBy(r => r.UserProfileId)
            .ToDictionary(g => g.Key, g => g
                .OrderBy(r => r.SortOrder).ThenBy(r => r.Id)
                .Select(r => new AssignedDepartmentDto(r.Id, r.NameAr, r.NameEn, r.IsActive))
                .ToList());
    }
}
