using System.Text.Json;
using FluentValidation;
using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Shifts;
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Common.SharedKernel;
using Alnerio.Domain.POS;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Events;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

/// <summary>Adds a payment to a ticket. If the balance is fully settled, the ticket transitions to Paid.</summary>
public partial class AddPaymentCommandHandler(ITenantDbContext db, ICurrentTenantService tenant, IPublisher publisher, ILogger<AddPaymentCommandHandler> logger, IAuditOutcome audit) : IRequestHandler<AddPaymentCommand, TicketDto>
{
    /// <summary>The audit action recorded when the till showed one tender but a different settlement was booked.</summary>
    public const string PaymentTenderMismatchAction = "PaymentTenderMismatch";

    /// <summary>
    /// Lookups, replay check and settlement arithmetic all run before the transaction opens; only
    /// the writes from AddPayment onward commit or roll back together.
    /// </summary>
    public async Task<TicketDto> Handle(AddPaymentCommand request, CancellationToken ct)
    {
        // An unknown payment method stops the command before anything is audited or written.
        var paymentMethod = (Guid.TryParse(request.PaymentMethodId, out var methodId)
                ? await db.PaymentMethods.AsNoTracking().SingleOrDefaultAsync(x => x.Id == methodId, ct)
                : null)
            ?? throw new InvalidOperationException($"Payment method '{request.PaymentMethodId}' not found.");

        var ticketInfo = await db.Tickets
            .Include(t => t.Payments)
            .SingleOrDefaultAsync(x => x.Id == request.TicketId, ct);
        // A missing ticket yields an empty number here; it fails right after the replay check.
        var ticketNumber = ticketInfo?.DisplayNumber ?? string.Empty;

        // The replay check runs before any audit or write, so a retried request returns the
        // current ticket without booking money twice.
        if (!string.IsNullOrEmpty(request.IdempotencyKey) && await IsReplayAsync(db, request, ticketNumber, ct))
        {
            audit.Replayed();
            return await TicketOperations.ReloadAndMapAsync(db, request.TicketId, ct);
        }

        var ticket = ticketInfo ?? throw new NotFoundException(nameof(Ticket), request.TicketId);

        // A tender mismatch is recorded as a diagnostic warning, never a rejection.
        var bookedTender = PaymentMethodTender.TypeOf(paymentMethod);
        RecordTenderMismatch(request, ticket, bookedTender);

        // An on-account payment is charged to the ticket's customer; any other payment first pays
        // the bill, then the customer's debt, and the rest goes back as change.
        var isOnAccount = bookedTender == WellKnownPaymentTypes.Credit;
        var customer = ticket.CustomerId is { } customerId
            ? await db.Customers.FirstOrDefaultAsync(c => c.Id == customerId, ct)
            : null;
        if (isOnAccount && customer is null)
            throw new DomainException("ON_ACCOUNT_REQUIRES_CUSTOMER", "A sale on account needs a customer on the ticket.");
        var settlement = PaymentSettlement.Compute(request.Amount, ticket.RemainingBalance, isOnAccount, customer?.CurrentBalance ?? 0L);

        // The drawer (and so the shift) this money lands in; cash taken where no drawer is open
        // is refused.
        var drawer = await ShiftDrawers.ResolveForMoneyAsync(db, tenant, ticket.BranchId, request.DrawerTerminalId, ct);
        ShiftDrawers.EnsureCashCanBeTaken(drawer, bookedTender == WellKnownPaymentTypes.Cash);

        var previousState = ticket.State;

        // The payment, the account entry and the shift pin commit or roll back together.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        await ShiftPayments.PinOpenShiftAsync(db, drawer.ShiftId, ct);

        // The payment row holds what was applied (bill and debt); the change rides beside it, so
        // amount plus change is what was tendered.
        var payment = ticket.AddPayment(
            request.PaymentMethodId,
            string.IsNullOrWhiteSpace(request.PaymentMethodName) ? paymentMethod.Name : request.PaymentMethodName,
            settlement.Applied,
            request.Currency,
            bookedTender,
            tenant.UserId,
            drawer.ShiftId,
            settlement.Change,
            request.IdempotencyKey);
        db.Payments.Add(payment);

        if (isOnAccount)
        {
            db.CustomerTransactions.Add(customer!.ChargeToAccount(
                Piasters.From(settlement.DueApplied), ticket.Id, drawer.ShiftId, ticket.BranchId, tenant.UserId));
        }
        else if (settlement.DebtCollected > 0m)
        {
            db.CustomerTransactions.Add(customer!.CollectPayment(
                Piasters.From(settlement.DebtCollected), paymentMethod.Id, ticket.BranchId, tenant.UserId,
                drawer.ShiftId, ticket.Id));
        }

        // Saves the payment, the totals and any mismatch audit entry inside the same transaction.
        await db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);

        // A payment that settles the bill moves the ticket to Paid.
        if (ticket.State != previousState)
        {
            await publisher.Publish(new TicketStateChangedDomainEvent(
                ticket.Id, ticket.TenantId, ticket.BranchId, tenant.UserId,
                previousState, ticket.State, ticket.GrandTotal, ticket.TotalPaid, ticket.Currency,
                ticket.DepartmentId, ticket.TicketTypeId), ct);
        }

        // The response is read after commit so it reflects every write made above.
        return await TicketOperations.ReloadAndMapAsync(db, request.TicketId, ct);
    }

    /// <summary>
    /// Returns <c>true</c> when a payment with the same idempotency key already exists on the
    /// ticket, meaning this command is a retry and should replay the existing payment rather
    /// than charge twice. Throws <see cref="IdempotencyKeyReused"/> when the key was first used
    /// for a different payment.
    /// </summary>
    internal static async Task<bool> IsReplayAsync(ITenantDbContext db, AddPaymentCommand request, string ticketNumber, CancellationToken ct)
    {
        // The key is matched per ticket, so the same key on a different ticket is not a replay.
        var existing = await db.Payments.AsNoTracking().FirstOrDefaultAsync(p => p.TicketId == request.TicketId && p.IdempotencyKey == request.IdempotencyKey, ct);
        if (existing is null) return false;

        // The stored amount plus change must equal the new request's amount, with the method
        // compared case-insensitively; any difference means the key was reused for another
        // payment.
        if (existing.Amount + existing.ChangeAmount != request.Amount || !string.Equals(existing.PaymentMethodId, request.PaymentMethodId, StringComparison.OrdinalIgnoreCase))
            throw IdempotencyKeyReused.For("payment on ticket", request.TicketId, ticketNumber,
                "till");

        return true;
    }

    /// <summary>
    /// Records a <see cref="PaymentTenderMismatchAction"/> entry and a warning when the till showed
    /// a tender other than the one booked by the payment method. Observability only.
    /// </summary>
    void RecordTenderMismatch(AddPaymentCommand request, Ticket ticketInfo, string bookedTender)
    {
        var shownTender = request.DisplayedTender?.Trim();
        // A blank shown tender, or one differing only in case or surrounding spaces, is not a
        // mismatch.
        if (string.IsNullOrEmpty(shownTender)
            || string.Equals(shownTender, bookedTender, StringComparison.OrdinalIgnoreCase))
            return;

        logger.LogWarning(
            "Payment on ticket {TicketId}: the till showed tender {Shown} for method {MethodId}, booked by the method's own tender {Booked}",
            ticketInfo.Id, shownTender, request.PaymentMethodId, bookedTender);

        // The entry is only added to the context here; it is persisted by the handler's later
        // SaveChanges.
        db.AuditLog.Add(AuditLogEntry.Create(
            tenant.UserId,
            PaymentTenderMismatchAction,
            JsonSerializer.Serialize(new
            {
                ticketId = ticketInfo.Id,
                paymentMethodId = request.PaymentMethodId,
                displayedTender = shownTender,
                bookedTender,
                amount = request.Amount,
                terminalId = tenant.TerminalId,
            }),
            tenantId: ticketInfo.TenantId));
    }
}
