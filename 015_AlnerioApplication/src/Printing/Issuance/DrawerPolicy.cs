using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.Printing.Entities;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>Drawer-kick policy (Printer.DrawerKickPolicy): EverySale = always; else an automatic kick iff a cash payment of the ticket was completed after the previous automatic kick (any cash payment if there was none yet).</summary>
public static class DrawerPolicy
{
    public static Task<bool> AllowsAsync(ITenantDbContext db, Printer printer, Ticket ticket, DateTime? previousAutomaticAt, CancellationToken ct)
    {
        // Any policy value other than EverySale, including null, falls through to the cash-payment
        // rule.
        if (printer.DrawerKickPolicy == "EverySale")
        {
            return Task.FromResult(true);
        }
        string cash = "Cash";
        // Strictly later than the previous kick: a payment stamped at exactly that instant does
        // not kick again; with no previous kick, any cash payment does.
        return Task.FromResult(ticket.Payments.Any(p => p.PaymentType == cash && (!previousAutomaticAt.HasValue || p.PaidAt > previousAutomaticAt.Value)));
    }
}
