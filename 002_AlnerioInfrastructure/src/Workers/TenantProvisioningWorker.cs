/*
 * Polls the catalogue for provisioning jobs and runs them one at a time, oldest request first.
 * Each job is marked InProgress and saved before the provisioner runs. The outcome is then
 * recorded on the job (and on the tenant when it succeeds or fails permanently) and saved with
 * retries.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Identity.Enums;
using Alnerio.Infrastructure.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Workers;

public sealed class TenantProvisioningWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<TenantProvisioningWorker> _logger;

    public TenantProvisioningWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<TenantProvisioningWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("Tenant provisioning worker started");

        // A new scope per iteration gives each job a fresh catalogue context.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var catalogDb = scope.ServiceProvider.GetRequiredService<IProvisioningDbContext>();

                // Failed jobs are picked again only while RetryCount is below 3. Jobs left
                // InProgress or FailedPermanently never match.
                var job = await catalogDb.ProvisioningJobs
                    .Where(j => j.Status == "Pending" || (j.Status == "Failed" && j.RetryCount < 3))
                    .OrderBy(j => j.RequestedAt)
                    .FirstOrDefaultAsync(ct);

                if (job is null)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                    continue;
                }

                // Saved before provisioning starts, so the job no longer matches the query while
                // it runs.
                job.Status = "InProgress";
                job.StartedAt = DateTime.UtcNow;
                await catalogDb.SaveChangesAsync(ct);

                var provisioner = scope.ServiceProvider.GetRequiredService<TenantDatabaseProvisioner>();
                try
                {
                    await provisioner.ProvisionAsync(job.TenantId, ct);
                    job.Status = "Completed";
                    job.CompletedAt = DateTime.UtcNow;

                    // CancellationToken.None: once provisioning has succeeded, the tenant is still
                    // marked Active even if shutdown has begun.
                    var tenant = await catalogDb.Tenants.FirstAsync(t => t.Id == job.TenantId, CancellationToken.None);
                    tenant.Status = TenantStatus.Active;
                    tenant.ModifiedAt = DateTime.UtcNow;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Shutdown: hand the job back so the next run picks it up again.
                    job.Status = "Pending";
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to provision tenant {TenantId}", job.TenantId);
                    job.RetryCount++;
                    // For a job starting at zero retries, the first failure gives RetryCount 1 and
                    // Failed, so it is picked up again. The third failure gives 3 and
                    // FailedPermanently, and the tenant becomes ProvisioningFailed.
                    job.Status = job.RetryCount >= 3 ? "FailedPermanently" : "Failed";
                    job.LastError = ex.Message;

                    if (job.Status == "FailedPermanently")
                    {
                        var tenant = await catalogDb.Tenants.FirstAsync(t => t.Id == job.TenantId, ct);
                        tenant.Status = TenantStatus.ProvisioningFailed;
                    }
                }

                // If this save throws, it is retried after a delay so the job does not stay
                // InProgress in the database; after five attempts the outer catch logs the error.
                for (var attempt = 1; ; attempt++)
                {
                    // The save ignores ct, so a job handed back as Pending at shutdown is still
                    // written. A failed save is retried only while no shutdown is requested and
                    // fewer than five attempts have been made.
                    try
                    {
                        await catalogDb.SaveChangesAsync(CancellationToken.None);
                        break;
                    }
                    catch (Exception ex) when (!ct.IsCancellationRequested && attempt < 5)
                    {
                        _logger.LogError(ex, "Failed to save provisioning result for tenant {TenantId}", job.TenantId);
                        await Task.Delay(TimeSpan.FromSeconds(10), ct);
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Provisioning worker loop error");
                // Backs off before the next poll; during shutdown this delay throws and ends the
                // method.
                await Task.Delay(TimeSpan.FromSeconds(10), ct);
            }
        }
    }
}
