using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.POS.Entities;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Automation.Actions;

/// <summary>
/// <c>SetTag</c> rule action — writes or updates a <see cref="TicketTag"/> on the
/// ticket the event carries.
///
/// <para><b>Parameters</b> (from the action's JSON):</para>
/// <list type="bullet">
///   <item><c>tagName</c> (required) — the tag name to write.</item>
///   <item><c>tagValue</c> (optional, default empty) — the tag value.</item>
/// </list>
///
/// <para><b>Failure policy</b>: the action runs sequentially. An event without a
/// <c>ticket.id</c> or an action without a tag name is
/// <see cref="RuleActionContext.Skip"/>ped; a ticket that no longer exists is logged
/// and the action returns without writing. A thrown exception propagates to the
/// caller.</para>
/// </summary>
public class SetTagActionHandler : IRuleActionHandler
{
    public string ActionType => "SetTag";
    public ActionExecutionMode ExecutionMode => ActionExecutionMode.Transactional;

    public async Task ExecuteAsync(RuleActionContext context, CancellationToken ct)
    {
        if (!context.Event.Properties.TryGetValue("ticket.id", out var raw) || raw is null)
        {
            context.Logger.LogWarning("SetTag action skipped — event carries no ticket.id");
            context.Skip("RULE_ACTION_NO_TICKET");
            return;
        }

        // The cast unboxes the stored object, so ticket.id must arrive as a boxed Guid; a string
        // or other type throws InvalidCastException, which propagates to the caller.
        var ticketId = (Guid)raw;

        // GetString throws if tagName is present but not a JSON string or null, so a numeric tag
        // name fails the action instead of skipping it.
        var tagName = context.Parameters.TryGetProperty("tagName", out var nameEl) ? nameEl.GetString() : null;
        // A missing tagValue and an explicit JSON null both become the empty string, so a tag is
        // never written with a null value.
        var tagValue = context.Parameters.TryGetProperty("tagValue", out var valueEl)
            ? valueEl.GetString() ?? ""
            : "";

        if (string.IsNullOrWhiteSpace(tagName))
        {
            context.Logger.LogWarning("SetTag action skipped — 'tagName' parameter is required");
            context.Skip("RULE_TAG_NAME_REQUIRED");
            return;
        }

        var db = context.Services.GetRequiredService<ITenantDbContext>();

        // The ticket is read without tracking only to check it exists and to take its TenantId for
        // a new tag; it is never modified here.
        var ticket = await db.Tickets.AsNoTracking().FirstOrDefaultAsync(t => t.Id == ticketId, ct);
        if (ticket is null)
        {
            context.Logger.LogWarning("SetTag action skipped — ticket {TicketId} not found", ticketId);
            // A missing ticket returns without calling Skip, so the action is not reported as
            // skipped even though nothing is written.
            return;
        }

        // This lookup is tracked so that assigning Value below is picked up by SaveChangesAsync;
        // name matching follows the database collation.
        var existing = await db.TicketTags.FirstOrDefaultAsync(t => t.TicketId == ticketId && t.Name == tagName, ct);
        if (existing is not null)
            existing.Value = tagValue;
        else
            db.TicketTags.Add(new TicketTag(ticket.TenantId, ticketId, tagName, tagValue));

        await db.SaveChangesAsync(ct);

        context.Logger.LogInformation("SetTag applied '{TagName}'='{TagValue}' to ticket {TicketId}",
            tagName, tagValue, ticketId);
    }
}
