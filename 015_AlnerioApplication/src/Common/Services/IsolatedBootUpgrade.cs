/*
 * Runs one named upgrade delegate against a tenant database context from a new DI scope. Any
 * exception, including cancellation, is logged as a warning and swallowed, so the caller carries
 * on.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Alnerio.Application.Common.Interfaces;
using System.Diagnostics.CodeAnalysis;

namespace Alnerio.Application.Common.Services;

[ExcludeFromCodeCoverage]
public static class IsolatedBootUpgrade
{
    public static async Task RunAsync(
        IServiceProvider services,
        string name,
        Func<ITenantDbContext, CancellationToken, Task> upgrade,
        ILogger logger,
        CancellationToken ct = default)
    {
        try
        {
            // Disposing the scope after the await releases the services resolved from it,
            // including this context.
            using var scope = services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<ITenantDbContext>();
            await upgrade(db, ct);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "{Upgrade} failed; continuing startup", name);
        }
    }
}
