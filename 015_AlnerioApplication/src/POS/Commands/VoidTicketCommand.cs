/*
 * Voids a ticket behind a permission check in phases: TicketVoider validates without writing, then
 * commits the void while a callback checks that no ticket timer is running and computes the status
 * follow-up. After that the handler publishes, reports the follow-up once the commit is done, and
 * returns the reloaded ticket.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

public record VoidTicketCommand(
    Guid TicketId,
    string Reason,
    Guid? DrawerTerminalId = null) : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// This is an explicit interface implementation, so the permission code is reachable only
    /// through IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:void_ticket";
}

public class VoidTicketCommandHandler(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    TicketVoider voider,
    Automation.StatusGroups.TicketStatusFollow follow,
    ILogger<VoidTicketCommandHandler> logger) : IRequestHandler<VoidTicketCommand, TicketDto>
{
    public async Task<TicketDto> Handle(VoidTicketCommand request, CancellationToken ct)
    {
        logger.LogInformation("Voiding ticket {TicketId}", request.TicketId);

        // Phase 1 (outside): load + validate state. No write yet.
        var validation = await voider.ValidateAsync(request.TicketId, request.Reason, ct);
        // The commit callback sets this value and it is read after VoidAsync returns; it stays
        // null if the callback never runs.
        Alnerio.Application.Automation.StatusGroups.FollowOutcome? followed = null;

        // Commit phase: void the ticket atomically.
        await voider.VoidAsync(validation, request.DrawerTerminalId,
            async innerCt =>
            {
                // This runs before the follow-up, so the running-timer guard is checked first.
                await Alnerio.Application.POS.Services.TicketTimerGuards.EnsureNoneRunningAsync(
                    db, request.TicketId, innerCt);
                var followOutcome = await follow.ForVoidAsync(request.TicketId, tenant.UserId, innerCt);
                followed = followOutcome;
            }, ct);

        await voider.PublishAsync(validation, ct);
        // Report the status follow-up outcome of this void after commit.
        await follow.AfterCommitAsync(followed, tenant.TerminalId, ct);

        logger.LogInformation("Ticket {TicketId} voided", request.TicketId);

        return await TicketOperations.ReloadAndMapAsync(db, request.TicketId, ct);
    }
}
