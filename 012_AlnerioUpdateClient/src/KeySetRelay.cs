using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Alnerio.Update.Contracts;
using Alnerio.UpdateSigning;
using Microsoft.Extensions.Logging;

namespace Alnerio.Update.Client;

/// <summary>
/// Reads a repository's published current key set and, when it verifies as a
/// successor under the root-pinned recovery keys, drops it into the
/// executor-watched drop directory so the bundle adopts it.
///
/// Without it, a key rotation strands every existing install on the retired
/// keys until the bundle is redistributed. The published key set rides the
/// same directory as the manifest; its bytes are trusted only after the
/// recovery-key verification, so a compromised channel can deny it (the
/// install keeps running on its current keys) but not forge it.
/// </summary>
public sealed class KeySetRelay
{
    /// <summary>The published file, under each manifest channel directory.</summary>
    public const string KeySetFileName = "keyset.json";

    private readonly HttpClient _http;
    private readonly TrustedKeySetStore _store;
    private readonly string _dropDir;
    private readonly ILogger _logger;

    public KeySetRelay(
        HttpMessageHandler handler,
        TrustedKeySetStore store,
        string dropDir,
        ILogger? logger = null)
    {
        ArgumentNullException.ThrowIfNull(handler);
        // The handler is shared with the caller and must not be disposed together with this
        // client.
        _http = new HttpClient(handler, disposeHandler: false)
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        _store = store ?? throw new ArgumentNullException(nameof(store));
        ArgumentException.ThrowIfNullOrWhiteSpace(dropDir);
        _dropDir = dropDir;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    /// <summary>
    /// The key-set URL for a manifest URL: the manifest's own directory with
    /// the key set's fixed file name.
    /// </summary>
    public static Uri? KeySetUrlFor(string manifestUrl)
    {
        if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out var manifestUri))
        {
            return null;
        }

        return new Uri(manifestUri, KeySetFileName);
    }

    public async Task<KeySetRelayOutcome> RelayAsync(string manifestUrl, CancellationToken ct)
    {
        var keySetUri = KeySetUrlFor(manifestUrl);
        // The derived URL passes through the same scheme policy as manifests, because a relative
        // resolution could yield a URL the policy would refuse.
        if (keySetUri is null || !UpdateUrlPolicy.IsAcceptable(keySetUri.ToString()))
        {
            return KeySetRelayOutcome.Unavailable;
        }

        string json;
        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                ManifestClient.WithCacheBuster(keySetUri, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
            using var response = await _http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                ct).ConfigureAwait(false);

            // A 404 is kept separate from other failures so callers can tell "no key set
            // published" apart from "source down".
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // Not published (yet): the install keeps its current keys.
                return KeySetRelayOutcome.NotPublished;
            }

            if (!response.IsSuccessStatusCode)
            {
                return KeySetRelayOutcome.Unavailable;
            }

            // A real key set is a few kilobytes; a hostile channel must not be
            // able to make the machine buffer megabytes.
            if (response.Content.Headers.ContentLength is > 16 * 1024)
            {
                // A response with no declared length is read only up to the same limit below.
                return KeySetRelayOutcome.Rejected;
            }

            using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var buffer = new byte[16 * 1024 + 1];
            var total = 0;
            int read;
            while (total < buffer.Length
                && (read = await stream.ReadAsync(buffer.AsMemory(total), ct).ConfigureAwait(false)) > 0)
            {
                total += read;
            }

            if (total > 16 * 1024)
            {
                return KeySetRelayOutcome.Rejected;
            }

            using var reader = new StreamReader(
                new MemoryStream(buffer, 0, total),
                System.Text.Encoding.UTF8,
                detectEncodingFromByteOrderMarks: true);
            json = await reader.ReadToEndAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or IOException)
        {
            _logger.LogInformation("Key set source unreachable: {Message}", ex.Message);
            return KeySetRelayOutcome.Unavailable;
        }

        SignedKeySet published;
        try
        {
            published = SignedKeySet.FromJson(json);
        }
        catch (FormatException ex)
        {
            _logger.LogWarning("Published key set is malformed: {Message}", ex.Message);
            return KeySetRelayOutcome.Rejected;
        }

        // The key set is checked against the recovery keys, not the current release keys, so a
        // successor can still be adopted after the release keys are retired.
        var verified = KeySetSigner.Verify(published, _store.RecoveryKeys, productId: "alnerio-pos");
        if (!verified.IsValid || verified.KeySet is null)
        {
            _logger.LogWarning("Published key set rejected: {Reason}", verified.Reason);
            return KeySetRelayOutcome.Rejected;
        }

        // Same or older version: nothing to adopt.
        if (verified.KeySet.KeySetVersion <= _store.CurrentVersion())
        {
            return KeySetRelayOutcome.UpToDate;
        }

        // The dropped bytes are re-serialized from the parsed envelope rather than the raw
        // response, so a byte-for-byte comparison with the previous drop is stable.
        var canonical = published.ToJson();
        var drop = Path.Combine(_dropDir, KeySetFileName);
        try
        {
            // Unchanged successor already dropped: nothing to re-write.
            if (File.Exists(drop) && string.Equals(File.ReadAllText(drop), canonical, StringComparison.Ordinal))
            {
                // This returns Relayed rather than UpToDate because the executor has not adopted
                // the key set yet; the store version is still older.
                return KeySetRelayOutcome.Relayed;
            }

            Directory.CreateDirectory(_dropDir);
            var tmp = Path.Combine(_dropDir, KeySetFileName + ".tmp");
            await File.WriteAllTextAsync(tmp, canonical, ct).ConfigureAwait(false);
            // The file is written to a temporary path and then moved, so the watching executor
            // never sees a partially written key set.
            File.Move(tmp, drop, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not drop the key set for the executor");
            return KeySetRelayOutcome.Unavailable;
        }

        _logger.LogWarning(
            "Relayed key set version {Version} ({Count} release key(s)) to the updater for adoption",
            verified.KeySet.KeySetVersion,
            verified.ReleaseKeys.Count);
        return KeySetRelayOutcome.Relayed;
    }
}
