/*
 * Replays a deferred print bell. PayloadOf flattens a print outcome into storable fields, keeping
 * each problem kind as its enum name and each printer as an id. HandleAsync reverses this: it
 * loads the printers that still exist, rebuilds the outcome and rings PrintDocumentBell. A failed
 * bell needs no compensation.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Notifications;
using Alnerio.Application.Printing.Documents;
using Alnerio.Domain.Common;
using Alnerio.Domain.Printing.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PrintProblemKind = Alnerio.Application.Printing.Documents.PrintDocumentProblemKind;

namespace Alnerio.Application.Common.Deferred;

/// <summary>
/// Replays <see cref="PrintBellPayloadV1"/>: resolves the recorded printers
/// with a live lookup and rebuilds the outcome the bell summarizes.
/// </summary>
public sealed class PrintBellDeferredHandler : IDeferredEventHandler
{
    public string Kind => "PrintBell";

    /// <summary>
    /// Builds the bell's durable form from a print outcome.
    /// </summary>
    public static PrintBellPayloadV1 PayloadOf(
        DeferredScope scope, Guid ticketId, PrintDocumentOutcome outcome) => new(
        scope, ticketId, outcome.Mode, outcome.DocumentName,
        outcome.Problems
            .Select(x => new DeferredPrintProblem(x.Kind.ToString(), x.TargetId, x.Printer?.Id, x.Detail))
            .ToList());

    public async Task HandleAsync(IDeferredPayload payload, IServiceProvider services, CancellationToken ct)
    {
        var p  = (PrintBellPayloadV1)payload;
        var db = services.GetRequiredService<ITenantDbContext>();

        // Each printer id is collected once, and problems without a printer add nothing, so a
        // payload with no printer ids skips the database query.
        var printerIds = p.Problems
            .Where(x => x.PrinterId is not null)
            .Select(x => x.PrinterId!.Value)
            .Distinct()
            .ToList();
        // A printer deleted since the bell was recorded is simply absent from this dictionary.
        var printers = printerIds.Count == 0
            ? new Dictionary<Guid, Printer>()
            : await db.Printers.AsNoTracking()
                .Where(x => printerIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, ct);

        // Enum.Parse throws if a stored kind name matches no PrintDocumentProblemKind member,
        // while a missing printer becomes null instead of failing the replay.
        var problems = p.Problems
            .Select(x => new PrintDocumentProblem(
                Enum.Parse<PrintProblemKind>(x.Kind),
                x.TargetId,
                x.PrinterId is { } id && printers.TryGetValue(id, out var printer) ? printer : null,
                x.Detail))
            .ToList();

        // The status is fixed to Ran and the fourth argument is an empty collection, because the
        // payload carries only the mode, document name and problems.
        var outcome = new PrintDocumentOutcome(
            PrintDocumentStatus.Ran, p.Mode, p.DocumentName, [], problems);

        await PrintDocumentBell.RingAsync(
            outcome,
            p.Scope.TenantId, p.Scope.BranchId, p.TicketGuid, p.Scope.UserId,
            db,
            services.GetRequiredService<IUserNotificationService>(),
            services.GetRequiredService<ILogger<PrintBellDeferredHandler>>(),
            ct);
    }

    public Task OnFailedAsync(IDeferredPayload payload, IServiceProvider services, Exception error, CancellationToken ct)
        => Task.CompletedTask;  // a failed bell has nothing to compensate.
}
