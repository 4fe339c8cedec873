using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Catalog.DailyAvailability;

/// <summary>
/// A write against today's row lost the race for it, so the write has to be run again.
/// </summary>
public sealed class DailyAvailabilityConflictException(string reason) : Exception(reason);

/// <summary>Runs a whole write again with a cleared change tracker when it lost a race for today's row.</summary>
public static class DailyAvailabilityRetry
{
    public static async Task<T> RunAsync<T>(ITenantDbContext db, ILogger logger, Func<Task<T>> attempt)
    {
        // The loop ends either on success or on the fifth conflict. The exception filter sends
        // tries 1 to 4 to a retry.
        for (var tries = 1; ; tries++)
        {
            try
            {
                return await attempt();
            }
            catch (DailyAvailabilityConflictException error) when (tries < 5)
            {
                // Entities tracked from the lost attempt must be dropped, so the next attempt
                // reloads current rows instead of saving stale ones.
                db.ChangeTracker.Clear();
                logger.LogInformation("Daily availability moved under this write ({Reason}); running it again ({Try})",
                    error.Message, tries + 1);
            }
            catch (DailyAvailabilityConflictException error)
            {
                // The tracker is cleared here too, so the caller's context holds nothing from the
                // failed write.
                db.ChangeTracker.Clear();
                logger.LogWarning(error, "Daily availability write lost its day row {Attempts} times in a row", tries);
                // After five conflicts in a row, the write is reported as a conflict. No change
                // from any attempt was saved.
                throw new ConflictException("CONCURRENCY_CONFLICT",
                    "Today's quantity of this product changed at the same moment several times. Nothing was saved; try again.");
            }
        }
    }

    /// <summary>
    /// The bool result only lets the non-generic version share the same retry loop.
    /// </summary>
    public static Task RunAsync(ITenantDbContext db, ILogger logger, Func<Task> attempt)
        => RunAsync<bool>(db, logger, async () => { await attempt(); return true; });
}
