using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Alnerio.Host;

/// <summary>
/// Logs the Host in. The registration token is exchanged at
/// <c>POST /api/devices/hosts/token</c> for a short-lived tenant-scoped token:
/// <code>envelope.data.{accessToken, expiresAt, tenantId, terminalId, branchId, terminalName}</code>
/// with the registration token as the request body.
/// </summary>
/// <remarks>
/// Concurrent callers share one fetch behind <see cref="_lock"/>. The lock is async
/// (never held across a blocking wait), and a caller arriving while another fetch is
/// in flight re-checks the cache, so a burst of concurrent callers costs one round trip.
/// </remarks>
public sealed class HostTokenClient
{
    /// <summary>Renew this long before the token dies rather than race the clock.</summary>
    private static readonly TimeSpan RenewMargin = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Refusals that mean this Host's credential is permanently invalid: the cloud
    /// revoked it, or it was never valid. Re-asking the same server returns the same
    /// answer, so a token request refused with one of these becomes
    /// <see cref="HostRevokedException"/>. Any other answer is retryable.
    /// </summary>
    private static readonly string[] PermanentRefusals =
    ["TERMINAL_REVOKED", "INVALID_REGISTRATION_TOKEN"];

    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, which is how the PascalCase
    /// records map onto accessToken, errorCode and the other fields.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HostHandshake _handshake;
    private readonly ILogger<HostTokenClient> _logger;
    private readonly HttpClient _http;

    private readonly SemaphoreSlim _lock = new(1, 1);

    private string? _token;
    private DateTime _expiresAtUtc = DateTime.MinValue;
    /// <summary>
    /// volatile so that IsRevoked and the unlocked ThrowIfRevoked see a revocation made on another
    /// thread.
    /// </summary>
    private volatile string? _revokedReason;

    /// <summary>Points at the handshake's server address.</summary>
    public HostTokenClient(
        HostHandshake handshake,
        ILogger<HostTokenClient> logger,
        HttpMessageHandler? handler = null)
    {
        _handshake = handshake;
        _logger = logger;
        // A caller-supplied handler is not disposed with this client, so its owner keeps control
        // of it. The default handler belongs to the HttpClient.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.BaseAddress = handshake.ServerUrl;
        // Bounds every token request to 15 seconds. A timeout surfaces as an exception and leaves
        // the cache and the revoked state untouched.
        _http.Timeout = TimeSpan.FromSeconds(15);
    }

    /// <summary>Known once the first token has been issued; <c>null</c> before that.</summary>
    public Guid? TerminalId { get; private set; }

    /// <summary>Known once the first token has been issued; <c>null</c> before that.</summary>
    public Guid? TenantId { get; private set; }

    /// <summary>
    /// <c>true</c> once the cloud has refused this Host's credential with a code
    /// <see cref="PermanentRefusals"/> names, or <see cref="Revoke"/> was called.
    /// </summary>
    public bool IsRevoked => _revokedReason is not null;

    /// <summary>
    /// A token good long enough for the next connect attempt, renewing within
    /// <see cref="RenewMargin"/> of expiry.
    /// </summary>
    public async Task<string> GetAccessTokenAsync(CancellationToken ct)
    {
        // This first check and the cache read run without the lock. A stale read here only costs a
        // trip through the locked path.
        ThrowIfRevoked();

        if (Current() is { } warm)
        {
            return warm;
        }

        await _lock.WaitAsync(ct);
        try
        {
            // Checked again under the lock because the holder before this caller may have revoked
            // while it waited.
            ThrowIfRevoked();

            // A fetch may have landed while this caller waited on the lock.
            if (Current() is { } settled)
            {
                return settled;
            }

            using var response = await _http.PostAsJsonAsync("/api/devices/hosts/token", new { _handshake.RegistrationToken }, Json, ct);

            // A refusal carries an error body, not an envelope — and a permanent one is
            // the cloud telling us this Host is out. Stopping here, instead of looping on
            // a registration token that can never succeed, is what ends the reconnect storm.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                var refusal = await ReadErrorCodeAsync(response, ct);
                // Only a readable code on the permanent list revokes. An unreadable body, or any
                // other code, falls through to EnsureSuccessStatusCode and stays retryable.
                if (refusal is not null && PermanentRefusals.Contains(refusal))
                {
                    // Revoke runs before the throw so that concurrent waiters see the reason once
                    // they get the lock and fail the same way without a round trip.
                    Revoke(refusal);
                    throw new HostRevokedException(refusal);
                }
            }

            response.EnsureSuccessStatusCode();

            var envelope = await response.Content.ReadFromJsonAsync<Envelope>(Json, ct);

            // A success status with no token is treated as a failure. It never caches a null token
            // that Current() would keep rejecting anyway.
            if (envelope?.Data?.AccessToken is null)
            {
                throw new InvalidOperationException("The server returned no host token.");
            }

            _token = envelope.Data.AccessToken;
            // The expiry is written right after the token, still inside the lock. The unlocked
            // Current() can momentarily pair the new token with the old expiry. An old expiry of
            // MinValue reads as stale, so that caller just takes the lock.
            _expiresAtUtc = LocalExpiry(envelope.Data.ExpiresAt, response.Headers.Date);
            TerminalId = envelope.Data.TerminalId;
            TenantId = envelope.Data.TenantId;

            _logger.LogInformation(
                "Host token issued for terminal {TerminalId} ({Name}), valid until {ExpiresAt:u}",
                envelope.Data.TerminalId, envelope.Data.TerminalName, _expiresAtUtc);

            return _token;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Force a reload, e.g. after the server rejects the cached token.</summary>
    public void Invalidate()
    {
        _token = null;
        // MinValue makes Current() return null on the next call, which forces a fetch.
        _expiresAtUtc = DateTime.MinValue;
    }

    /// <summary>
    /// Record that the cloud has refused this Host's credential for good: remember why
    /// (the first reason wins) and drop the cached token so nothing acts on it. Every
    /// later <see cref="GetAccessTokenAsync"/> throws <see cref="HostRevokedException"/>.
    /// </summary>
    public void Revoke(string reason = "TERMINAL_REVOKED")
    {
        // ??= keeps the first reason, so a later Revoke() with the default code does not overwrite
        // a more specific refusal.
        _revokedReason ??= reason;
        Invalidate();
    }

    /// <summary>
    /// The server's <c>expiresAt</c> on the local clock, skew-compensated: the server's
    /// remaining lifetime, measured against the response <c>Date</c> header, is added to
    /// the local time. A kind-less instant is treated as UTC.
    /// </summary>
    public static DateTime LocalExpiry(DateTime serverExpiresAt, DateTimeOffset? serverNow)
    {
        DateTime expiresUtc = serverExpiresAt.Kind switch
        {
            DateTimeKind.Utc => serverExpiresAt,
            DateTimeKind.Local => serverExpiresAt.ToUniversalTime(),
            _ => DateTime.SpecifyKind(serverExpiresAt, DateTimeKind.Utc)
        };

        // Without a Date header there is nothing to measure skew against, so the server instant is
        // used as is.
        if (serverNow is null)
        {
            return expiresUtc;
        }

        TimeSpan serverLifetime = expiresUtc - serverNow.Value.UtcDateTime;
        // Worked example: server Date 12:00:00, expiresAt 12:30:00, local clock 12:03:00. The
        // lifetime is 30 minutes, so the local expiry is 12:33:00 and renewal starts at 12:28:00.
        // A lifetime already at or below zero yields local now, so the token counts as stale at
        // once.
        return DateTime.UtcNow + (serverLifetime > TimeSpan.Zero ? serverLifetime : TimeSpan.Zero);
    }

    /// <summary>
    /// The cached token if it is still comfortably inside its window. The comparison is
    /// local-clock only: the conversion into <see cref="_expiresAtUtc"/> already carries
    /// the server's skew.
    /// </summary>
    private string? Current() =>
        _token is not null && DateTime.UtcNow < _expiresAtUtc - RenewMargin ? _token : null;

    private void ThrowIfRevoked()
    {
        if (_revokedReason is { } reason)
        {
            throw new HostRevokedException(reason);
        }
    }

    /// <summary>
    /// The <c>errorCode</c> of a failed response envelope, or <c>null</c> when the body
    /// is not one. Read defensively: a proxy or load balancer can answer with a body that
    /// is not ours, and only a readable refusal may trigger a revocation.
    /// </summary>
    private static async Task<string?> ReadErrorCodeAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            return (await response.Content.ReadFromJsonAsync<ErrorEnvelope>(Json, ct))?.ErrorCode;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The <c>{ success, data }</c> envelope the API wraps the response in.</summary>
    private sealed record Envelope(bool Success, HostToken? Data);

    /// <summary>
    /// The failure half of the envelope: <c>success</c> false with a stable
    /// <c>errorCode</c> such as <c>TERMINAL_REVOKED</c>.
    /// </summary>
    private sealed record ErrorEnvelope(bool Success, string? ErrorCode);

    /// <summary><c>data</c> of the host-token endpoint. Names mirror the server contract.</summary>
    private sealed record HostToken(
        string AccessToken,
        DateTime ExpiresAt,
        Guid TenantId,
        Guid TerminalId,
        Guid BranchId,
        string TerminalName);
}
