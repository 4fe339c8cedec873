using System.Runtime.CompilerServices;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Audit;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Application.Settings.Behaviour;
using Alnerio.Domain.POS.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

/// <summary>Refund money from a ticket.</summary>
/// <param name="Amount">How much to refund.</param>
/// <param name="Reason">Why (audit log).</param>
/// <param name="PaymentMethodId">Optional original method id.</param>
/// <param name="IdempotencyKey">
/// Turns a double-submit into a replay instead of two refunds.
/// </param>
/// <param name="DrawerTerminalId">
/// Which till&apos;s drawer this cash comes out of.
/// </param>
public record RefundPaymentCommand(
    Guid TicketId,
    decimal Amount,
    string Reason,
    string? PaymentMethodId = null,
    string? IdempotencyKey = null,
    Guid? DrawerTerminalId = null) : IRequest<TicketDto>, IRequirePermission, Alnerio.Application.Common.Interfaces.IAuditableCommand
{
    /// <inheritdoc />
    string IRequirePermission.RequiredPermission => "pos:receive_payment";
}

/// <summary>
/// Refunds a ticket, then runs status follow-ups and prints a receipt, and returns the reloaded
/// ticket.
/// </summary>
public class RefundPaymentCommandHandler : IRequestHandler<RefundPaymentCommand, TicketDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    private readonly TicketStatusFollow _follow;
    private readonly ReceiptSlips _slips;
    private readonly ILogger<RefundPaymentCommandHandler> _logger;
    private readonly IAuditOutcome _audit;

    public RefundPaymentCommandHandler(
        ITenantDbContext db,
        ICurrentTenantService tenant,
        TicketStatusFollow follow,
        ReceiptSlips slips,
        ILogger<RefundPaymentCommandHandler> logger,
        IAuditOutcome audit)
    {
        _db = db; _tenant = tenant;
        _follow = follow; _slips = slips; _logger = logger;
        _audit = audit;
    }

    public async Task<TicketDto> Handle(RefundPaymentCommand request, CancellationToken ct)
    {
        _logger.LogInformation("Refunding {Amount} on ticket {TicketId}",
            request.Amount, request.TicketId);

        // The shop's settings decide whether a refund must carry a reason, so they are loaded
        // before the refund is recorded.
        var behaviour = await ShopBehaviour.LoadAsync(_db, _tenant.TenantId, ct);
        // The null argument fills an optional slot this command never supplies. The idempotency
        // key lets a repeated submission come back as a replay instead of a second refund.
        var outcome = await TicketRefunds.RefundAsync(
            _db, _tenant, request.TicketId, request.Amount,
            request.Reason, request.PaymentMethodId,
            null, ct, _follow,
            request.IdempotencyKey, request.DrawerTerminalId,
            behaviour.RefundReasonRequired);

        // Flags the audit row so a double submit shows as one refund plus a replay.
        if (outcome.Replayed) _audit.Replayed();

        // Follow-ups run only after RefundAsync returns, using the outcome it produced.
        await _follow.AfterCommitAsync(outcome.Follow, _tenant.TerminalId, ct);

        // A receipt is printed only when a refund row exists, and only for the first one.
        if (outcome.Refunds.Count > 0)
        {
            // FirstAsync throws if the ticket no longer exists. The branch id is read without
            // tracking, since it is only passed to the receipt printer.
            var branch = await _db.Tickets.AsNoTracking()
                .Where(t => t.Id == request.TicketId)
                .Select(t => t.BranchId)
                .FirstAsync(ct);
            await _slips.AfterRefundAsync(
                request.TicketId, branch, outcome.Refunds[0].Id, ct);
        }

        // Reloads from the database so the result shows the refund and any status changes.
        return await TicketOperations.ReloadAndMapAsync(
            _db, request.TicketId, ct);
    }
}

/// <summary>What a refund did.</summary>
public sealed record RefundOutcome(
    IReadOnlyList<Payment> Refunds,
    FollowOutcome Follow)
{
    /// <summary>
    /// True when this request was a replay rather than a new
    /// refund. The command writes the audit row with this flag so
    /// a double-scanned refund shows up as one refund and a replay,
    /// not two refunds.
    /// </summary>
    public bool Replayed { get; init; }
}
