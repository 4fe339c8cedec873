using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Application.Automation.DTOs;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.Services;

/// <summary>
/// Keeps a rule bound to the departments it is allowed to act on.
///
/// Only three things live here: which events can carry a department at all,
/// ensuring those departments are real and active, and reading the bindings
/// back out. Kept here rather than inside the rule use-cases so the “which
/// events support departments” decision has exactly one owner.
/// </summary>
public static class RuleDepartmentScope
{
    /// <summary>
    /// Events that concern one ticket and therefore have a department to
    /// match. Everything else is a brand or menu lifecycle event fired from
    /// an unscoped mutation, so a binding could never match anything.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedEventTypes = new HashSet<string>(StringComparer.Ordinal)
    {
        "TicketCreated",
        "TicketStateChanged",
        "PaymentAdded",
        "OrderLineAdded",
        "OrderSubmitted",
        "TicketVoided",
        "TicketEntityLinked",
        "TicketEntityUnlinked",
        "TicketTypeChanged",
        "TicketDepartmentChanged",
        "TicketStatusChanged",
        "TicketKitchenReady",
        "OrdersSent",
        "TicketTimerChanged",
    };

    public static bool Supports(string eventType) => SupportedEventTypes.Contains(eventType);

    /// <summary>
    /// Replaces the rule's allowed departments with <paramref name="departmentIds"/>.
    /// Adding a department that does not exist, or that has been deactivated, is a
    /// contract error rather than a pick-list filter, so a stale client cannot
    /// bind to something it could never have chosen.
    /// </summary>
    public static async Task ReplaceAsync(
        ITenantDbContext db, Guid tenantId, Guid ruleId, string eventType,
        IReadOnlyCollection<Guid> departmentIds, CancellationToken ct)
    {
        // Duplicate ids collapse to one, so a repeated id neither adds two rows nor trips the
        // existence check twice.
        var wanted = departmentIds.Distinct().ToList();
        // An empty list is accepted whatever the event type, so bindings can always be cleared,
        // even on an event that cannot carry departments.
        if (wanted.Count > 0 && !Supports(eventType)) throw Unsupported(eventType);

        var existing = await db.RuleDepartments.AsNoTracking()
            .Where(s => s.TenantId == tenantId && s.RuleId == ruleId)
            .ToListAsync(ct);

        // Only ids not already bound are checked for existence and activity, so a department
        // deactivated after it was bound stays in the list through a replace instead of failing
        // it.
        var added = wanted.Where(id => existing.All(r => r.DepartmentId != id)).ToList();
        if (added.Count > 0)
        {
            var found = await db.Departments.AsNoTracking()
                .Where(d => d.TenantId == tenantId && added.Contains(d.Id))
                .Select(d => new { d.Id, d.IsActive })
                .ToListAsync(ct);

            var missing = added.Except(found.Select(d => d.Id)).ToList();
            if (missing.Count > 0)
                throw new Alnerio.Domain.Common.DomainException(
                    "DEPARTMENT_NOT_FOUND", $"No such department: {string.Join(", ", missing)}.");
            // Checked only after the missing check, so a request naming both an unknown and an
            // inactive department reports DEPARTMENT_NOT_FOUND.
            if (found.Any(d => !d.IsActive))
                throw new Alnerio.Domain.Common.DomainException(
                    "DEPARTMENT_INACTIVE", "A deactivated department cannot be added to a rule.");
        }

        // Changes are only staged on the context, and nothing is saved here; the caller's save
        // makes the removals and additions take effect together.
        foreach (var stale in existing.Where(r => !wanted.Contains(r.DepartmentId)))
            db.RuleDepartments.Remove(stale);

        foreach (var id in added)
            db.RuleDepartments.Add(RuleDepartment.Create(tenantId, ruleId, id));
    }

    /// <summary>
    /// Rejects departments on an event type they cannot match against. Called
    /// before a change to the event type is written, because that change —
    /// not a department being picked — is what could otherwise strand a
    /// binding its rule can never fire on.
    /// </summary>
    public static async Task EnsureEventCompatibleAsync(
        ITenantDbContext db, Guid tenantId, Guid ruleId, string eventType, CancellationToken ct)
    {
        // A supported event type never strands bindings, so the lookup is skipped.
        if (Supports(eventType)) return;

        var bound = await db.RuleDepartments.AsNoTracking()
            .AnyAsync(s => s.TenantId == tenantId && s.RuleId == ruleId, ct);
        if (bound) throw Unsupported(eventType);
    }

    public static async Task<Dictionary<Guid, List<RuleDepartmentDto>>> LoadManyAsync(
        ITenantDbContext db, Guid tenantId, IReadOnlyCollection<Guid> ruleIds, CancellationToken ct)
    {
        // Returns early without a query when no rule ids are given.
        if (ruleIds.Count == 0) return new Dictionary<Guid, List<RuleDepartmentDto>>();
        var ids = ruleIds.ToList();

        // Rule ids are filtered only here, with tenant scoping applied on the department side of
        // the join, so a binding whose department belongs to another tenant or has been deleted
        // drops out of the result.
        var rows = await db.RuleDepartments.AsNoTracking()
            .Where(s => ids.Contains(s.RuleId))
            .Join(db.Departments.AsNoTracking().Where(d => d.TenantId == tenantId),
                s => s.DepartmentId, d => d.Id,
                (s, d) => new
                {
                    s.RuleId, d.Id, d.NameAr, d.NameEn, d.IsActive, d.SortOrder,
                })
            .ToListAsync(ct);

        // Rules with no bindings get no key, so callers must treat an absent key as an empty list.
        return rows.GroupBy(r => r.RuleId)
            .ToDictionary(
                g => g.Key,
                g => g.OrderBy(r => r.SortOrder).ThenBy(r => r.Id)
                    .Select(r => new RuleDepartmentDto(r.Id, r.NameAr, r.NameEn, r.IsActive))
                    .ToList());
    }

    /// <summary>
    /// Reuses the batch path so single and batch reads sort and filter the same way.
    /// </summary>
    public static async Task<List<RuleDepartmentDto>> LoadAsync(
        ITenantDbContext db, Guid tenantId, Guid ruleId, CancellationToken ct) =>
        (await LoadManyAsync(db, tenantId, new[] { ruleId }, ct)).GetValueOrDefault(ruleId) ?? new List<RuleDepartmentDto>();

    private static Alnerio.Domain.Common.DomainException Unsupported(string eventType) =>
        new("RULE_DEPARTMENT_SCOPE_UNSUPPORTED",
            $"Rules on {eventType} are not about one ticket, so they cannot be limited to departments.")
        {
            Details = new { eventType },
        };
}
