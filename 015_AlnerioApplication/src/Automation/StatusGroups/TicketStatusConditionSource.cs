/*
 * Supplies rule conditions of type "ticketStatus". It takes the ticket id carried in the rule
 * event's properties, reads that ticket's status values joined to their group and state, and
 * returns them as a property map for rule evaluation.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.StatusGroups;

public class TicketStatusConditionSource : IRuleConditionPropertySource
{
    public const string TicketIdField = "ticket.id";

    private readonly ITenantDbContext _db;

    public TicketStatusConditionSource(ITenantDbContext db)
    {
        _db = db;
    }

    public string ConditionType => "ticketStatus";

    public async Task<IReadOnlyDictionary<string, object?>> LoadAsync(IRuleEvent ruleEvent, CancellationToken ct)
    {
        var map = new Dictionary<string, object?>();

        // With no usable ticket id, an empty map is returned without querying, so conditions on
        // these keys find no values.
        if (ReadTicketId(ruleEvent.Properties) is not { } ticketId)
            return map;

        var rows = await (
                from v in _db.TicketStatusValues.AsNoTracking()
                join g in _db.TicketStateGroups.AsNoTracking() on v.GroupId equals g.Id
                join s in _db.TicketStateDefinitions.AsNoTracking() on v.StateId equals s.Id
                where v.TicketId == ticketId
                select new { g.Code, s.Name })
            .ToListAsync(ct);

        // Keys look like "ticketStatus.{groupCode}" with the state code as the value; if a ticket
        // has two values for one group, the last row read wins.
        foreach (var row in rows)
            map[$"{ConditionType}.{row.Code}"] = row.Name;

        return map;
    }

    private static Guid? ReadTicketId(IReadOnlyDictionary<string, object?> properties)
    {
        if (!properties.TryGetValue(TicketIdField, out var raw))
            return null;

        // A Guid or a string that parses to one is accepted; Guid.Empty, other types, and
        // unparsable strings all give null. For example, "abc" yields no ticket.
        return raw switch
        {
            Guid g when g != Guid.Empty => g,
            string s when Guid.TryParse(s, out var parsed) && parsed != Guid.Empty => parsed,
            _ => null,
        };
    }
}
