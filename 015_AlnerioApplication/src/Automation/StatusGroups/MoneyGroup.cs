using System.Security.Cryptography;
using System.Text;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// The Money status group. Its statuses ARE the invoice payment lifecycle — Open /
/// Paid / Closed / Voided — so the engine-owned <c>Ticket.State</c>
/// machine moves money; there is no parallel state. It is the default group for the
/// three header money types; the seeded rows make its inline money transitions
/// tenant editable, but the group's engine-owned core (its statuses and bindings)
/// cannot be deleted (<see cref="ITicketStatusGroupService"/>).
///
/// The Money states ride on the top-level <see cref="TicketTypeDefinition.DefaultStateMachineId"/>
/// rather than <c>StateMachine.PaymentStates</c>, so even tenants that have not yet run
/// the seeding migration's one-time copy see a fully-populated Money group.
/// </summary>
public static class MoneyGroup
{
    public const string Code = "money";
    public const string NameAr = "حالة الفاتورة";
    public const string NameEn = "Payment status";

    public static readonly string[] States =
        ["Open", "Paid", "Closed", "Voided"];

    /// <summary>
    /// Fallback names and colours apply only when the tenant has no stored row for a state. Every
    /// entry in States needs a key here, or the Fallback[name] lookup throws.
    /// </summary>
    private static readonly Dictionary<string, (string Ar, string En, string Color)> Fallback = new(StringComparer.Ordinal)
    {
        ["Open"] = ("مفتوحة", "Open", "#3B82F6"),
        ["Paid"] = ("مدفوعة", "Paid", "#10B981"),
        ["Closed"] = ("مغلقة", "Closed", "#6B7280"),
        ["Voided"] = ("ملغاة", "Voided", "#EF4444"),
    };

    public static async Task<TicketStatusGroupDto> LoadAsync(
        ITenantDbContext db, Guid tenantId, CancellationToken ct)
    {
        // All of the tenant's state definitions are loaded, then matched by exact name. If two
        // rows share a name, the first one wins.
        var rows = await db.TicketStateDefinitions
            .Where(s => s.TenantId == tenantId)
            .ToListAsync(ct);

        // Sort order follows States: Open=1, Paid=2, Closed=3, Voided=4. Open is the only initial
        // state, and Closed and Voided are final.
        var states = States.Select((name, i) =>
        {
            var row = rows.FirstOrDefault(r => r.Name == name);
            var (ar, en, color) = Fallback[name];
            // A missing row still gets a stable id, so a client can pass it back to FilterAsync
            // and have it resolve.
            return row is null
                ? new TicketStatusStateDto(
                    SyntheticId(name), name, ar, en, color, name == "Open", IsFinal(name),
                    IsActive: true, i + 1, "None")
                : new TicketStatusStateDto(
                    row.Id, name, row.DisplayNameAr, row.DisplayNameEn,
                    row.Color, name == "Open", IsFinal(name), IsActive: true, i + 1, "None");
        }).ToArray();

        // The money group is the empty id (see TicketStatusWriter), engine-owned (IsSystem) and
        // always in use.
        return new TicketStatusGroupDto(
            Guid.Empty, Code, NameAr, NameEn, SortOrder: 0, IsActive: true, InUse: true,
            States: states,
            Transitions: [],
            TicketTypeIds: [],
            MainForTicketTypeIds: [],
            IsSystem: true);
    }

    /// <summary>
    /// Restricts a ticket query to the requested money status — the one place the
    /// Money lifecycle and the engine-owned <c>Ticket.State</c> machine are joined, so
    /// the POS list/summary filters and every list CSV export stay on a single mapping.
    /// <para>
    /// "Open" is special-cased to <c>State IN (Open, New)</c>: legacy tickets predate
    /// the lifecycle and are still "New", yet the board already renders them as Open
    /// (see <c>PaymentState.DefaultFor</c>), so filtering on the raw column
    /// would leave the KPI and the filtered list disagreeing.
    /// </para>
    /// <para>
    /// An id that is not one of the four matches no status, so the query yields no
    /// tickets.
    /// </para>
    /// </summary>
    public static async Task<IQueryable<Ticket>> FilterAsync(
        IQueryable<Ticket> query, ITenantDbContext db, Guid tenantId,
        Guid? stateId, bool none, CancellationToken ct)
    {
        // A "none" request takes precedence over any stateId and always yields an empty query.
        if (none)
            return query.Where(t => false);
        // A null stateId means no money filter is applied.
        if (stateId is not { } id)
            return query;

        var group = await LoadAsync(db, tenantId, ct);
        var state = StateNameOf(group, id);
        return state switch
        {
            null => query.Where(t => false),
            "Open" => query.Where(t => t.State == "Open" || t.State == "New"),
            _ => query.Where(t => t.State == state),
        };
    }

    /// <summary>
    /// Returns null for an id that is not one of the group's states. FilterAsync turns that null
    /// into an empty result.
    /// </summary>
    public static string? StateNameOf(TicketStatusGroupDto group, Guid stateId)
    {
        return group.States.FirstOrDefault(s => s.Id == stateId)?.Code;
    }

    private static bool IsFinal(string name)
    {
        return name is "Closed" or "Voided";
    }

    private static Guid SyntheticId(string name)
    {
        // An MD5 hash is 16 bytes, exactly the size of a Guid. The same name always yields the
        // same id, across calls and across tenants.
        return new Guid(MD5.HashData(Encoding.UTF8.GetBytes($"alnerio:money-group:{name}")));
    }
}
