/*
 * Builds a short start-stop label for a session from two UTC times, each converted to local time
 * in the given zone.
 */
using System.Globalization;

using Alnerio.Domain.POS.Services;

namespace Alnerio.Application.POS.Commands;

/// <summary>Formats a session's span in the business's local time.</summary>
public static class TimedInterval
{
    public static string Format(DateTime startedAtUtc, DateTime stoppedAtUtc, TimeZoneInfo zone)
    {
        var start = BusinessDay.ToLocal(startedAtUtc, zone);
        var stop = BusinessDay.ToLocal(stoppedAtUtc, zone);

        // Spans that cross local midnight include day and month on both sides. For example, 23:30
        // to 00:15 the next day prints two dd/MM HH:mm parts, while a same-day span prints only
        // HH:mm-HH:mm.
        if (start.Date != stop.Date)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{start:dd/MM HH:mm}-{stop:dd/MM HH:mm}");
        }

        return string.Create(CultureInfo.InvariantCulture, $"{start:HH:mm}-{stop:HH:mm}");
    }
}
