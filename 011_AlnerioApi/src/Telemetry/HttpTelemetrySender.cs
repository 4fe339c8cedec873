using System.Text;
using Alnerio.Application.Telemetry;
using Alnerio.Domain.Telemetry.Enums;

namespace Alnerio.Api.Telemetry;

/// <summary>
/// The one-way hop from the outbox to the usage collector named by <c>Telemetry:Endpoint</c>
/// (https, or http on loopback only). Events go to <c>{endpoint}/events</c>, feedback to
/// <c>{endpoint}/feedback</c>, each as a JSON array of the outbox payloads. With no acceptable
/// endpoint the sender is off: nothing is sent and feedback is unavailable.
/// </summary>
public sealed class HttpTelemetrySender : ITelemetrySender
{
    private readonly HttpClient _http;
    private readonly IConfiguration _config;
    private readonly ILogger<HttpTelemetrySender> _logger;

    public HttpTelemetrySender(HttpClient http, IConfiguration config, ILogger<HttpTelemetrySender> logger)
    {
        _http = http;
        _config = config;
        _logger = logger;
    }

    private string? Endpoint => _config["Telemetry:Endpoint"];

    public bool IsEnabled => !string.IsNullOrWhiteSpace(Endpoint) && TelemetryEndpointPolicy.IsAcceptable(Endpoint);

    /// <summary>True only when the collector confirmed the batch; any failure leaves the rows queued.</summary>
    public async Task<bool> SendAsync(TelemetryOutboxKind kind, IReadOnlyList<string> payloadsJson, CancellationToken ct)
    {
        if (!IsEnabled)
            return false;

        var target = new Uri(new Uri(Endpoint!.TrimEnd('/') + "/"), kind == TelemetryOutboxKind.Event ? "events" : "feedback");
        var body = new StringContent("[" + string.Join(",", payloadsJson) + "]", Encoding.UTF8, "application/json");
        try
        {
            using var response = await _http.PostAsync(target, body, ct);
            if (!response.IsSuccessStatusCode)
                _logger.LogWarning("Telemetry collector refused {Count} {Kind} row(s): {Status}", payloadsJson.Count, kind, (int)response.StatusCode);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            _logger.LogWarning("Telemetry collector unreachable ({Message}); {Count} {Kind} row(s) stay queued", ex.Message, payloadsJson.Count, kind);
            return false;
        }
    }
}
