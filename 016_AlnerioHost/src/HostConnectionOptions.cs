using System.Net.Http;
using Microsoft.AspNetCore.Http.Connections;

namespace Alnerio.Host;

/// <summary>How the hub client connects, and how long it waits before trying again.</summary>
public sealed class HostConnectionOptions
{
    public Func<HttpMessageHandler>? HttpMessageHandlerFactory { get; init; }

    public HttpTransportType? Transports { get; init; }

    /// <summary>
    /// Indexed by consecutive failure count; once past the end, the last entry (60 s) repeats.
    /// </summary>
    public IReadOnlyList<TimeSpan> RetryDelays { get; init; } =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60)
    ];

    /// <summary>A session that lasted at least this long resets the backoff.</summary>
    public TimeSpan StableAfter { get; init; } = TimeSpan.FromSeconds(30);
}
