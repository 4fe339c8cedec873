using System.Globalization;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Alnerio.Api.Logging;

/// <summary>
/// Serilog policy for the desktop server process.
/// </summary>
public static class ServerLogging
{
    /// <summary>
    /// 50MB per active file before rolling to a new file.
    /// </summary>
    public const long FileSizeLimitBytes = 52_428_800L;

    /// <summary>
    /// Number of rolled log files kept.
    /// </summary>
    public const int RetainedFileCountLimit = 60;

    /// <summary>
    /// Maximum age of retained log files.
    /// </summary>
    public static readonly TimeSpan RetainedFileTimeLimit = TimeSpan.FromDays(30);

    /// <summary>
    /// Applies canonical file-size and retention limits to the rolling file sink's
    /// configuration.
    /// </summary>
    public static void ApplyDesktopFileSink(
        IConfiguration configuration,
        long fileSizeLimitBytes = FileSizeLimitBytes)
    {
        // Index 1 assumes the rolling file sink is the second WriteTo entry in configuration; the
        // override lands on whichever sink sits there.
        configuration["Serilog:WriteTo:1:Args:fileSizeLimitBytes"] =
            fileSizeLimitBytes.ToString(CultureInfo.InvariantCulture);
        // Without rolling on size, Serilog stops writing to the file once the size limit is
        // reached instead of starting a new one.
        configuration["Serilog:WriteTo:1:Args:rollOnFileSizeLimit"] = "true";
        configuration["Serilog:WriteTo:1:Args:retainedFileCountLimit"] =
            RetainedFileCountLimit.ToString(CultureInfo.InvariantCulture);
        // The "c" format yields the invariant constant TimeSpan text, for example 30.00:00:00 for
        // thirty days, which configuration binding parses back.
        configuration["Serilog:WriteTo:1:Args:retainedFileTimeLimit"] =
            RetainedFileTimeLimit.ToString("c", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Triage gate for the rolling file sink. Delegates to
    /// <see cref="Alnerio.Application.Common.Diagnostics.ExpectedDatabaseFailure"/> so the Serilog
    /// and Microsoft <see cref="Microsoft.Extensions.Logging.ILogger"/> paths cannot drift.
    /// </summary>
    public static bool IsExpectedDatabaseFailure(LogEvent logEvent)
    {
        // A missing or non-string SourceContext is passed on as null rather than skipping the
        // check.
        var sourceContext = logEvent.Properties.TryGetValue("SourceContext", out var value)
            && value is ScalarValue { Value: string text }
            ? text
            : null;

        return Alnerio.Application.Common.Diagnostics.ExpectedDatabaseFailure.IsExpectedLog(
            sourceContext,
            ToLogLevel(logEvent.Level),
            logEvent.Exception);
    }

    /// <summary>
    /// Fatal, and any value outside the named levels, maps to Critical.
    /// </summary>
    private static LogLevel ToLogLevel(LogEventLevel level) => level switch
    {
        LogEventLevel.Verbose => LogLevel.Trace,
        LogEventLevel.Debug => LogLevel.Debug,
        LogEventLevel.Information => LogLevel.Information,
        LogEventLevel.Warning => LogLevel.Warning,
        LogEventLevel.Error => LogLevel.Error,
        _ => LogLevel.Critical,
    };
}
