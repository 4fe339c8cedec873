using Alnerio.Mediation;

namespace Alnerio.Application.Telemetry;

/// <summary>Records one "feature_used" event per distinct feature per day;
/// NEVER affects the response.</summary>
public sealed class TelemetryBehavior<TRequest, TResponse>(
    ITelemetryRecorder recorder, Dictionary<string, string> featureMap, TelemetryDailyDedupe dedupe)
    : IPipelineBehavior<TRequest, TResponse>
{
    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // The handler runs first, so telemetry only follows a completed request and a handler
        // exception skips it.
        var response = await next(cancellationToken);
        // Only request types listed in the feature map by type name are recorded; others pass
        // straight through.
        if (featureMap.TryGetValue(typeof(TRequest).Name, out var feature))
            try { await dedupe.RecordOncePerDayAsync(recorder, "feature_used",
                new Dictionary<string, string> { ["feature_key"] = feature }); }
            catch { /* telemetry never fails a command */ }
        return response;
    }
}
