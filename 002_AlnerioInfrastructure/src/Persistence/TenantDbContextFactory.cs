using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;

using Alnerio.Application.Common.Interfaces;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// Factory for creating tenant DbContext instances per request.
/// </summary>
public class TenantDbContextFactory : ITenantDbContextFactory
{
    private readonly NotificationPushInterceptor? _notificationPush;

    /// <summary>
    /// The push interceptor is optional so the factory can be constructed
    /// without one.
    /// </summary>
    public TenantDbContextFactory(NotificationPushInterceptor? notificationPush = null)
    {
        _notificationPush = notificationPush;
    }

    /// <summary>
    /// Each call builds fresh options and a new context from the given connection string. The
    /// caller owns the returned context and its disposal.
    /// </summary>
    public ITenantDbContext Create(string connectionString)
    {
        var optionsBuilder = new DbContextOptionsBuilder<TenantDbContext>();
        optionsBuilder.UseNpgsql(connectionString);

        // Attach the shared push interceptor when one is available.
        if (_notificationPush is not null)
        {
            // The same interceptor instance is shared by every context this factory creates.
            optionsBuilder.AddInterceptors(_notificationPush);
        }

        return new TenantDbContext(optionsBuilder.Options);
    }
}
