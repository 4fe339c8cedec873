/*
 * Stages signed updates on disk and later finds or removes them. DownloadAndStageAsync admits one
 * caller at a time and checks free space. It streams the artifact into a temp file while counting
 * bytes and hashing, then moves it into {stagingRoot}/{version}/ and writes manifest.json beside
 * it. FindHighestStaged rescans those version directories, re-checks signature, expiry and
 * artifact hash, and returns the one with the greatest release sequence. ReapCommitted deletes
 * verified directories whose sequence is at or below a committed one. The trusted key set, clock
 * and free-space probe are all read through delegates at each use.
 */
using System.Buffers;
using System.Security.Cryptography;
using Alnerio.Update.Contracts;
using Alnerio.UpdateSigning;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alnerio.Update.Client;

public sealed class UpdateStager
{
    /// <summary>
    /// DownloadAndStageAsync writes this file, and both scanners need it, so a version directory
    /// without it is ignored by FindHighestStaged and ReapCommitted.
    /// </summary>
    private const string SignedManifestFileName = "manifest.json";

    // Safety slack required on top of the artifact length before staging — covers the
    // staged copy plus filesystem overhead (cluster round-up, small companion files).
    private const long DiskSlackBytes = 64L * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly string _stagingRoot;
    /// <summary>
    /// Called on every verification, so a changed key set applies to the next scan without building
    /// a new stager.
    /// </summary>
    private readonly Func<IReadOnlyCollection<TrustedUpdateKey>> _trustedKeys;
    /// <summary>
    /// Maps a directory to its available bytes and defaults to DefaultFreeSpace.
    /// </summary>
    private readonly Func<string, long> _freeSpace;
    /// <summary>
    /// Read only for manifest expiry in FindHighestStaged, and defaults to UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    private readonly ILogger<UpdateStager> _logger;
    /// <summary>
    /// Lets one DownloadAndStageAsync run at a time; a second caller gets Busy at once instead of
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim _singleFlight = new(initialCount: 1, maxCount: 1);

    /// <summary>
    /// Wraps a fixed key collection in a delegate for the other constructor; a null collection
    /// becomes empty instead of throwing.
    /// </summary>
    public UpdateStager(
        HttpMessageHandler handler,
        string stagingRoot,
        IReadOnlyCollection<TrustedUpdateKey> trustedKeys,
        Func<string, long>? freeSpaceProvider = null,
        ILogger<UpdateStager>? logger = null,
        Func<DateTimeOffset>? clock = null)
        : this(handler, stagingRoot, () => trustedKeys ?? [], freeSpaceProvider, logger, clock)
    {
    }

    public UpdateStager(
        HttpMessageHandler handler,
        string stagingRoot,
        Func<IReadOnlyCollection<TrustedUpdateKey>> trustedKeys,
        Func<string, long>? freeSpaceProvider = null,
        ILogger<UpdateStager>? logger = null,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentNullException.ThrowIfNull(handler);

        // disposeHandler: false leaves the handler owned by the caller, and the ten-minute timeout
        // replaces the HttpClient default of 100 seconds.
        _http = new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromMinutes(10) };
        // Resolved to an absolute path once, so later Path.Combine results do not depend on the
        // working directory.
        _stagingRoot = Path.GetFullPath(stagingRoot ?? throw new ArgumentNullException(nameof(stagingRoot)));
        _trustedKeys = trustedKeys ?? throw new ArgumentNullException(nameof(trustedKeys));
        _freeSpace = freeSpaceProvider ?? DefaultFreeSpace;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _logger = logger ?? NullLogger<UpdateStager>.Instance;
    }

    /// <summary>
    /// Downloads the artifact described by an already-verified manifest, hashes it, and on
    /// success stages <c>manifest.json</c> + the artifact under <c>{stagingRoot}/{version}/</c>.
    /// Callers should have run <see cref="UpdateVerification.VerifyAcceptingCandidate"/>
    /// first; the manifest is passed in so we don't re-verify here.
    /// </summary>
    public async Task<StageResult> DownloadAndStageAsync(
        UpdateManifest manifest,
        SignedManifest signed,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(signed);

        // A zero timeout makes this a try-acquire; the early return sits outside the try, so
        // Release only runs after a successful acquire.
        if (!await _singleFlight.WaitAsync(0, ct).ConfigureAwait(false))
        {
            _logger.LogInformation("Update stage already in flight; refusing concurrent stage");
            return StageResult.Busy();
        }

        try
        {
            Directory.CreateDirectory(_stagingRoot);

            // Example: an ArtifactLength of 100 MiB gives required = 164 MiB (171,966,464 bytes);
            // a probe that reports less returns NoDisk before the version directory exists.
            var required = manifest.ArtifactLength + DiskSlackBytes;
            var free = _freeSpace(_stagingRoot);
            if (free < required)
            {
                _logger.LogWarning("Insufficient disk to stage update: need {Required}, have {Free}", required, free);
                return StageResult.NoDisk($"insufficient disk: need {required} bytes, {free} free");
            }

            // The version string is used as the directory name as it stands, so restaging the same
            // version reuses that directory and overwrites its artifact and manifest.
            var versionDir = Path.Combine(_stagingRoot, manifest.Version);
            Directory.CreateDirectory(versionDir);

            // A fixed temp name inside the version directory keeps the later move on the same
            // volume, and the single-flight gate keeps two downloads from sharing it.
            var tmp = Path.Combine(versionDir, "artifact.download.tmp");
            var artifactPath = Path.Combine(versionDir, ArtifactFileName(manifest));

            try
            {
                // A bad URL, an HTTP error, an oversized or short body, a hash mismatch or a
                // network failure all return false with a reason; the partial temp file is removed
                // here.
                var (downloaded, rejectReason) = await DownloadVerifiedAsync(manifest, tmp, ct).ConfigureAwait(false);
                if (!downloaded)
                {
                    TryDelete(tmp);
                    // Removes the directory only when it is empty, so a failed re-download of a
                    // version that is already staged leaves its earlier files in place.
                    TryRemoveIfEmpty(versionDir);
                    return StageResult.Reject(rejectReason ?? "download rejected");
                }

                // The artifact is moved into place before manifest.json is written, so a crash
                // between the two leaves a directory the scanners skip for lack of a manifest.
                File.Move(tmp, artifactPath, overwrite: true);
                var signedPath = Path.Combine(versionDir, SignedManifestFileName);
                File.WriteAllText(signedPath, signed.ToJson());

                _logger.LogInformation(
                    "Staged update {Version} (seq {Seq}) at {Dir}",
                    manifest.Version, manifest.ReleaseSequence, versionDir);
                return StageResult.Ok(new StagedUpdate(manifest, signed, versionDir, artifactPath, signedPath));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Staging IO failure for {Version}", manifest.Version);
                TryDelete(tmp);
                return StageResult.Reject("staging IO failure: " + ex.Message);
            }
        }
        finally
        {
            _singleFlight.Release();
        }
    }

    /// <summary>
    /// Finds the highest-<c>ReleaseSequence</c> staged update whose signature still
    /// verifies, hasn't expired, and whose artifact's SHA-256 still matches the
    /// manifest. Malformed/unverifiable entries are left in place (not deleted) —
    /// they may belong to a different trust config.
    /// </summary>
    public StagedUpdate? FindHighestStaged()
    {
        // Without a staging root, nothing has been staged yet.
        if (!Directory.Exists(_stagingRoot))
        {
            return null;
        }

        StagedUpdate? best = null;

        foreach (var dir in Directory.EnumerateDirectories(_stagingRoot))
        {
            var signedPath = Path.Combine(dir, SignedManifestFileName);
            if (!File.Exists(signedPath))
            {
                continue;
            }

            SignedManifest signed;
            try
            {
                signed = SignedManifest.FromJson(File.ReadAllText(signedPath));
            }
            catch (ManifestFormatException)
            {
                continue;
            }

            // Later checks use the manifest that verification decoded, not the raw file text.
            var result = ManifestSigner.Verify(signed, _trustedKeys());
            if (!result.IsValid || result.Manifest is null)
            {
                continue;
            }

            var manifest = result.Manifest;
            // An expiry equal to the current instant already counts as expired; a manifest without
            // ExpiresAt never expires here.
            if (manifest.ExpiresAt is { } exp && exp <= _clock())
            {
                continue;
            }

            var artifactPath = Path.Combine(dir, ArtifactFileName(manifest));
            // The whole artifact is hashed again on every call, so each scan reads every staged
            // file that passes the earlier checks.
            if (!File.Exists(artifactPath) || !FileHashMatches(artifactPath, manifest.ArtifactSha256))
            {
                continue;
            }

            // The strict comparison keeps the first directory found when two share a sequence, and
            // directory enumeration order is not sorted.
            if (best is null || manifest.ReleaseSequence > best.Manifest.ReleaseSequence)
            {
                best = new StagedUpdate(manifest, signed, dir, artifactPath, signedPath);
            }
        }

        return best;
    }

    /// <summary>
    /// Deletes staged-update directories made obsolete by a committed release sequence:
    /// anything at or below <paramref name="committedSequence"/> is removed. Each
    /// directory is verified with its own signed bytes before removal, so an unsigned
    /// or mis-signed dir is left in place (same policy as <see cref="FindHighestStaged"/>).
    /// Idempotent; returns the number of directories reaped. Best-effort: a delete
    /// failure never propagates.
    /// </summary>
    public int ReapCommitted(long committedSequence)
    {
        if (committedSequence <= 0 || !Directory.Exists(_stagingRoot))
        {
            return 0;
        }

        var reaped = 0;

        foreach (var dir in Directory.EnumerateDirectories(_stagingRoot))
        {
            try
            {
                // Never walk into or delete a mount point / symlink / junction — the
                // staging root is admin-owned, but be defensive against a planted reparse.
                if (new DirectoryInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    continue;
                }

                var signedPath = Path.Combine(dir, SignedManifestFileName);
                if (!File.Exists(signedPath))
                {
                    continue;
                }

                // FromJson errors are caught below and logged for each directory, so one bad
                // manifest does not stop the sweep. Only signature and sequence decide deletion
                // here; expiry and artifact hash are not checked.
                var result = ManifestSigner.Verify(SignedManifest.FromJson(File.ReadAllText(signedPath)), _trustedKeys());
                if (!result.IsValid || result.Manifest is null)
                {
                    continue;
                }

                // Example: with committedSequence 42, verified directories at sequence 41 and 42
                // are deleted and 43 is kept.
                if (result.Manifest.ReleaseSequence > committedSequence)
                {
                    continue;
                }

                // The recursive delete removes the artifact, the manifest and any leftover temp
                // file together.
                Directory.Delete(dir, recursive: true);
                reaped++;
                _logger.LogInformation(
                    "Reaped committed staged update {Version} (seq {Seq})",
                    result.Manifest.Version, result.Manifest.ReleaseSequence);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ManifestFormatException)
            {
                // Logged and skipped, so the count covers only directories that were actually
                // deleted.
                _logger.LogWarning(ex, "Could not reap staged dir {Dir}", dir);
            }
        }

        return reaped;
    }

    /// <summary>
    /// Streams the body straight to tmpPath while hashing, so the artifact is never held in memory
    /// whole. Expected failures return a reject reason instead of throwing, and the caller deletes
    /// the temp file on any false result.
    /// </summary>
    private async Task<(bool Ok, string? Reject)> DownloadVerifiedAsync(
        UpdateManifest manifest,
        string tmpPath,
        CancellationToken ct)
    {
        // Defense-in-depth: the manifest is signed, but the artifact URL must additionally
        // be acceptable — https://, or http:// only to a loopback host (local backup/mirror).
        if (!UpdateUrlPolicy.IsAcceptable(manifest.ArtifactUrl)
            || !Uri.TryCreate(manifest.ArtifactUrl, UriKind.Absolute, out var uri))
        {
            return (false, "artifact url must be an absolute https:// URI (http:// allowed only to a loopback host)");
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed instead
            // of buffered.
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return (false, $"artifact fetch returned HTTP {(int)response.StatusCode}");
            }

            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long total = 0;
            // The pooled 80 KiB buffer goes back to the pool in finally, even when a length check
            // returns early.
            var buffer = ArrayPool<byte>.Shared.Rent(81920);
            try
            {
                await using var network = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // FileMode.Create truncates a temp file left by an earlier attempt. Both streams
                // are disposed on every return, before the caller deletes the file.
                await using var file = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None);
                while (true)
                {
                    var read = await network.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }

                    total += read;
                    // Checked before the chunk is hashed or written, so an oversized body stops
                    // early. Example: with 1000 declared, chunks of 800 then 300 give a total of
                    // 1100, and the call rejects without writing the second chunk.
                    if (total > manifest.ArtifactLength)
                    {
                        return (false, $"artifact exceeds declared length {manifest.ArtifactLength}");
                    }

                    hasher.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }

            // Catches bodies that end early; for example, 900 bytes against a declared 1000 is
            // rejected.
            if (total != manifest.ArtifactLength)
            {
                return (false, $"artifact length {total} != declared {manifest.ArtifactLength}");
            }

            // The digest is lowercase hex compared ordinally, so the manifest value must also be
            // lowercase hex to match.
            var hash = Convert.ToHexStringLower(hasher.GetHashAndReset());
            if (!string.Equals(hash, manifest.ArtifactSha256, StringComparison.Ordinal))
            {
                return (false, "artifact sha256 mismatch");
            }

            return (true, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // HttpClient timeouts surface as TaskCanceledException and end here as a reject
            // instead of an exception.
            return (false, "artifact download failed: " + ex.Message);
        }
    }

    /// <summary>
    /// FindHighestStaged calls this to check a staged artifact again; a read failure counts as a
    /// mismatch, and the comparison is the same lowercase ordinal one as the download.
    /// </summary>
    private static bool FileHashMatches(string path, string expectedSha256)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var hash = Convert.ToHexStringLower(SHA256.HashData(stream));
            return string.Equals(hash, expectedSha256, StringComparison.Ordinal);
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static string ArtifactFileName(UpdateManifest manifest)
    {
        // Derived from the artifact URL path so the staged file keeps the provider's
        // name and extension. Fall back to a generic name only when the URL has no
        // usable path.
        if (Uri.TryCreate(manifest.ArtifactUrl, UriKind.Absolute, out var uri))
        {
            // Example: a URL path ending in /releases/app.zip stages as app.zip; a path ending in
            // a slash gives an empty name and falls back to artifact.bin.
            var name = Path.GetFileName(uri.AbsolutePath);
            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
        }

        return "artifact.bin";
    }

    /// <summary>
    /// When the drive cannot be resolved or queried, this reports long.MaxValue, so the disk check
    /// passes and staging goes on.
    /// </summary>
    private static long DefaultFreeSpace(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root))
            {
                return long.MaxValue;
            }
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return long.MaxValue;
        }
    }

    /// <summary>
    /// Cleanup failures are logged and swallowed, so they do not replace the result the caller is
    /// about to return.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Cleanup delete failed: {File}", path);
        }
    }

    private void TryRemoveIfEmpty(string dir)
    {
        try
        {
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Cleanup dir removal failed: {Dir}", dir);
        }
    }
}
