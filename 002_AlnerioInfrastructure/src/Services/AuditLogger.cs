/*
 * Writes one audit record per call into the tenant database, or silently writes nothing when no
 * tenant context can be obtained. The context is fetched from the service provider on each call. A
 * failed resolution, or one that yields null, returns early without error. Otherwise the entry's
 * fields are copied into an AuditLogEntry and saved at once.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Infrastructure.Services;

public sealed class AuditLogger : IAuditLogger
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<AuditLogger> _logger;

    public AuditLogger(IServiceProvider serviceProvider, ILogger<AuditLogger> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async Task LogAsync(AuditEntry entry, CancellationToken ct = default)
    {
        ITenantDbContext dbContext;
        try
        {
            // The context is looked up at call time instead of being taken in the constructor, so
            // one logger instance can serve calls both with and without a resolvable tenant
            // context.
            dbContext = _serviceProvider.GetService<ITenantDbContext>()!;
        }
        catch (InvalidOperationException)
        {
            _logger.LogDebug("Skipping audit log — no tenant context available");
            return;
        }

        if (dbContext is null)
            return;

        var auditEntry = new AuditLogEntry
        {
            TenantId = entry.TenantId,
            UserId = entry.UserId,
            Action = entry.Action,
            Payload = entry.Payload,
            Timestamp = entry.Timestamp,
        };

        dbContext.AuditLog.Add(auditEntry);
        // A failure while saving is not caught here and reaches the caller, unlike a missing
        // context.
        await dbContext.SaveChangesAsync(ct);
    }
}
