/*
 * Builds refund and return slip requests, and issues them after a refund or return when the
 * tenant's settings turn auto-print on. Each issue whose outcome is not Deferred rings the print
 * document bell. Issue and bell failures are logged rather than thrown, so the after-refund and
 * after-return calls still complete; cancellation still propagates.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Application.Printing.Documents;
using Alnerio.Domain.Printing.Enums;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Issuance;

public class ReceiptSlips(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    ReceiptIssuer issuer,
    IUserNotificationService notifications,
    ILogger<ReceiptSlips> logger)
{
    /// <summary>
    /// Static and tied to the current tenant, user and terminal, so callers outside this class can
    /// build the same request; the payment id picks which refund the slip covers.
    /// </summary>
    public static IssuanceRequest RefundRequest(ICurrentTenantService tenant, Guid branchId, Guid ticketId,
        Guid paymentId, string origin) => new(tenant.TenantId, branchId, ticketId, tenant.UserId,
        tenant.TerminalId, IssuanceIntent.RefundSlip, origin) { BootstrapKey = "customer-receipt",
        PaymentId = paymentId };

    public static IssuanceRequest ReturnRequest(ICurrentTenantService tenant, Guid branchId, Guid ticketId,
        Guid returnId, string origin) => new(tenant.TenantId, branchId, ticketId, tenant.UserId,
        tenant.TerminalId, IssuanceIntent.ReturnSlip, origin) { BootstrapKey = "customer-receipt",
        ReturnId = returnId };

    public async Task AfterRefundAsync(Guid ticketId, Guid branchId, Guid? firstRefundPaymentId,
        CancellationToken ct)
    {
        // Nothing prints without a first refund payment id; the settings query runs only when one
        // is given.
        if (firstRefundPaymentId is Guid paymentId && await db.TenantSettings.AsNoTracking()
                .AnyAsync(s => s.TenantId == tenant.TenantId && s.AutoPrintRefundSlip, ct))
            await RunAsync(RefundRequest(tenant, branchId, ticketId, paymentId, "Rule"), ct);
    }

    public async Task AfterReturnAsync(Guid returnId, Guid ticketId, Guid branchId, Guid? firstRefundPaymentId,
        CancellationToken ct)
    {
        // Both flags are read in one query; a tenant with no settings row gets no slips at all.
        var settings = await db.TenantSettings.AsNoTracking()
            .Where(s => s.TenantId == tenant.TenantId)
            .Select(s => new { s.AutoPrintReturnSlip, s.AutoPrintRefundSlip }).FirstOrDefaultAsync(ct);
        if (settings is null)
            return;

        if (settings.AutoPrintReturnSlip)
            await RunAsync(ReturnRequest(tenant, branchId, ticketId, returnId, "Rule"), ct);

        // The refund slip is issued after the return slip. Example: return flag true, refund flag
        // true, payment id null gives only the return slip.
        if (settings.AutoPrintRefundSlip && firstRefundPaymentId is Guid paymentId)
            await RunAsync(RefundRequest(tenant, branchId, ticketId, paymentId, "Rule"), ct);
    }

    private async Task RunAsync(IssuanceRequest request, CancellationToken ct)
    {
        try
        {
            IssuanceOutcome outcome = await issuer.IssueAsync(request, ct);
            // A deferred outcome has no print to announce yet, so the bell is skipped.
            if (outcome.Status != IssuanceStatus.Deferred)
                await PrintDocumentBell.RingAsync(outcome.Print, request.TenantId, request.BranchId,
                    request.TicketId, request.UserId, db, notifications, logger, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogError(ex, "Auto-print of the {Intent} slip for ticket {TicketId} failed",
                request.Intent, request.TicketId);
        }
    }
}
