using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Services;

/// <summary>
/// Per-user finding of a department to act in — one definition, so callers cannot
/// disagree about what the user is assigned to.
/// </summary>
public static class UserDepartmentAccess
{
    /// <summary>
    /// Every department the user is assigned to, <i>active or not</i>. Exposed because
    /// the default depends on it: a user assigned one now-inactive department is
    /// restricted to it (an empty list would silently widen them to the whole tenant) —
    /// they just can't use it.
    /// </summary>
    public static async Task<List<Guid>> AllAssignedIdsAsync(
        ITenantDbContext db, Guid tenantId, Guid userProfileId, CancellationToken ct = default)
        => await db.UserDepartments.AsNoTracking()
            .Where(a => a.TenantId == tenantId && a.UserProfileId == userProfileId)
            .Select(a => a.DepartmentId)
            .ToListAsync(ct);

    /// <summary>
    /// Any assignment, even to an inactive department, restricts the user; only an empty list
    /// leaves them unrestricted.
    /// </summary>
    public static bool IsRestricted(IReadOnlyCollection<Guid> allAssignedIds) =>
        allAssignedIds.Count > 0;

    /// <summary>Empty list = unrestricted, and every department passes.</summary>
    public static bool IsAssigned(IReadOnlyCollection<Guid> allAssignedIds, Guid departmentId) =>
        !IsRestricted(allAssignedIds) || allAssignedIds.Contains(departmentId);

    /// <summary>
    /// A caller-chosen department. An explicit miss is a mistake and says so.
    /// Returns the department so the caller need not fetch it twice.
    /// </summary>
    public static async Task<Department> EnsureMayUseAsync(
        ITenantDbContext db, Guid tenantId, Guid userProfileId, Guid departmentId,
        CancellationToken ct = default)
    {
        // Filtering on tenant as well as id makes another tenant's department a not-found rather
        // than a forbidden.
        var department = await db.Departments.AsNoTracking()
            .FirstOrDefaultAsync(d => d.Id == departmentId && d.TenantId == tenantId, ct)
            ?? throw new NotFoundException(nameof(Department), departmentId);

        if (!department.IsActive)
            throw new DomainException("DEPARTMENT_INACTIVE", "That department has been deactivated.");

        // Activity is checked before assignment, so an inactive department reports
        // DEPARTMENT_INACTIVE even to a user not assigned to it.
        if (!IsAssigned(await AllAssignedIdsAsync(db, tenantId, userProfileId, ct), departmentId))
            throw new ForbiddenException($"This user is not assigned to the '{department.NameEn}' department.");

        return department;
    }

    /// <summary>
    /// The user's default department. It is returned when the user is assigned to it (or
    /// unrestricted); when the user is assigned to another active department instead, using
    /// the default is forbidden.
    /// </summary>
    public static async Task<Department> EnsureMayUseDefaultAsync(
        ITenantDbContext db, Guid tenantId, Guid userProfileId, Guid defaultDepartmentId,
        CancellationToken ct = default)
    {
        var @default = await db.Departments.AsNoTracking()
            .FirstOrDefaultAsync(d => d.Id == defaultDepartmentId && d.TenantId == tenantId, ct)
            ?? throw new NotFoundException(nameof(Department), defaultDepartmentId);

        if (!@default.IsActive)
            throw new DomainException("DEPARTMENT_INACTIVE", "That department has been deactivated.");

        var assigned = await AllAssignedIdsAsync(db, tenantId, userProfileId, ct);
        // Also returns when the user has no assignments, since an empty list means unrestricted.
        if (IsAssigned(assigned, defaultDepartmentId)) return @default;

        // Assigned only to inactive departments, the user cannot act in any of them, so the
        // default is allowed; any active assignment elsewhere forbids it.
        if (await db.Departments.AsNoTracking().AnyAsync(
            d => d.TenantId == tenantId && d.IsActive && assigned.Contains(d.Id), ct))
            throw new ForbiddenException(
                $"This user is not assigned to the '{@default.NameEn}' department.");

        return @default;
    }
}
