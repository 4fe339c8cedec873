using System.Text.Json;
using FluentValidation;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Services;
using Alnerio.Application.Reporting.EndOfDay;
using Alnerio.Application.Shifts;
using Alnerio.Application.Staff.Jobs;
using Alnerio.Application.Stock.Deliveries;
using Alnerio.Domain.Common.Entities;
using Alnerio.Domain.Events;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Tenancy.Enums;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

/// <summary>Adds a payment to a ticket. If the balance is fully settled, the ticket transitions to Sold.</summary>
public partial class AddPaymentCommandHandler(ITenantDbContext db, ICurrentTenantService tenant, IPublisher publisher, ILogger<AddPaymentCommandHandler> logger, IAuditOutcome audit) : IRequestHandler<AddPaymentCommand, TicketDto>
{
    /// <summary>The audit action recorded when the till showed one tender but a different settlement was booked.</summary>
    public const string PaymentTenderMismatchAction = "PaymentTenderMismatch";

    /// <summary>
    /// Lookups, replay check and settlement arithmetic all run before the transaction opens; only
    /// the writes from ApplyPayment onward commit or roll back together.
    /// </summary>
    public async Task<TicketDto> Handle(AddPaymentCommand request, CancellationToken ct)
    {
        // An unknown payment method stops the command before anything is audited or written.
        var paymentMethod = await db.PaymentMethods.SingleOrDefaultAsync(x => x.PaymentMethodId == request.PaymentMethodId, ct)
            ?? throw new InvalidOperationException($"Payment method '{request.PaymentMethodId}' not found.");

        var ticketInfo = await db.Tickets.SingleOrDefaultAsync(x => x.Id == request.TicketId, ct);
        // A missing ticket yields an empty number here; the later SingleAsync on the same id is
        // what fails for it.
        var ticketNumber = ticketInfo?.Number ?? string.Empty;

        // The replay check runs before any audit or write, so a retried request returns the
        // current ticket without booking money twice.
        if (await IsReplayAsync(db, request, ticketNumber, ct))
        {
            audit.RecordInBand("ticket", request.TicketId, "Replayed", $"method='{request.PaymentMethodId}' amount={request.Amount} via={request.PaymentVia}", ct);
            return await GetTicketResponse(request.TicketId, ct);
        }

        audit.RecordInBand("ticket", request.TicketId, "PaymentBooked", $"method='{request.PaymentMethodId}' amount={request.Amount} via={request.PaymentVia}", ct);

        // A tender mismatch is recorded as a diagnostic warning, never a rejection.
        var bookedTender = GrossInventoryFlowHelper.BookedTenderCode(paymentMethod);
        RecordTenderMismatch(request, ticketInfo!, bookedTender);

        var maxChangePercentage = paymentMethod.MaxChangePercentage;
        // With no positive cap the whole amount is the ceiling; e.g. amount 50 and cap 10 gives a
        // ceiling of 5.
        var maxChange = maxChangePercentage is > 0 ? request.Amount * maxChangePercentage.Value / 100 : request.Amount;
        var changeAmount = PaymentSettlement.ChangeAllowance(maxChange);

        // Money placed in the drawer by this payment: the amount tendered plus the change given back.
        var cashDrawerCredit = request.Amount + changeAmount;
        // Cash codes always count in the drawer; the two voucher-like tenders count only when they
        // actually put money in.
        var countsInDrawer = GrossInventoryFlowHelper.CashPaymentMethodCodes.Contains(bookedTender)
            || cashDrawerCredit > 0 && (bookedTender == HospitalityStatusCodes.Redo
                || bookedTender == HospitalityStatusCodes.PaymentVoucher);

        var ticket = await db.Tickets.SingleAsync(t => t.Id == request.TicketId, ct);
        // Only the still-owed part settles the bill; e.g. 30 paid on 25 remaining gives subTotal
        // 25, remainder 5 booked as tip, and a global balance of 0.
        var subTotal = request.Amount < ticket.GlobalRemainingBalance ? request.Amount : ticket.GlobalRemainingBalance;
        var newGlobalTotalAmount = ticket.GlobalTotalAmount + subTotal;
        var newGlobalRemainingBalance = Math.Max(0, ticket.GlobalRemainingBalance - subTotal);
        var remainder = request.Amount - subTotal;
        var tipAmount = remainder > 0 ? remainder : 0;
        var fidelitiseAmount = paymentMethod.CreatesFidelity == true ? request.Amount * ticket.FidelityCreateRateUsed : 0m;

        // A balance of a cent or less counts as fully paid, absorbing rounding from split
        // payments.
        var isComplete = newGlobalRemainingBalance <= 0.01m;
        var keepsBookingOpen = paymentMethod.KeepDocumentSateOnPayment == true;
        // A method that keeps the document state leaves it unchanged while the bill is open, or
        // when the caller asks to keep billing open after completion; otherwise the bill becomes
        // Sold, or TenderedAndClosed when a close is requested.
        var newState = keepsBookingOpen && (!isComplete || request.KeepBillingOpenWhenPaymentCompletes)
            ? ticket.State
                : request.RequestClose ? TicketState.TenderedAndClosed : TicketState.Sold;

        // The sale time is set once; a ticket already sold keeps its original time.
        DateTime? soldAt = newState is TicketState.Sold or TicketState.TenderedAndClosed && ticket.SoldAt == null
            ? request.OccurredAt
            : null;
        var newTotalPaid = ticket.TotalPaid + request.Amount;
        var newRemainingBalance = ticket.RemainingBalance - subTotal;

        // Runs before anything is written, so a settlement that does not add up leaves the ticket
        // untouched.
        AssertSettlementMatches(
            request,
            bookedTender,
            newRemainingBalance,
            tipAmount,
            changeAmount,
            countsInDrawer,
            ticket.Meals,
            ticket.Covers,
            ticket.MealsPercentage,
            ticket.Percentage);

        var depositAccount = SettlementPostingAccounts.IsDataBacked(paymentMethod)
            ? SettlementPostingAccounts.Payable(ticket.TenantId)
            : SettlementPostingAccounts.Deposits;
        var depositMovementDirection = SettlementPostingAccounts.MovementDirection(paymentMethod);
        var depositMovementAccount = depositMovementDirection == DocumentMovementDirection.None
            ? null
            : SettlementPostingAccounts.Movement(ticket.TenantId);
        var depositRelease = await db.DepositReleases
            .SingleOrDefaultAsync(x => x.DepositId == request.TicketId && x.ReleaseCode == request.PaymentMethodId, ct);

        TicketDto response;
        // The payment, the totals and the follow-up writes commit or roll back together.
        await using var transaction = await db.Database.BeginTransactionAsync(ct);
        ticket.ApplyPayment(
            request.Amount,
            request.PaymentMethodId,
            request.Currency,
            newState,
            changeAmount,
            cashDrawerCredit,
            tipAmount,
            fidelitiseAmount,
            soldAt,
            request.PaymentVia,
            request.AuthorizationReference,
            depositAccount,
            depositMovementDirection,
            depositMovementAccount,
            depositRelease,
            request.IdempotencyKey);

        // Bill-wide payment progress stays central: the ticket row owns these running totals
        // across every split payment, not only the latest payment row.
        await db.Tickets
            .Where(t => t.Id == request.TicketId)
            .ExecuteUpdateAsync(
                setters =>
                {
                    // The coalesce keeps an existing SoldAt on the row even if another payment set
                    // it first.
                    setters.SetProperty(t => t.TotalPaid, newTotalPaid)
                        .SetProperty(t => t.RemainingBalance, newRemainingBalance)
                        .SetProperty(t => t.State, newState)
                        .SetProperty(t => t.SoldAt, t => t.SoldAt ?? soldAt);
                },
                ct);

        // The gross revenue is the sum of the payments received, less the change given back.
        var newGlobalSubTotal = (await db.Payments
            .Where(x => x.TicketId == request.TicketId && x.IsCancelled == false)
            .SumAsync(x => (decimal?)x.Amount, ct) ?? 0m)
            - (await db.Payments
                .Where(x => x.TicketId == request.TicketId && x.IsCancelled == false)
                .SumAsync(x => (decimal?)x.ChangeAmount, ct) ?? 0m);
        // The gross figure is read back from payment rows, so every split payment counts, not just
        // this one.
        ticket.SetGlobals(newGlobalTotalAmount, newGlobalSubTotal, newGlobalRemainingBalance);

        if (isComplete)
        {
            // Zeroes the outstanding figures outright so a sub-cent leftover never reopens the
            // bill.
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE POS_Ticket SET GlobalRemainingBalance = 0, GlobalTotalAmount = 0, RemainingBalance = 0 WHERE Id = {request.TicketId}",
                ct);

            // Related tickets with the same number and tenant that are still pending payment
            // follow the new state, excluding the one release counter named here.
            await db.Tickets
                .Where(x => x.Number == ticketInfo!.Number && x.TenantId == ticketInfo.TenantId
                    && (x.State == TicketState.PendingForPayment
                        || x.State == TicketState.PendingForPaymentOnDiscounts)
                    && x.ReleaseCounter != "Pagos-Cobros")
                .ExecuteUpdateAsync(setters => setters.SetProperty(x => x.State, newState), ct);
        }

        // Saves the tracked changes from ApplyPayment, SetGlobals and any mismatch audit entry
        // inside the same transaction.
        await db.SaveChangesAsync(ct);

        if (!string.IsNullOrEmpty(request.KitchenNotes))
        {
            await db.Tickets
                .Where(t => t.Id == request.TicketId)
                .ExecuteUpdateAsync(setters => setters.SetProperty(t => t.KitchenNotes, request.KitchenNotes), ct);
        }

        // The shift's money drawer, fidelity and promotion tallies are added in one atomic SQL UPDATE,
        // so concurrent payments against the same open shift cannot lose updates.
        if (ticketInfo?.WorkShiftId is not null
            && (cashDrawerCredit > 0 || fidelitiseAmount > 0 || subTotal > 0))
        {
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE ASET_WorkShift SET MoneyDrawer = MoneyDrawer + {cashDrawerCredit}, FidelitiseTotalAmount = FidelitiseTotalAmount + {fidelitiseAmount}, PromotionTotalAmount = PromotionTotalAmount + {subTotal} WHERE Id = {ticketInfo.WorkShiftId}",
                ct);
        }

        if (isComplete)
        {
            // Staff movements are staged per shift when there is no workday schedule, and
            // aggregated per workday otherwise.
            if (ticket.WorkdaySchedule == null && ticketInfo?.WorkShiftId is { } workShiftId)
                await StageStaffMovementsAsync(workShiftId, ct);

            if (ticket.WorkdaySchedule != null)
                await StageAggregatedStaffMovementsAsync(request.TicketId, ticket.WorkdayCode, ct);

            // Flags the ticket so its global totals are recalculated after this payment completes
            // it.
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"UPDATE POS_Ticket SET NeedsGlobalRecalculation = 1 WHERE Id = {request.TicketId}",
                ct);

            // Published before commit, so subscribers may see the event even if the commit later
            // fails.
            await publisher.Publish(new EndPaymentEvent(
                ticketInfo!.Id,
                ticketInfo.Number,
                ticketInfo.LastAmezonId,
                ticketInfo.Guid.ToString()), ct);
        }

        await transaction.CommitAsync(ct);
        // The response is read after commit so it reflects every write made above.
        response = await GetTicketResponse(request.TicketId, ct);

        return response;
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
                audit: "till");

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
