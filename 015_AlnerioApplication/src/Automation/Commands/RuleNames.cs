using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Aggregates;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.Commands;

/// <summary>
/// Shared name-uniqueness check for the rule commands that write <see cref="RuleDefinition.Name"/>. Every caller MUST
/// pass <paramref name="tenantId"/> explicitly; the check filters on it.
/// </summary>
internal static class RuleNames
{
    /// <summary>
    /// Throws <see cref="ConflictException"/> (409) if another rule in this tenant already has <paramref name="name"/>.
    /// <paramref name="exceptRuleId"/> excludes a rule from the check — a rename passes its own id so a rule may be saved
    /// under its own unchanged name.
    /// </summary>
    public static async Task EnsureFreeAsync(
        ITenantDbContext db, Guid tenantId, string name, Guid? exceptRuleId, CancellationToken ct)
    {
        // The tenant filter is explicit here, on top of any scoping the context applies. A null
        // exceptRuleId checks every rule, and the name match is exact.
        if (await db.RuleDefinitions.AnyAsync(
                r => r.TenantId == tenantId && r.Name == name && (exceptRuleId == null || r.Id != exceptRuleId), ct))
        {
            // The conflict details echo the requested name so the client can highlight the field.
            throw new ConflictException(
                "RULE_NAME_TAKEN", $"A rule called '{name}' already exists.") { Details = new { name } };
        }
    }
}
