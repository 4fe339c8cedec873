using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Automation.Enums;
using Alnerio.Domain.Common;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Automation.Actions;

/// <summary>
/// action "ChangeTicketState". Sets the whole-ticket status (one group of
/// the ticket's matrix), for example "close the ticket once benefits are
/// awarded".
///
/// <c>forwardOnly</c> and <c>onlyFromCodes</c> are evaluated here against
/// the row's current state.
///
/// It does not touch the payment ledger.
///
/// A state that voids the ticket is refused outright. A state that closes
/// the ticket is refused from OrdersSent, which would slam the ticket shut
/// at the terminal reply -- before the buyer pays or is handed a receipt.
/// </summary>
public class ChangeTicketStateActionHandler : IRuleActionHandler
{
    public string ActionType => "ChangeTicketState";

    /// <summary>
    /// Fire-and-forget mode, so this action runs later rather than inside the triggering event's own
    /// processing.
    /// </summary>
    public ActionExecutionMode ExecutionMode => ActionExecutionMode.FireAndForget;

    public async Task ExecuteAsync(RuleActionContext context, CancellationToken ct)
    {
        var ticketId = ReadGuid(context.Event.Properties, "ticket.id");
        if (ticketId == null)
        {
            context.Logger.LogWarning(
                "ChangeTicketState skipped — event carries no ticket.id");
            context.Skip("RULE_ACTION_NO_TICKET");
            return;
        }

        // Both parameter failures here and an unknown state further down report
        // RULE_ACTION_STATUS_INVALID. The log line is what tells them apart.
        if (!ChangeTicketStateParameters.TryRead(context.Parameters, out var p))
        {
            context.Logger.LogWarning(
                "ChangeTicketState skipped — groupCode and stateCode are required (legacy row?)");
            context.Skip("RULE_ACTION_STATUS_INVALID");
            return;
        }

        // Every query below filters the group by the event's tenant, so a groupCode belonging to
        // another tenant finds no states.
        var tenantDb = context.Services
            .GetRequiredService<ITenantDbContext>();
        var tenantId = context.Event.TenantId;

        // The group's states are read once; both the target and the current
        // state are picked from them.
        var states = await tenantDb.TicketStateGroups.AsNoTracking()
            .Join(tenantDb.TicketStateDefinitions.AsNoTracking(),
                  g => g.Id, s => s.GroupKey, (g, s) => new { g, s })
            .Where(a => a.g.TenantId == tenantId
                     && a.g.Code == p.GroupCode)
            .Select(a => new
            {
                GroupId = a.g.Id,
                StateId = a.s.Id,
                a.s.Name,
                a.s.SortOrder,
                a.s.IsInitial,
                a.s.MoneyEffect,
            })
            .ToListAsync(ct);

        // States are matched by Name against stateCode. If two states in the group share a name,
        // the first row returned wins.
        var target = states.FirstOrDefault(s => s.Name == p.StateCode);

        if (target == null)
        {
            context.Logger.LogWarning(
                "ChangeTicketState skipped — no status {Group}/{State}",
                p.GroupCode, p.StateCode);
            context.Skip("RULE_ACTION_STATUS_INVALID");
            return;
        }

        // Void is refused whatever event fired the rule. Close is refused only on OrdersSent, so a
        // closing state is still allowed from any other event.
        if (target.MoneyEffect == StatusMoneyEffect.VoidsTicket)
        {
            context.Logger.LogWarning(
                "ChangeTicketState skipped — {Group}/{State} voids the ticket, " +
                "which a rule never does",
                p.GroupCode, p.StateCode);
            context.Skip("RULE_ACTION_STATUS_VOIDS");
            return;
        }

        // The event type is compared as an exact, case-sensitive string.
        if (target.MoneyEffect == StatusMoneyEffect.ClosesTicket &&
            context.Event.EventType == "OrdersSent")
        {
            context.Logger.LogWarning(
                "ChangeTicketState skipped — {Group}/{State} closes the ticket, " +
                "never from OrdersSent",
                p.GroupCode, p.StateCode);
            context.Skip("RULE_ACTION_STATUS_CLOSES_ON_SEND");
            return;
        }

        // Only the first stored value for this ticket and group is read. Null means the ticket has
        // no value in this group yet.
        var heldId = await tenantDb.TicketStatusValues.AsNoTracking()
            .Where(v => v.TicketId == ticketId
                     && v.GroupId == target.GroupId)
            .Select(v => (Guid?)v.StateId)
            .FirstOrDefaultAsync(ct);

        // With no stored value, the group's initial state counts as current.
        var currentState = heldId != null
            ? states.FirstOrDefault(s => s.StateId == heldId)
            : states.FirstOrDefault(s => s.IsInitial);

        // An empty onlyFromCodes list means no restriction. When the list is non-empty and no
        // current state can be resolved, the change is skipped rather than allowed.
        if (p.OnlyFromCodes.Count > 0 &&
            (currentState == null || !p.OnlyFromCodes.Contains(currentState.Name)))
        {
            context.Logger.LogInformation(
                "ChangeTicketState skipped — current status {Current} not in onlyFromCodes",
                currentState?.Name);
            context.Skip("RULE_STATUS_NOT_FROM_LISTED");
            return;
        }

        // Only a stored current state can block the move: with no stored value and no initial
        // state in the group, forwardOnly lets any target through. Equal SortOrder also counts as
        // not forward, so re-setting the current state is skipped.
        if (p.ForwardOnly &&
            currentState != null &&
            currentState.SortOrder >= target.SortOrder)
        {
            context.Logger.LogInformation(
                "ChangeTicketState skipped — forwardOnly and {Current} is not before {Target}",
                currentState.Name, p.StateCode);
            context.Skip("RULE_STATUS_FORWARD_ONLY");
            return;
        }

        TicketStatusChangeResult applied;
        try
        {
            var writer = context.Services.GetRequiredService<TicketStatusWriter>();
            // ExpectedStateId passes on the raw stored id, which is null when the initial state was
            // only assumed. It does not pass on the resolved currentState.
            applied = await writer.SetAsync(
                new TicketStatusChange(
                    TicketId: ticketId.Value,
                    GroupId: target.GroupId,
                    StateId: target.StateId,
                    ExpectedStateId: heldId,
                    Source: TicketStatusSource.Rule,
                    UserId: context.Event.UserId),
                ct);
        }
        catch (Exception ex) when (ex is DomainException or NotFoundException)
        {
            // A ticket the event named that the write cannot reach is this
            // rule's problem, not the dispatcher's.
            context.Logger.LogWarning(
                "ChangeTicketState skipped for ticket {TicketId}: {Reason}",
                ticketId, ex is DomainException d ? d.Code : "NOT_FOUND");
            context.Skip(ex is DomainException de ? de.Code : "NOT_FOUND");
            return;
        }

        // The device of the event travels along, so the device that offered
        // the change is the one that hears it.
        await context.Services.GetRequiredService<TicketStatusWriter>()
            .PublishAsync(ticketId.Value, applied, context.Event.UserId,
                          ReadGuid(context.Event.Properties, "terminal.id"), ct);
    }

    /// <summary>
    /// The event properties are object-valued and a rule that crosses a queue
    /// sees serialized ids as text, so both shapes are read rather than cast
    /// one and guessed at.
    /// </summary>
    private static Guid? ReadGuid(
        IReadOnlyDictionary<string, object> properties, string key)
    {
        if (!properties.TryGetValue(key, out var raw))
            return null;

        // Guid.Empty is treated like a missing key, in both the boxed form and the text form. Any
        // other type yields null.
        return raw switch
        {
            Guid g when g != Guid.Empty => g,
            string s when Guid.TryParse(s, out var g) && g != Guid.Empty => g,
            _ => null,
        };
    }
}
