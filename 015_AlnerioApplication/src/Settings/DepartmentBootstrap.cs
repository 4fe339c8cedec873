using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.Settings;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Settings.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings;

/// <summary>
/// One-shot startup pass that converts each tenant's existing ticket types into departments
/// on the first boot after the rename to "Departments". Idempotent — tenants that already
/// have at least one department are skipped.
///
/// Rules per ticket type:
///   • type.RequiresCustomer == true → Dispatch mode. Entry mode is derived from
///     <see cref="TicketType.RequiresCustomer"/> rather than stored, so the department
///     inherits its type's customer/address collection without anyone needing to sync the
///     two by hand.
///   • else type.IsDefault AND any entity screen exists → Orders mode
///     (operational POS with custom screens; ExpressPosView would be overkill).
///   • else → Simple mode (express cashier POS).
///
/// Exactly one of the resulting departments is flagged as default. If no source type was
/// flagged default, the first created department takes the slot.
///
/// Also links every existing ticket (DepartmentId IS NULL, TicketTypeId set) to its
/// mapped department — required by the new "department is required on every ticket"
/// invariant.
/// </summary>
public static class DepartmentBootstrap
{
    /// <summary>
    /// Any existing department, active or not, makes the whole pass a no-op. That check is the
    /// idempotence guard, so a rerun never duplicates departments.
    /// </summary>
    public static async Task RunAsync(ITenantDbContext db, Guid tenantId, ILogger logger, CancellationToken ct = default)
    {
        if (await db.Departments.AnyAsync(d => d.TenantId == tenantId, ct)) return;

        // The SortOrder order with Id as a tiebreaker is deterministic, so the fallback default, the
        // first active department created, is stable across runs.
        var types = await db.TicketTypes
            .Where(t => t.TenantId == tenantId && (t.IsActive
                || db.Tickets.Any(k => k.TenantId == tenantId && k.DepartmentId == null && k.TicketTypeId == t.Id)))
            .OrderBy(t => t.SortOrder)
            .ThenBy(t => t.Id)
            .ToListAsync(ct);

        // Inactive types are included only when unlinked tickets still use them, and their
        // departments stay inactive. With no active type, nothing is created.
        if (!types.Any(t => t.IsActive)) return;

        var anyScreen = await db.EntityScreens.AnyAsync(s => s.TenantId == tenantId, ct);

        // The pass joins a caller's transaction when one exists, and otherwise runs in its own
        // serializable one, so the department inserts and the ticket links commit together.
        var tx = db.Database.CurrentTransaction is null
            ? await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct)
            : null;
        try
        {
            var created = new List<(Department Dept, Guid TicketTypeId)>();

            foreach (var type in types)
            {
                var entryMode = MapEntryMode(type, anyScreen);
                var dept = Department.Create(
                    tenantId, type.NameAr, type.NameEn, type.Color, type.Icon,
                    ticketTypeId: type.Id, entryMode: entryMode, sortOrder: type.SortOrder,
                    ticketTypeRequiresCustomer: type.RequiresCustomer,
                    bootstrapKey: WellKnownDepartments.BootstrapKeyFor(type.Id));
                if (!type.IsActive) dept.Deactivate();
                else if (type.IsDefault) dept.MarkDefault();
                db.Departments.Add(dept);
                created.Add((dept, type.Id));
            }

            // Guarantee exactly one default even when no source type was flagged.
            if (!created.Any(c => c.Dept.IsDefault)) created.First(c => c.Dept.IsActive).Dept.MarkDefault();

            // The departments are saved before tickets are linked, because ExecuteUpdateAsync runs
            // straight against the database and needs the department rows to exist.
            await db.SaveChangesAsync(ct);

            foreach (var (dept, ticketTypeId) in created)
            {
                // An empty ticket-type id is skipped, so its department links no tickets.
                if (ticketTypeId == Guid.Empty) continue;
                // Only tickets with no department are set, so a ticket that already has one keeps
                // it.
                await db.Tickets
                    .Where(t => t.TenantId == tenantId && t.DepartmentId == null && t.TicketTypeId == ticketTypeId)
                    .ExecuteUpdateAsync(s => s.SetProperty(t => t.DepartmentId, dept.Id), ct);
            }

            if (tx is not null) await tx.CommitAsync(ct);
            logger.LogInformation(
                "DepartmentBootstrap: created {Count} department(s) for tenant {TenantId} from its ticket types",
                created.Count, tenantId);
        }
        finally
        {
            if (tx is not null) await tx.DisposeAsync();
        }
    }

    /// <summary>Resolves the tenant id from tenant_metadata.</summary>
    public static async Task RunAsync(ITenantDbContext db, ILogger logger, CancellationToken ct = default)
    {
        // Reads the first tenant_metadata row; with no row, the id is Guid.Empty and the pass does
        // nothing.
        var tenantId = await db.TenantMetadata.Select(m => m.TenantId).FirstOrDefaultAsync(ct);
        if (tenantId == Guid.Empty) return;
        await RunAsync(db, tenantId, logger, ct);
    }

    /// <summary>
    /// Rules are checked in order: a type requiring a customer is always Customers, even when it is
    /// the default.
    /// </summary>
    private static DepartmentEntryMode MapEntryMode(TicketType type, bool anyScreen)
    {
        if (type.RequiresCustomer) return DepartmentEntryMode.Customers;
        if (type.IsDefault && anyScreen) return DepartmentEntryMode.EntityScreen;
        return DepartmentEntryMode.Pos;
    }
}
