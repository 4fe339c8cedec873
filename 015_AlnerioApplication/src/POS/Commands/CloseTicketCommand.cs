using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Inventory.Stores;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// ConfirmMissingEntities defaults to false. A zero-total ticket must be resubmitted with it set
/// when the entity check requires confirmation.
/// </summary>
public record CloseTicketCommand(
    Guid TicketId,
    bool ConfirmMissingEntities = false) : IRequest<TicketDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>Closing a ticket is the payment/close path, so it needs the same
    /// permission as recording a payment — not the ticket-edit permission.</summary>
    string? IRequirePermission.RequiredPermission => "pos:receive_payment";
}

public class CloseTicketCommandHandler : IRequestHandler<CloseTicketCommand, TicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly TicketCloser _closer;
    private readonly TicketStatusFollow _statusFollow;
    private readonly ILogger<CloseTicketCommandHandler> _logger;

    public CloseTicketCommandHandler(ITenantDbContext db, ICurrentTenantService tenant, TicketCloser closer,
        TicketStatusFollow follow, ILogger<CloseTicketCommandHandler> logger)
    {
        _db = db; _tenant = tenant; _closer = closer; _statusFollow = follow; _logger = logger;
    }

    public async Task<TicketDto> Handle(CloseTicketCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Closing ticket {TicketId}", request.TicketId);
        var validation = await _closer.ValidateAsync(request.TicketId, ct);

        // Checked before the zero-total guard and the claim, so repeating a close on a closed
        // ticket never hits the missing-entity or timer checks.
        if (validation.AlreadyClosed)
        {
            _logger.LogInformation("Ticket {TicketId} is already closed; returning idempotently", request.TicketId);
            return await TicketOperations.ReloadAndMapAsync(_db, request.TicketId, ct);
        }

        // A non-zero grand total needs no guard; only a computed-zero total can mean the
        // lines simply never captured their entities.
        if (validation.GrandTotal == 0m)
            await TicketEntityRequirements.EnsureAsync(_db, validation.Snapshot,
                request.ConfirmMissingEntities, ct);

        CloseClaimOutcome claim;
        FollowOutcome follow;
        await using (var transaction = await StoreTransactions.BeginOrJoinAsync(_db, ct))
        {
            // Atomic close: at most one request per ticket reaches depletion — the loser sees
            // the surviving state and returns idempotently, never double-decrementing.
            claim = await _closer.ClaimAsync(validation, ct);

            // Both outcomes mean another request already owns the close. Returning the reloaded
            // ticket keeps a retried close from failing or repeating depletion.
            if (claim.Result is CloseClaim.AlreadyClosed or CloseClaim.Voided)
            {
                // Lost the race to a prior closer: idempotent.
                _logger.LogInformation(
                    "Ticket {TicketId} was closed or voided by a concurrent request; skipping duplicate side effects",
                    request.TicketId);
                return await TicketOperations.ReloadAndMapAsync(_db, request.TicketId, ct);
            }

            // A voider is a genuine conflict that the whole transaction must unwind.
            if (claim.Result == CloseClaim.Conflict)
                throw TicketCloser.Conflict();

            // Last line of defense: money must never be taken against a timer still counting.
            await TicketTimerGuards.EnsureNoneRunningAsync(_db, request.TicketId, ct);

            // Workflow "on close" follow lives in here — it shares the close transaction, so a failure
            // rolls the whole close back rather than leaving a closed ticket with a phantom status
            // entry.
            follow = await _statusFollow.ForCloseAsync(request.TicketId, _tenant.UserId, ct);

            // A null transaction means an outer transaction was joined. Its owner commits, so
            // nothing is committed here.
            if (transaction is not null)
                await transaction.CommitAsync(ct);
        }

        // Runs only after the transaction has committed or been disposed. An early return or a
        // throw inside the block skips publishing entirely.
        await _closer.PublishAsync(validation, claim.CloseWasHeld, ct);

        // Post-commit follow work receives the outcome computed inside the transaction, so it acts
        // on state that is already persisted.
        await _statusFollow.AfterCommitAsync(follow, _tenant.TerminalId, ct);
        _logger.LogInformation("Ticket {TicketId} closed successfully", request.TicketId);

        // Reloads rather than mapping the in-memory ticket, so the result reflects the committed
        // close and any follow-up changes.
        return await TicketOperations.ReloadAndMapAsync(_db, request.TicketId, ct);
    }
}
