using FluentValidation;

using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;

using Alnerio.Domain.Automation.Entities;
using Alnerio.Domain.Automation.Enums;

using Alnerio.Mediation;
using Alnerio.Domain.Common;

namespace Alnerio.Application.Automation.StatusGroups;

/// <summary>
/// Set a ticket's status within one group. The state is the source of truth; money is
/// derived from the target state's <see cref="Alnerio.Domain.Automation.Enums.StatusMoneyEffect"/>.
/// </summary>
public record SetTicketStatusCommand(
    Guid TicketId,
    Guid StatusGroupId,
    Guid StatusStateId,
    Guid? ExpectedStatusStateId,
    string? Reason = null,
    Guid? DrawerTerminalId = null) : IRequest<TicketStatusChangeResult>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// Callers without this permission are refused before the handler runs; the handler also hands
    /// the tenant's permission check on to the writer.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:change_ticket_status";

    /// <summary>
    /// What this let the till do with the ticket's money, named for the action's own audit row.
    /// Not an input — the handler fills it in once it knows what the move closed.
    /// </summary>
    public string? MoneyEffectApplied { get; set; }
}

/// <summary>
/// Only the free-text reason is bounded; the ids are checked where the ticket and group are loaded.
/// </summary>
public class SetTicketStatusCommandValidator : AbstractValidator<SetTicketStatusCommand>
{
    public SetTicketStatusCommandValidator()
    {
        RuleFor(x => x.Reason).MaximumLength(500);
    }
}

public class SetTicketStatusCommandHandler(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    TicketStatusWriter writer)
    : IRequestHandler<SetTicketStatusCommand, TicketStatusChangeResult>
{
    /// <summary>
    /// The result's money effect is written onto the request before it is published, so the audit
    /// row for this action names what the move did.
    /// </summary>
    public async Task<TicketStatusChangeResult> Handle(SetTicketStatusCommand request, CancellationToken ct)
    {
        var result = await writer.SetAsync(new TicketStatusChange(
            request.TicketId,
            request.StatusGroupId,
            request.StatusStateId,
            request.ExpectedStatusStateId,
            TicketStatusSource.User,
            tenant.UserId,
            tenant.HasPermission,
            request.Reason,
            request.DrawerTerminalId), ct);

        // Set before publishing so listeners and the audit row see the same effect the writer
        // applied.
        request.MoneyEffectApplied = result.MoneyEffectApplied;
        await writer.PublishAsync(request.TicketId, result, tenant.UserId, tenant.TerminalId, ct);

        // A state that closes or voids the ticket changes its money, so the ticket is reloaded.
        var moneyEffect = result.Current.MoneyEffect;
        // The effect is compared by enum name, so a state whose stored effect is spelled
        // differently is treated as Normal here and the ticket is not reloaded.
        if (moneyEffect == StatusMoneyEffect.ClosesTicket.ToString()
            || moneyEffect == StatusMoneyEffect.VoidsTicket.ToString())
        {
            // The writer's ticket snapshot predates the close or void, so it is replaced with a
            // fresh read of the stored ticket.
            result = result with { Ticket = await TicketOperations.ReloadAndMapAsync(db, request.TicketId, ct) };
        }

        return result;
    }

}
