using Alnerio.Application.Common.Interfaces;
using Alnerio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Infrastructure.Sqlite.Persistence;

/// <summary>
/// Desktop twin of TenantDbContextFactory: builds a <see cref="SqliteDbContext"/> over the given
/// connection string with the same connection pragmas and row-version bump as the registered
/// context. The caller owns the returned context and its disposal.
/// </summary>
public class SqliteTenantDbContextFactory : ITenantDbContextFactory
{
    private readonly NotificationPushInterceptor? _notificationPush;

    public SqliteTenantDbContextFactory(NotificationPushInterceptor? notificationPush = null)
    {
        _notificationPush = notificationPush;
    }

    public ITenantDbContext Create(string connectionString)
    {
        var optionsBuilder = new DbContextOptionsBuilder<SqliteDbContext>();
        optionsBuilder.UseSqlite(connectionString)
                      .AddInterceptors(new SqliteConnectionInterceptor(), new SqliteRowVersionInterceptor());

        if (_notificationPush is not null)
        {
            optionsBuilder.AddInterceptors(_notificationPush);
        }

        return new SqliteDbContext(optionsBuilder.Options);
    }
}
