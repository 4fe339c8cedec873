/*
 * Builds a read-only payment preview for a ticket. It loads the ticket, the optional payment
 * method and the customer's stored balance without change tracking. It then passes the clamped
 * amount, the remaining balance, an on-account flag and that balance to PaymentSettlement.Compute.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Alnerio.Mediation;
using Alnerio.Domain.POS;
using Alnerio.Domain.Settings.Entities;

using Alnerio.Application.POS.Services;
namespace Alnerio.Application.POS.Queries;

/// <summary>
/// Read-only settlement preview for the due/debt/change dialog, computed through
/// <see cref="PaymentSettlement.Compute"/> (no client arithmetic of its own).
/// It mutates nothing and publishes no event.
/// </summary>
public sealed record PaymentPreviewDto(
    decimal Amount,
    decimal DueApplied,
    decimal DebtCollected,
    decimal Change,
    decimal CustomerBalance);

public sealed class GetPaymentPreviewQueryHandler : IRequestHandler<GetPaymentPreviewQuery, PaymentPreviewDto>
{
    private readonly ITenantDbContext _db;

    public GetPaymentPreviewQueryHandler(ITenantDbContext db) => _db = db;

    public async Task<PaymentPreviewDto> Handle(GetPaymentPreviewQuery request, CancellationToken ct)
    {
        var ticket = await _db.Tickets.AsNoTracking().FirstOrDefaultAsync(t => t.Id == request.TicketId, ct)
            ?? throw new NotFoundException("Ticket", request.TicketId);

        // A PaymentMethodId that is not a valid Guid, or that has no matching row, leaves method
        // null, so the payment is treated as not on account instead of failing.
        PaymentMethod? method = System.Guid.TryParse(request.PaymentMethodId, out var methodId)
            ? await _db.PaymentMethods.AsNoTracking().FirstOrDefaultAsync(pm => pm.Id == methodId, ct)
            : null;
        var isOnAccount = method is not null && PaymentMethodTender.TypeOf(method) == "Credit";

        var balance = 0L;
        // The balance stays 0 when the ticket has no customer or the customer row is missing,
        // because FirstOrDefaultAsync then yields the default long.
        if (ticket.CustomerId.HasValue)
            balance = await _db.Customers
                .AsNoTracking()
                .Where(c => c.Id == ticket.CustomerId.Value)
                .Select(c => c.CurrentBalance)
                .FirstOrDefaultAsync(ct);

        // A negative amount is clamped, so -5 is previewed as 0.
        var amount = System.Math.Max(0m, request.Amount);
        var r = PaymentSettlement.Compute(amount, ticket.RemainingBalance, isOnAccount, balance);

        // CustomerBalance is divided by 100, so a stored 1250 shows as 12.50, while Compute
        // received the undivided value.
        return new PaymentPreviewDto(
            Amount: amount,
            DueApplied: r.DueApplied,
            DebtCollected: r.DebtCollected,
            Change: r.Change,
            CustomerBalance: balance / 100m);
    }
}
