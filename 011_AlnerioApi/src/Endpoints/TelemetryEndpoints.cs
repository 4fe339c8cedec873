/*
 * Maps login-protected endpoints under /api for sending diagnostic event batches, sending user
 * feedback and asking whether feedback is enabled. An event batch passes a per-user throttle, then
 * whole-batch validation, and each event is then recorded through the daily dedupe wrapper around
 * the recorder. Feedback is checked for content first, then gated on an enabled sender, then
 * throttled, and only then recorded. Failures come back as ApiResponse errors with a code and a
 * 400, 429 or 503 status.
 */
using Alnerio.Application.Common.Models;
using Alnerio.Application.Telemetry;

namespace Alnerio.Api.Endpoints;

public static class TelemetryEndpoints
{
    // Telemetria/feedback exigem login (RequireAuthorization no grupo).
    public const string RateLimitedCode = "TELEMETRY_RATE_LIMITED";
    public const string FeedbackUnavailableCode = "FEEDBACK_UNAVAILABLE";

    public static void MapTelemetryEndpoints(this IEndpointRouteBuilder app)
    {
        var g = app.MapGroup("/api").WithTags("Telemetry").RequireAuthorization();

        // Lote de eventos de diagnóstico; limite por usuário, registro uma vez por dia.
        g.MapPost("/telemetry/events", async (RecordEventsRequest req, ITelemetryRecorder recorder,
            TelemetryDailyDedupe dedupe, TelemetrySubmitThrottle throttle, Application.Common.Interfaces.ICurrentTenantService current) =>
        {
            // The throttle runs before validation, so a batch that is later rejected as invalid
            // still uses up the user's quota.
            if (!throttle.TryAcquireEvents(current.UserId)) return TooMany();
            // A missing Events list is treated as an empty batch.
            var events = req.Events ?? new();
            // The whole batch is checked before any event is recorded, so one bad event rejects
            // the entire batch and nothing from it is stored.
            var reason = TelemetrySubmissionRules.CheckEvents(
                events.Select(e => (e.Event, (IReadOnlyDictionary<string, string>?)e.Props)).ToList());
            if (reason != null) return Results.BadRequest(ApiResponse.Fail("TELEMETRY_EVENTS_INVALID", reason));
            foreach (var e in events)
            {
                // Null props become an empty dictionary, so dedupe and the recorder never receive
                // null.
                var props = e.Props ?? new Dictionary<string, string>();
                await dedupe.RecordOncePerDayAsync(recorder, e.Event, props);
            }
            return Results.Ok(ApiResponse.Ok());
        })
        .WithName("RecordTelemetryEvents");

        // Informa se o envio de feedback está habilitado nesta instalação.
        g.MapGet("/feedback/status", (HttpContext http) =>
            Results.Ok(ApiResponse<FeedbackStatusDto>.Ok(new FeedbackStatusDto(FeedbackEnabled(http)))))
         .WithName("GetFeedbackStatus");

        // Envio de feedback: só com envio habilitado; limite por usuário; mensagem vazia -> 400.
        g.MapPost("/feedback", async (SubmitFeedbackRequest req, HttpContext http, ITelemetryRecorder recorder,
            TelemetrySubmitThrottle throttle, Application.Common.Interfaces.ICurrentTenantService current) =>
        {
            if (string.IsNullOrWhiteSpace(req.Message))
                return Results.BadRequest(ApiResponse.Fail("FEEDBACK_EMPTY", "Message is required."));
            var message = req.Message.Trim();
            var reason = TelemetrySubmissionRules.CheckFeedback(message, req.Contact, req.Screen);
            // Every CheckFeedback failure is reported with the FEEDBACK_TOO_LONG code, and the
            // reason text carries the detail.
            if (reason != null) return Results.BadRequest(ApiResponse.Fail("FEEDBACK_TOO_LONG", reason));
            // Desabilitado -> erro explícito, sem gravar nem enviar. Verificado antes do
            // throttle para não contar tentativas recusadas.
            if (!FeedbackEnabled(http))
                return Results.Json(ApiResponse.Fail(FeedbackUnavailableCode, "Feedback cannot be sent from this installation; contact support."), statusCode: StatusCodes.Status503ServiceUnavailable);
            if (!throttle.TryAcquireFeedback(current.UserId)) return TooMany();
            // Category and screen are normalized, the message is sent trimmed, and contact is
            // passed on as it arrived.
            await recorder.RecordFeedback(new FeedbackSubmission(
                TelemetrySubmissionRules.NormalizeCategory(req.Category), message, req.Contact,
                TelemetryScreen.Normalize(req.Screen)));
            return Results.Ok(ApiResponse.Ok());
        })
        .WithName("SubmitFeedback");
    }

    // True when a telemetry sender is registered and enabled.
    private static bool FeedbackEnabled(HttpContext http) =>
        http.RequestServices.GetService<ITelemetrySender>()?.IsEnabled == true;

    /// <summary>
    /// Shared 429 response used by both throttled endpoints.
    /// </summary>
    private static IResult TooMany() =>
        Results.Json(ApiResponse.Fail(RateLimitedCode, "Too many requests; try again later."), statusCode: StatusCodes.Status429TooManyRequests);

    private record RecordEventsRequest(List<RecordEventItem> Events);
    private record RecordEventItem(string Event, Dictionary<string, string> Props);
    private record SubmitFeedbackRequest(string Category, string Message, string? Contact, string? Screen);
    /// <summary>
    /// This record is public because it is part of the status endpoint's response body.
    /// </summary>
    public sealed record FeedbackStatusDto(bool Enabled);
}
