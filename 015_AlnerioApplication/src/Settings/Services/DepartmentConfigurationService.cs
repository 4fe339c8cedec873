using System.Data;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Settings.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Alnerio.Application.Settings.Services;

/// <summary>
/// Write-path helpers for department configuration – the cross-entity validation
/// and set-invariant logic for department writes.
/// </summary>
public static class DepartmentConfigurationService
{
    /// <summary>
    /// Validates the references a department write makes. The caller owns
    /// <c>SaveChangesAsync</c>.
    ///
    /// This method reads the screen table directly rather than adding anything
    /// to the change-tracker.
    /// </summary>
    public static async Task<TicketType> ValidateForWriteAsync(
        ITenantDbContext db, Guid tenantId, Guid ticketTypeId,
        DepartmentEntryMode entryMode, IReadOnlyCollection<Guid> screenIds,
        CancellationToken ct = default)
    {
        // The tenant filter makes an id from another tenant look the same as a missing one.
        var type = await db.TicketTypes
            .FirstOrDefaultAsync(t => t.Id == ticketTypeId && t.TenantId == tenantId, ct)
            ?? throw new NotFoundException("TicketType", ticketTypeId);

        // A ticket type must be active to be assigned, including when a department is re-saved
        // with a type that has since been deactivated.
        if (!type.IsActive)
        {
            throw new DomainException("DEPARTMENT_TICKET_TYPE_INACTIVE",
                "A department must reference an active ticket type.");
        }

        // Screen references are only checked in screen entry mode. In other modes screenIds is
        // ignored, even if it names screens that don't exist.
        if (entryMode == DepartmentEntryMode.EntityScreen)
        {
            await EnsureUsableScreenAsync(db, tenantId, screenIds, ct);
        }

        return type;
    }

    /// <summary>
    /// Deactivates a department, enforcing the tenant's "at least one active department
    /// must remain" invariant. Runs under a <see cref="IsolationLevel.Serializable"/>
    /// transaction: without it READ COMMITTED lets each of two concurrent deactivations
    /// count "at least one other active department" from its own snapshot, and both saves
    /// succeed – leaving the tenant with no active department.
    /// </summary>
    public static async Task DeactivateAsync(
        ITenantDbContext db, Guid tenantId, Guid departmentId, CancellationToken ct = default)
    {
        var tx = await BeginSerializableIfNoneAsync(db, ct);
        try
        {
            var department = await db.Departments
                .FirstOrDefaultAsync(d => d.Id == departmentId && d.TenantId == tenantId, ct)
                ?? throw new NotFoundException("Department", departmentId);

            // Returns without saving or committing. The transaction is then disposed uncommitted,
            // which is harmless because nothing was written.
            if (!department.IsActive) return; // already inactive – nothing to do

            // This count runs inside the Serializable transaction, so a concurrent deactivation of
            // the other department conflicts instead of both succeeding.
            var hasOtherActive = await db.Departments.AnyAsync(
                d => d.TenantId == tenantId && d.Id != departmentId && d.IsActive, ct);
            if (!hasOtherActive)
            {
                throw new DomainException("CANNOT_DEACTIVATE_LAST_DEPARTMENT",
                    "Cannot deactivate the only active department. Create another one first.");
            }

            department.Deactivate();
            await db.SaveChangesAsync(ct);

            // A null tx means an outer transaction owns the commit, so only this method's own
            // transaction is committed here.
            if (tx is not null)
            {
                await tx.CommitAsync(ct);
            }
        }
        finally
        {
            if (tx is not null) await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Makes the department the tenant's default, transferring the flag within a single
    /// save so the at-most-one-default invariant is never observed broken. Runs under
    /// <see cref="IsolationLevel.Serializable"/> so two concurrent calls cannot each leave
    /// themselves as the default.
    /// </summary>
    public static async Task SetDefaultAsync(
        ITenantDbContext db, Guid tenantId, Guid departmentId, CancellationToken ct = default)
    {
        var tx = await BeginSerializableIfNoneAsync(db, ct);
        try
        {
            // Load the target plus the current default (usually the same department) in
            // one query: we touch at most two rows, and both must be tracked so that
            // flipping IsDefault off and on in the same save is recognised correctly.
            var involved = await db.Departments
                .Where(d => d.TenantId == tenantId && (d.Id == departmentId || d.IsDefault))
                .ToListAsync(ct);

            var target = involved.FirstOrDefault(d => d.Id == departmentId)
                ?? throw new NotFoundException("Department", departmentId);

            // Rejecting inactive targets keeps the default among active departments.
            if (!target.IsActive)
            {
                throw new DomainException("CANNOT_DEFAULT_INACTIVE_DEPARTMENT",
                    "Cannot make an inactive department the default. Activate it first.");
            }

            // Clears every other default, not just the first one, so a tenant that somehow has
            // several defaults ends up with exactly one.
            foreach (var other in involved.Where(d => d.IsDefault && d.Id != departmentId))
            {
                other.UnmarkDefault();
            }

            // Both flag changes go out in this one save, so no committed state has zero or two
            // defaults.
            target.MarkDefault();
            await db.SaveChangesAsync(ct);

            if (tx is not null)
            {
                await tx.CommitAsync(ct);
            }
        }
        finally
        {
            if (tx is not null) await tx.DisposeAsync();
        }
    }

    /// <summary>
    /// Throws when any active department still uses the ticket type, naming those
    /// departments.
    /// </summary>
    public static async Task EnsureNoActiveDepartmentUsesTicketTypeAsync(
        ITenantDbContext db, Guid tenantId, Guid ticketTypeId, CancellationToken ct = default)
    {
        // Only active departments count. An inactive department that still points at the ticket
        // type does not block removal.
        var using_ = await db.Departments
            .Where(d => d.TenantId == tenantId && d.TicketTypeId == ticketTypeId && d.IsActive)
            .Select(d => d.NameEn)
            .ToListAsync(ct);

        // The message lists every blocking department by name, so the user can repoint all of them
        // in one pass.
        if (using_.Count > 0)
        {
            throw new DomainException("TICKET_TYPE_IN_USE_BY_DEPARTMENT",
                "This ticket type is still used by the department(s): " + string.Join(", ", using_) +
                ". Point them at another type, or deactivate them first.");
        }
    }

    /// <summary>
    /// Removes one entity screen's selection rows and clears defaults that pointed at it,
    /// enforcing that a restricted department is never silently widened to every screen.
    /// </summary>
    /// <remarks>Caller owns save.</remarks>
    public static async Task DetachEntityScreenAsync(
        ITenantDbContext db, Guid tenantId, Guid entityScreenId, CancellationToken ct = default)
    {
        var affected = await db.DepartmentEntityScreens
            .Where(s => s.TenantId == tenantId && s.EntityScreenId == entityScreenId)
            .ToListAsync(ct);

        // Each department is checked once even when it has several selection rows for this screen.
        foreach (var departmentId in affected.Select(s => s.DepartmentId).Distinct())
        {
            var othersExist = await db.DepartmentEntityScreens.AnyAsync(
                s => s.TenantId == tenantId && s.DepartmentId == departmentId
                     && s.EntityScreenId != entityScreenId, ct);

            // A department whose only selection row is this screen would end up with an empty
            // selection, which means every screen. Throwing here keeps a restricted department
            // restricted.
            if (!othersExist)
            {
                var name = await db.Departments
                    .Where(d => d.Id == departmentId)
                    .Select(d => d.NameEn)
                    .FirstOrDefaultAsync(ct) ?? departmentId.ToString();

                throw new DomainException("SELECT_AT_LEAST_ONE_SCREEN",
                    $"This is the only screen the department '{name}' is restricted to. " +
                    $"Deleting it would widen that department to every screen. " +
                    $"Add another screen to it first.");
            }
        }

        // No active department may be left in screen mode with nothing to open. Inactive
        // departments are exempt: being inactive is what stops them mattering.
        var anyOtherScreen = await db.EntityScreens
            .AnyAsync(s => s.TenantId == tenantId && s.Id != entityScreenId, ct);

        // With no other screen left, an empty selection would give an active screen-mode
        // department nothing to open, so those departments block the detach.
        if (!anyOtherScreen)
        {
            var screenModeDepartments = await db.Departments
                .Where(d => d.TenantId == tenantId && d.IsActive
                            && d.EntryMode == DepartmentEntryMode.EntityScreen)
                .Select(d => d.Id)
                .ToListAsync(ct);

            if (screenModeDepartments.Count > 0)
            {
                throw new DomainException("DEPARTMENT_REQUIRES_ENTITY_SCREEN",
                    "This is the last entity screen, and a department still opens the screen " +
                    "view. Change that department's entry mode first.");
            }
        }

        // Rows are only marked for removal, so nothing is deleted unless the caller saves. Every
        // check above runs before this line, so a throw leaves the change-tracker untouched.
        db.DepartmentEntityScreens.RemoveRange(affected);
    }

    private static async Task EnsureUsableScreenAsync(
        ITenantDbContext db, Guid tenantId, IReadOnlyCollection<Guid> screenIds, CancellationToken ct)
    {
        // An empty or null selection means every screen is allowed, so only the existence of some
        // tenant screen is checked.
        if (screenIds is null || screenIds.Count == 0)
        {
            // An empty selection means every screen, so the tenant needs at least one.
            var anyScreen = await db.EntityScreens.AnyAsync(s => s.TenantId == tenantId, ct);
            if (!anyScreen)
            {
                throw new DomainException("DEPARTMENT_REQUIRES_ENTITY_SCREEN",
                    "A department that opens the screen view needs at least one entity screen. " +
                    "Design a screen first, or choose another entry mode.");
            }
            return;
        }

        var distinct = screenIds.Distinct().ToList();
        // Counting in the database after de-duplicating ids means a repeated id cannot make up for
        // a missing one. With ids {A, A, B}, distinct has 2 entries, so 2 matches are needed.
        var found = await db.EntityScreens.CountAsync(
            s => s.TenantId == tenantId && distinct.Contains(s.Id), ct);

        if (found != distinct.Count)
        {
            throw new DomainException("DEPARTMENT_SCREEN_NOT_FOUND",
                "One of the selected entity screens no longer exists.");
        }
    }

    /// <summary>
    /// Opens a Serializable transaction only when none is active; otherwise returns null and the
    /// caller's transaction, with its own isolation level, governs the check. Callers must commit
    /// and dispose only a non-null result.
    /// </summary>
    private static async Task<IDbContextTransaction?> BeginSerializableIfNoneAsync(
        ITenantDbContext db, CancellationToken ct) =>
        db.Database.CurrentTransaction is not null
            ? null
            : await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
}
