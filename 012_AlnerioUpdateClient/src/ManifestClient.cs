using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Update.Contracts;
using Alnerio.UpdateSigning;
using Microsoft.Extensions.Logging;

namespace Alnerio.Update.Client;

/// <summary>
/// Fetches the signed manifest and verifies it client-side with the installed
/// bundle's trusted key set BEFORE anything is handed to the executor.
/// Verification, identity, expiry, and staleness are enforced here rather than
/// trusting the drop directory.
///
/// <para>
/// Anti-cache: every GET carries <c>Cache-Control: no-cache</c> and a unique
/// <c>_=&lt;unix-seconds&gt;</c> query stamp; the stamp defeats caches that
/// ignore <c>no-cache</c> and would otherwise replay a stale response.
/// </para>
/// </summary>
public sealed class ManifestClient
{
    private readonly HttpClient _http;
    private readonly Func<IReadOnlyCollection<TrustedUpdateKey>> _trustedKeys;
    private readonly InstallIdentity _identity;
    private readonly Func<DateTimeOffset> _clock;
    private readonly ILogger<ManifestClient> _logger;

    public ManifestClient(
        HttpMessageHandler handler,
        IReadOnlyCollection<TrustedUpdateKey> trustedKeys,
        InstallIdentity identity,
        Func<DateTimeOffset>? clock = null,
        ILogger<ManifestClient>? logger = null)
        : this(handler, () => trustedKeys ?? Array.Empty<TrustedUpdateKey>(), identity, clock, logger)
    {
    }

    public ManifestClient(
        HttpMessageHandler handler,
        Func<IReadOnlyCollection<TrustedUpdateKey>> trustedKeys,
        InstallIdentity identity,
        Func<DateTimeOffset>? clock = null,
        ILogger<ManifestClient>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        _http = new HttpClient(handler, disposeHandler: false)
        {
            // Transport backstop.
            Timeout = TimeSpan.FromSeconds(30),
        };
        _trustedKeys = trustedKeys ?? throw new ArgumentNullException(nameof(trustedKeys));
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        // The clock is injectable only for the expiry check; the cache-buster stamp always uses
        // the real UTC time.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<ManifestClient>.Instance;
    }

    /// <summary>
    /// Appends the anti-cache stamp to <paramref name="uri"/> without touching
    /// the signed canonical URL: the stamp rides in the query string only.
    /// </summary>
    public static Uri WithCacheBuster(Uri uri, long stamp)
    {
        var builder = new UriBuilder(uri);
        var stampParam = "_=" + stamp.ToString(CultureInfo.InvariantCulture);
        builder.Query = string.IsNullOrEmpty(builder.Query)
            ? stampParam
            : builder.Query.TrimStart('?') + "&" + stampParam;
        return builder.Uri;
    }

    public async Task<ManifestFetchResult> FetchAsync(string manifestUrl, CancellationToken ct)
    {
        // One gate for every outbound fetch.
        if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out var uri) || !UpdateUrlPolicy.IsAcceptable(manifestUrl))
        {
            _logger.LogWarning("Update manifest URL is not https (or http to loopback); refusing to fetch");
            return ManifestFetchResult.Rejected("manifest url must be an absolute https:// URI (http:// allowed only to a loopback host)");
        }

        string json;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, WithCacheBuster(uri, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
            // The no-cache header is set only on manifest requests; the key-set fetch relies on
            // the query stamp alone.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            using var response = await _http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                ct).ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Update manifest fetch returned {Status}", (int)response.StatusCode);
                return ManifestFetchResult.Rejected($"manifest fetch returned HTTP {(int)response.StatusCode}");
            }

            // Bounded read: a manifest is a few kilobytes; a hostile source must
            // not be able to make the tray buffer an unbounded body.
            const long maxManifestBytes = 256 * 1024;
            // A missing Content-Length skips this check; the buffered read below stops at the same
            // limit, so a chunked body is never buffered past it.
            if (response.Content.Headers.ContentLength is { } declared && declared > maxManifestBytes)
            {
                return ManifestFetchResult.Rejected($"manifest too large: {declared} bytes");
            }

            await response.Content.LoadIntoBufferAsync(maxManifestBytes, ct).ConfigureAwait(false);
            json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or IOException)
        {
            _logger.LogWarning(ex, "Update manifest source unreachable");
            return ManifestFetchResult.Rejected("manifest source unreachable: " + ex.Message);
        }

        // This second check counts characters after decoding.
        if (json.Length > 256 * 1024)
        {
            return ManifestFetchResult.Rejected($"manifest too large: {json.Length} chars");
        }

        SignedManifest signed;
        try
        {
            signed = SignedManifest.FromJson(json);
        }
        catch (ManifestFormatException ex)
        {
            _logger.LogWarning(ex, "Update manifest envelope is malformed");
            return ManifestFetchResult.Rejected("malformed manifest envelope: " + ex.Message);
        }

        // THE trust boundary on the client too: verify signatures against the
        // bundle's trusted key set before the manifest goes anywhere near
        // exec-apply.
        var verified = ManifestSigner.Verify(signed, _trustedKeys());
        if (!verified.IsValid || verified.Manifest is null)
        {
            _logger.LogWarning("Update manifest failed verification: {Reason}", verified.Reason);
            return ManifestFetchResult.Rejected("verification failed: " + verified.Reason);
        }

        var manifest = verified.Manifest;

        // The identity check runs only after verification, so the log never echoes binding fields
        // from unsigned input.
        if (!_identity.Matches(manifest))
        {
            _logger.LogWarning(
                "Update manifest binding {ManifestProduct}/{ManifestFlavor}/{ManifestArch} does not match this install {Product}/{Flavor}/{Arch}",
                manifest.ProductId,
                manifest.Flavor,
                manifest.Arch,
                _identity.ProductId,
                _identity.Flavor,
                _identity.Arch);
            return ManifestFetchResult.Rejected(
                $"manifest binding {manifest.ProductId}/{manifest.Flavor}/{manifest.Arch} does not match this install");
        }

        // Mandatory expiry: a channel that never signs one cannot leave a
        // valid manifest permanently replayable.
        if (manifest.ExpiresAt is null)
        {
            _logger.LogWarning(
                "Update manifest seq {Seq} carries no expiresAt; refusing it",
                manifest.ReleaseSequence);
            return ManifestFetchResult.Rejected($"MANIFEST_NO_EXPIRY: manifest seq {manifest.ReleaseSequence} carries no expiresAt");
        }

        // Stale-manifest defense: an expired manifest never reaches exec-apply.
        if (manifest.ExpiresAt is { } expiresAt && expiresAt <= _clock())
        {
            _logger.LogWarning("Update manifest expired at {ExpiresAt:o}", expiresAt);
            return ManifestFetchResult.Rejected($"manifest expired at {expiresAt:o}");
        }

        return ManifestFetchResult.Ok(manifest, signed);
    }
}
