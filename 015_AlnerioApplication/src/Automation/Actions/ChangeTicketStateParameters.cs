using System.Text.Json;

using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation;
using Alnerio.Domain.Automation.Enums;
using Alnerio.Domain.Common;

using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.Actions;

/// <summary>
/// Parameters of a <c>ChangeTicketState</c> rule action, in which a rule names a concrete
/// ticket-state group and status as a string. Parsed and validated, then checked against the
/// tenant's actual state groups.
/// </summary>
public readonly record struct ChangeTicketStateParameters(
    string GroupCode,
    string StateCode,
    IReadOnlyList<string> OnlyFromCodes,
    bool ForwardOnly)
{
    /// <summary>
    /// Tolerant reader over an already-parsed <paramref name="json"/> object — defaults and
    /// unknown properties are ignored, invalid or unknown codes fail.
    /// </summary>
    public static bool TryRead(JsonElement json, out ChangeTicketStateParameters p)
    {
        // Assigning p first means every false return leaves it at default.
        p = default;

        if (json.ValueKind != JsonValueKind.Object)
        {
            return false;
        }

        var group = Str(json, "groupCode");
        var state = Str(json, "stateCode");

        // A missing or non-string groupCode or stateCode comes back from Str as null, and the
        // group and state must pass the IsValid check before the null-forgiving use below.
        if (!TicketStatusCodes.IsValid(group) || !TicketStatusCodes.IsValid(state))
        {
            return false;
        }

        var from = new List<string>();

        // onlyFromCodes may be an array of strings or one comma-separated string; for example "A,
        // ,B" gives the two codes A and B. A null or missing value means no restriction.
        if (json.TryGetProperty("onlyFromCodes", out var fromProp))
        {
            if (fromProp.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in fromProp.EnumerateArray())
                {
                    // A single non-string item rejects the whole parameter set; it is not skipped.
                    if (item.ValueKind != JsonValueKind.String)
                    {
                        return false;
                    }

                    var code = item.GetString()!.Trim();

                    // Blank array items are dropped, which matches RemoveEmptyEntries for the
                    // string form.
                    if (code.Length > 0)
                    {
                        from.Add(code);
                    }
                }
            }
            else if (fromProp.ValueKind == JsonValueKind.String)
            {
                from.AddRange(fromProp.GetString()!.Split(
                    ',',
                    StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
            }
            else if (fromProp.ValueKind != JsonValueKind.Null)
            {
                return false;
            }
        }

        // Every from-code must be a valid code, and an empty list passes this check.
        if (!from.All(TicketStatusCodes.IsValid))
        {
            return false;
        }

        // forwardOnly is true only for JSON true or the string "true" in any casing, with
        // whitespace trimmed; every other value, including 1, gives false.
        var forwardOnly = json.TryGetProperty("forwardOnly", out var f)
                          && (f.ValueKind == JsonValueKind.True
                              || (f.ValueKind == JsonValueKind.String
                                  && string.Equals(f.GetString()?.Trim(), "true",
                                      StringComparison.OrdinalIgnoreCase)));

        p = new ChangeTicketStateParameters(group!, state!, from, forwardOnly);

        return true;
    }

    /// <summary>Lenient wrapper over <see cref="TryRead(JsonElement,out ChangeTicketStateParameters)"/>.</summary>
    public static bool TryRead(string? json, out ChangeTicketStateParameters p)
    {
        p = default;

        if (string.IsNullOrWhiteSpace(json))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(json);

            // The root is cloned so the element stays valid after the using statement disposes the
            // document.
            return TryRead(doc.RootElement.Clone(), out p);
        }
        catch (JsonException)
        {
            // Malformed JSON is reported as false, not thrown, so callers can treat it the same as
            // invalid codes.
            return false;
        }
    }

    /// <summary>
    /// Throws a <see cref="DomainException"/> when a ChangeTicketState action references a
    /// state group/status that does not exist for the tenant, when the target status voids
    /// the ticket, or when the target status closes the ticket on the orders-sent event.
    /// </summary>
    public static async Task EnsureExistsAsync(
        ITenantDbContext db,
        Guid tenantId,
        string eventType,
        IEnumerable<(string ActionType, string? ParametersJson)> actions,
        CancellationToken ct)
    {
        // Actions that are not ChangeTicketState, or whose parameters fail to parse, are skipped
        // and never rejected, so parameters that cannot be read pass this check.
        foreach (var (actionType, paramsJson) in actions)
        {
            if (actionType != "ChangeTicketState"
                || !TryRead(paramsJson, out var p))
            {
                continue;
            }

            // The target status is checked together with the from-codes, so one query covers all
            // of them; a missing target leaves missingFrom empty below.
            var named = new List<string> { p.StateCode };
            named.AddRange(p.OnlyFromCodes);

            var found = await db.TicketStateGroups.AsNoTracking()
                .Join(
                    db.TicketStateDefinitions.AsNoTracking(),
                    g => g.Id,
                    s => s.GroupKey,
                    (g, s) => new { g, s })
                .Where(x => x.g.TenantId == tenantId && x.g.Code == p.GroupCode
                            && named.Contains(x.s.Name))
                .Select(x => x.s.Name)
                .ToListAsync(ct);

            // Duplicates in named are harmless here, since each name only has to appear somewhere
            // in found.
            if (named.Any(n => !found.Contains(n)))
            {
                throw new DomainException(
                    "RULE_ACTION_STATUS_INVALID",
                    "Choose an existing status group and status for this action.")
                {
                    Details = new
                    {
                        groupCode = p.GroupCode,
                        stateCode = p.StateCode,
                        missingFrom = found.Contains(p.StateCode)
                            ? p.OnlyFromCodes.Where(c => !found.Contains(c)).ToList()
                            : new List<string>()
                    }
                };
            }

            // FirstAsync cannot come back empty at this point, because the check above has already
            // found StateCode in this group.
            var effect = await db.TicketStateGroups.AsNoTracking()
                .Join(
                    db.TicketStateDefinitions.AsNoTracking(),
                    g => g.Id,
                    s => s.GroupKey,
                    (g, s) => new { g, s })
                .Where(x => x.g.TenantId == tenantId && x.g.Code == p.GroupCode
                            && x.s.Name == p.StateCode)
                .Select(x => x.s.MoneyEffect)
                .FirstAsync(ct);

            // A rule must never void a ticket — void needs a person and a reason; only a
            // human on the ticket can do that.
            if (effect == StatusMoneyEffect.VoidsTicket)
            {
                throw new DomainException(
                    "RULE_ACTION_STATUS_VOIDS",
                    "A rule cannot move a ticket into a status that voids it; a void needs a person and a reason.")
                {
                    Details = new { groupCode = p.GroupCode, stateCode = p.StateCode }
                };
            }

            // On orders-sent a rule may not move the ticket into a closing status.
            if (effect == StatusMoneyEffect.ClosesTicket && eventType == "OrdersSent")
            {
                throw new DomainException(
                    "RULE_ACTION_STATUS_CLOSES_ON_SEND",
                    "A rule on sending orders cannot move a ticket into a status that closes it.")
                {
                    Details = new { groupCode = p.GroupCode, stateCode = p.StateCode }
                };
            }
        }
    }

    private static string? Str(JsonElement p, string name) =>
        p.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString()
            : null;
}
