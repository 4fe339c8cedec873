using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Alnerio.Infrastructure.Persistence;

/// <summary>
/// Whether a context is configured with <see cref="NotificationPushInterceptor"/>.
/// </summary>
public static class NotificationPushes
{
    /// <summary>
    /// Reads the context's own options and looks for the interceptor among their
    /// interceptors.
    /// </summary>
    public static bool AreAttached(Microsoft.EntityFrameworkCore.DbContext context)
    {
        // The interceptor is found only when registered through the options' interceptor list; a
        // null extension or list reads as not attached.
        var options = context.GetService<IDbContextOptions>().FindExtension<CoreOptionsExtension>();
        // "== true" turns the null from either missing part into false.
        return options?.Interceptors?.OfType<NotificationPushInterceptor>().Any() == true;
    }
}
