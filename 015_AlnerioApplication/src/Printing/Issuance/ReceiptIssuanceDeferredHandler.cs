using Alnerio.Application.Common.Deferred;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Application.Printing.Documents;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Printing.Issuance;

#pragma warning disable ALNERIO_PRINT001

/// <summary>
/// One issuance, performed where it CAN be performed: inside the page's
/// POST, with the operator's own scope, writing their ticket. The actor
/// lives on the payload: stamping is separate from performing, and a
/// refusal here is a refusal, not a failure to identify. Carries only the
/// printed surface.
/// </summary>
public sealed class ReceiptIssuanceDeferredHandler : IDeferredEventHandler
{
    /// <summary>
    /// The deferred-event kind string; it must match the name the payload is queued under, or the
    /// event reaches no handler.
    /// </summary>
    public string Kind => "ReceiptIssuance";

    public async Task HandleAsync(
        IDeferredPayload payload, IServiceProvider services, CancellationToken ct)
    {
        // This cast throws if a payload of another type arrives under this Kind.
        var p = (ReceiptIssuancePayloadV1)payload;
        var outcome = await services.GetRequiredService<ReceiptIssuer>()
            .ClaimManualAsync(ReceiptIssuer.RequestOf(p), ct);
        // A Rule issuance has no page owning its bell — the commit IS
        // system-triggered, so its outcome reaches the operator here
        // instead of only the log. The VAT refusals are acts refused
        // before any print and ring the bell too; other refusals stay
        // silent on purpose.
        var consumerRule = p.Origin == "Rule";
        // The Rule origin rings the bell on every outcome, while a page-started issuance rings it
        // only on the two VAT refusals.
        if (consumerRule
            || outcome.Status is IssuanceStatus.VatOnRequiresOriginal
                or IssuanceStatus.VatTaxpayer)
        {
            // The bell reports outcome.Print, which keeps its Ran default when no print step
            // applied.
            await PrintDocumentBell.RingAsync(
                outcome.Print,
                p.Scope.TenantId,
                p.Scope.BranchId,
                p.TicketGuid,
                p.Scope.UserId,
                services.GetRequiredService<ITenantDbContext>(),
                services.GetRequiredService<IUserNotificationService>(),
                services.GetRequiredService<ILogger<ReceiptIssuanceDeferredHandler>>(),
                ct);
        }
    }

    // Runs after the retry policy is exhausted: an issuance that threw
    // may have produced no documents, and only the handler still has
    // (tenant, user), so the bell rings with the failure's message.
    public Task OnFailedAsync(
        IDeferredPayload payload, IServiceProvider services,
        Exception error, CancellationToken ct)
    {
        // Only the payload reaches this point; no outcome from the failed issuance is available.
        var p = (ReceiptIssuancePayloadV1)payload;
        // This builds a whole-ticket outcome with no jobs and one Failed problem carrying the
        // exception message, so the operator sees why every retry failed.
        return PrintDocumentBell.RingAsync(
            new PrintDocumentOutcome(
                PrintDocumentStatus.Ran,
                "WholeTicket",
                null,
                Array.Empty<Domain.Printing.Entities.PrintJob>(),
                new[] { new PrintDocumentProblem(PrintDocumentProblemKind.Failed, null, null, error.Message) }),
            p.Scope.TenantId,
            p.Scope.BranchId,
            p.TicketGuid,
            p.Scope.UserId,
            services.GetRequiredService<ITenantDbContext>(),
            services.GetRequiredService<IUserNotificationService>(),
            services.GetRequiredService<ILogger<ReceiptIssuanceDeferredHandler>>(),
            ct);
    }
}
