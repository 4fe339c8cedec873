/*
 * Runs a hosted polling loop that, unless the desktop is in maintenance, opens a fresh DI scope
 * each pass. Once a minute the pass dead-letters jobs that have hit the retry limit and recomputes
 * their issuances, then it runs one PrintDispatcher.DispatchOnceAsync pass. The backoff and the
 * embedded guard are built once in the constructor and handed to every pass, so any state they
 * keep lasts across passes. The guard's two callbacks record late outcomes in their own scopes and
 * then call RecomputeAsync for the job's issuance. Errors other than shutdown are logged and the
 * loop carries on after a short delay.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Devices.Services;
using Alnerio.Application.Database;
using Alnerio.Application.Notifications;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Printing.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alnerio.Application.Printing.Dispatch;

public sealed class PrintDispatchWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly PrintJobProcessor _printJobProcessor;
    private readonly IDeviceHostRegistry _deviceHostRegistry;
    private readonly IDesktopMaintenanceState _maintenance;
    private readonly ILogger<PrintDispatchWorker> _logger;
    /// <summary>
    /// Optional: when no instance is registered it stays null and is passed to the dispatcher as
    /// null.
    /// </summary>
    private readonly RemoteLateVerdicts? _lateVerdicts;
    private readonly PrintDispatchBackoff _backoff;
    private readonly EmbeddedPrintGuard _embedded;

    public PrintDispatchWorker(
        IServiceScopeFactory scopeFactory,
        PrintJobProcessor printJobProcessor,
        IDeviceHostRegistry deviceHostRegistry,
        IDesktopMaintenanceState maintenance,
        IConfiguration configuration,
        ILogger<PrintDispatchWorker> logger,
        RemoteLateVerdicts? lateVerdicts = null)
    {
        _scopeFactory = scopeFactory;
        _printJobProcessor = printJobProcessor;
        _deviceHostRegistry = deviceHostRegistry;
        _maintenance = maintenance;
        _logger = logger;
        _lateVerdicts = lateVerdicts;
        // Options are read from configuration only here, so changed settings take effect after the
        // worker is constructed again.
        _backoff = new PrintDispatchBackoff(options: PrintDispatchOptions.From(configuration));
        // The first callback handles a late success and the second a late failure with its error.
        // Each one creates its own scope and DbContext instead of using a pass's scope. Each
        // passes CancellationToken.None, so the host's stopping token cannot cancel the write.
        _embedded = new EmbeddedPrintGuard(
            async jobId =>
            {
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<ITenantDbContext>();
                await PrintJobRetries.MarkCompletedLateAsync(db, jobId, CancellationToken.None);
                await RecomputeAsync(scope, db, jobId);
            },
            async (jobId, error) =>
            {
                using var scope = _scopeFactory.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<ITenantDbContext>();
                await PrintJobRetries.MarkFailedLateAsync(db, jobId, error, CancellationToken.None);
                await RecomputeAsync(scope, db, jobId);
            });
    }

    // A job that settles late can still finish its issuance: recompute delivery for
    // the issuance the job belongs to and push the change when it progressed.
    private static async Task RecomputeAsync(IServiceScope scope, ITenantDbContext db, Guid jobId)
    {
        // The projection yields null when the job is missing or has no issuance, and then nothing
        // is recomputed or pushed.
        var issuanceId = await db.PrintJobs.AsNoTracking()
            .Where(j => j.Id == jobId)
            .Select(j => j.IssuanceId)
            .FirstOrDefaultAsync();
        if (issuanceId is Guid id)
        {
            // Log output from the recompute is discarded through NullLogger.
            var progressed = await IssuanceDelivery.RecomputeAsync(db, id, NullLogger.Instance);
            if (progressed)
                await ReceiptLiveChanges.PushAsync(
                    db,
                    scope.ServiceProvider.GetService<IUserNotificationService>(),
                    new[] { id },
                    NullLogger.Instance,
                    CancellationToken.None);
        }
    }

    // A till user is someone signed in at this terminal who still holds a live
    // refresh token.
    private static async Task<IReadOnlyCollection<Guid>> TillUsersAsync(
        ICatalogDbContext catalog, Guid tenantId, Guid terminalId, CancellationToken ct)
        => await TillSessions.LiveUserIds(catalog.RefreshTokens.AsNoTracking(), tenantId, terminalId, DateTime.UtcNow)
            .ToListAsync(ct);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("Print dispatch worker started");
        // MinValue makes the first pass run the sweep straight away.
        var nextDeadLetterSweepUtc = DateTime.MinValue;

        while (!ct.IsCancellationRequested)
        {
            var handled = 0;
            try
            {
                // During maintenance the whole pass is skipped, including the sweep, and handled
                // stays 0, so the loop waits 5 seconds.
                if (!_maintenance.IsInMaintenance)
                {
                    using var scope = _scopeFactory.CreateScope();
                    var db = scope.ServiceProvider.GetRequiredService<ITenantDbContext>();
                    if (DateTime.UtcNow >= nextDeadLetterSweepUtc)
                    {
                        // The next sweep time is set before any query runs, so a sweep that throws
                        // is retried a minute later rather than on every pass.
                        nextDeadLetterSweepUtc = DateTime.UtcNow.AddMinutes(1);
                        // These ids are read before DeadLetterExhaustedAsync runs, so the list
                        // reflects the jobs as they stood before that call. The list holds at most
                        // 500 ids, and only jobs tied to an issuance with RetryCount of 3 or more
                        // are included.
                        var exhausted = await db.PrintJobs.AsNoTracking()
                            .Where(j => (j.Status == "Queued" || j.Status == "Sent")
                                && j.RetryCount >= 3
                                && j.IssuanceId != null)
                            .Select(j => j.Id)
                            .Take(500)
                            .ToListAsync(ct);

                        // The count returned here decides whether any recompute or push happens at
                        // all.
                        var deadLettered = await PrintJobRetries.DeadLetterExhaustedAsync(db, ct);
                        if (deadLettered > 0)
                        {
                            _logger.LogWarning(
                                "Dead-lettered {Count} print jobs that exceeded {MaxRetries} retries",
                                deadLettered, 3);
                            // Only the issuance ids returned by the recompute are pushed as live
                            // changes.
                            var deliverableIssuanceIds = await IssuanceDelivery.RecomputeForJobsAsync(db, exhausted, _logger, ct);
                            await ReceiptLiveChanges.PushAsync(
                                db,
                                scope.ServiceProvider.GetService<IUserNotificationService>(),
                                deliverableIssuanceIds,
                                _logger,
                                ct);
                        }
                    }

                    // GetService returns null when no catalog context is registered, and then
                    // tillUsers is passed as null.
                    var catalog = scope.ServiceProvider.GetService<ICatalogDbContext>();
                    var summary = await PrintDispatcher.DispatchOnceAsync(
                        db, _printJobProcessor, _deviceHostRegistry, _logger, ct, backoff: _backoff, embedded: _embedded,
                        tillUsers: catalog == null ? null
                            : new TillUsersLookup((tenantId, terminalId, token) => TillUsersAsync(catalog, tenantId, terminalId, token)),
                        lateVerdicts: _lateVerdicts,
                        livePush: scope.ServiceProvider.GetService<IUserNotificationService>());
                    // Printed plus failed jobs count as work. Any other outcome leaves handled at
                    // 0.
                    handled = summary.Printed + summary.Failed;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Keep the polling loop alive so a transient DB/network error does
                // not permanently stop printing until the app is restarted.
                _logger.LogError(ex, "Print dispatch worker error");
            }

            try
            {
                // The loop polls every 1 second while jobs are being printed or failed, and every
                // 5 seconds when idle, after an error, or during maintenance.
                await Task.Delay(TimeSpan.FromSeconds(handled > 0 ? 1 : 5), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
