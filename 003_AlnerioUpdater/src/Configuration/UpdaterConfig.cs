/*
 * Turns a raw, nullable settings section into an immutable updater configuration. Parse trims and
 * requires every string field, then checks flavor, architecture and the health URL. It decodes the
 * extra Ed25519 keys and resolves recovery keys, then derives all managed paths from the data and
 * install roots. Each check in Parse that fails raises UpdaterConfigException naming the Updater
 * setting involved. UpdaterPaths.Derive is where the paths come from, and Parse passes its
 * normalized InstallDir into the installer-owned config so the verifier and the paths agree on one
 * full install path.
 */
using Alnerio.Update.Contracts;
using Alnerio.UpdateSigning;

namespace Alnerio.Updater.Configuration;

using Alnerio.Updater.Core.Verification;

/// <summary>
/// The updater's frozen operational configuration (`appsettings.json`
/// section `Updater`), with the managed-install paths derived from the
/// roots. <see cref="Installer"/> is the install-owned/trust-owned input
/// the verifier uses.
/// </summary>
public sealed record UpdaterConfig
{
    /// <summary>Install-owned identity + install-owned trust (embedded trust
    /// anchor plus the extra keys from <c>Updater:TrustedKeys</c>).</summary>
    public required InstallerOwnedConfig Installer { get; init; }

    /// <summary>All managed paths (derived).</summary>
    public required UpdaterPaths Paths { get; init; }

    /// <summary>The health endpoint polled post-commit.</summary>
    public required string HealthUrl { get; init; }

    /// <summary>The service control name.</summary>
    public required string ServiceName { get; init; }

    /// <summary>Parses the typed raw section into the frozen config.</summary>
    public static UpdaterConfig Parse(UpdaterConfigRaw raw)
    {
        ArgumentNullException.ThrowIfNull(raw);
        // Each value is trimmed by Require, so " server " reaches the flavor check as "server".
        // All required fields are checked before any value check, so a missing field is reported
        // ahead of a bad value.
        var dataRoot = Require(raw.DataRoot, nameof(raw.DataRoot));
        var installDir = Require(raw.InstallDir, nameof(raw.InstallDir));
        var serviceName = Require(raw.ServiceName, nameof(raw.ServiceName));
        var healthUrl = Require(raw.HealthUrl, nameof(raw.HealthUrl));
        var flavor = Require(raw.Flavor, nameof(raw.Flavor));
        var arch = Require(raw.Arch, nameof(raw.Arch));
        var productId = Require(raw.ProductId, nameof(raw.ProductId));

        if (!ManifestFlavors.IsKnown(flavor))
        {
            throw new UpdaterConfigException(
                $"Updater.Flavor '{flavor}' is not a known flavor (server|allinone)");
        }
        if (!ManifestArchitectures.IsKnown(arch))
        {
            throw new UpdaterConfigException(
                $"Updater.Arch '{arch}' is not a known architecture (x64|arm64)");
        }
        if (!Uri.TryCreate(healthUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new UpdaterConfigException($"Updater.HealthUrl '{healthUrl}' must be an absolute http(s) URL");
        }

        // These are the extra keys only; the embedded anchor is not added here. A null list counts
        // as empty, and blank entries are skipped rather than rejected.
        var extraKeys = new List<TrustedUpdateKey>();
        foreach (var encoded in raw.TrustedKeys ?? [])
        {
            if (string.IsNullOrWhiteSpace(encoded)) continue;
            byte[] keyBytes;
            // Trim runs before decoding, so surrounding whitespace in the setting is tolerated. A
            // decoding error is reported through Preview, so at most 12 characters of the bad
            // entry appear in the message.
            try { keyBytes = Convert.FromBase64String(encoded.Trim()); }
            catch (FormatException) { throw new UpdaterConfigException($"Updater.TrustedKeys entry is not valid base64: '{Preview(encoded)}'"); }
            // An Ed25519 public key is 32 bytes. A 44-character base64 string with one trailing
            // '=' decodes to 32 bytes and passes, while 43 or 45 decoded bytes are rejected.
            if (keyBytes.Length != 32)
            {
                throw new UpdaterConfigException(
                    $"Updater.TrustedKeys entry is {keyBytes.Length} bytes, expected a {32}-byte Ed25519 public key");
            }
            extraKeys.Add(TrustedUpdateKey.FromPublicKey(keyBytes));
        }

        IReadOnlyList<TrustedUpdateKey>? recoveryKeys;
        // Only a FormatException is rewrapped with the setting name. Any other exception from
        // resolving recovery keys propagates unchanged.
        try { recoveryKeys = UpdateTrustAnchors.FromConfigOrDefault(raw.RecoveryKeys); }
        catch (FormatException ex) { throw new UpdaterConfigException($"Updater.RecoveryKeys: {ex.Message}"); }
        // Derive returns full paths, so InstallRoot below holds the normalized path, not the raw
        // configured string.
        var paths = UpdaterPaths.Derive(dataRoot, installDir);
        var installer = new InstallerOwnedConfig
        {
            ProductId = productId,
            Flavor = flavor,
            Arch = arch,
            ServiceName = serviceName,
            InstallRoot = paths.InstallDir,
            TrustedKeys = extraKeys,
            RecoveryKeys = recoveryKeys
        };
        return new UpdaterConfig
        {
            Installer = installer,
            Paths = paths,
            HealthUrl = healthUrl,
            ServiceName = serviceName
        };
    }

    /// <summary>
    /// The blank test runs before trimming, so a whitespace-only value is rejected, not turned into
    /// an empty string.
    /// </summary>
    private static string Require(string? value, string name)
        => string.IsNullOrWhiteSpace(value)
            ? throw new UpdaterConfigException($"Updater.{name} is required and was missing/blank")
            : value.Trim();

    /// <summary>
    /// Strings of 12 characters or fewer are shown whole. Longer ones are cut to their first 12
    /// characters plus an ellipsis.
    /// </summary>
    private static string Preview(string s) => s.Length <= 12 ? s : s[..12] + "…";
}

/// <summary>
/// Every managed filesystem path, derived in one place from the
/// data and install roots.
/// </summary>
public sealed record UpdaterPaths
{
    /// <summary>The data root — holds the <c>Updates\</c> tree, logs and backups.</summary>
    public required string DataRoot { get; init; }

    /// <summary>The install root — holds the <c>versions\</c> tree and the
    /// active pointer.</summary>
    public required string InstallDir { get; init; }

    /// <summary><c>DataRoot\Updates\Requests</c>.</summary>
    public required string RequestsDir { get; init; }

    /// <summary><c>DataRoot\Updates\Journal</c>.</summary>
    public required string JournalDir { get; init; }

    /// <summary><c>DataRoot\Updates\Staging</c>.</summary>
    public required string StagingRoot { get; init; }

    /// <summary><c>DataRoot\Updates\State</c>.</summary>
    public required string StateDir { get; init; }

    /// <summary><c>State\work</c> — the executor's work directory.</summary>
    public required string ExecutorWorkDir { get; init; }

    /// <summary><c>State\requests</c> — archived update requests.</summary>
    public required string RequestArchiveDir { get; init; }

    /// <summary><c>DataRoot\Updates\highest-sequence.txt</c> — accepted-sequence
    /// persistence.</summary>
    public required string AcceptedSequencePath { get; init; }

    /// <summary>The backups roots: <c>DataRoot\backups</c> and
    /// <c>DataRoot\data\backups</c>.</summary>
    public required string[] BackupsDirs { get; init; }

    /// <summary><c>InstallDir\versions</c>.</summary>
    public required string VersionsRoot { get; init; }

    /// <summary><c>InstallDir\active.version</c> — the active pointer.</summary>
    public required string ActivePointerPath { get; init; }

    /// <summary><c>DataRoot\logs</c>.</summary>
    public required string LogDir { get; init; }

    /// <summary>Derives every path from the two roots.</summary>
    public static UpdaterPaths Derive(string dataRoot, string installDir)
    {
        // Parse already guarantees non-blank roots; these guards protect direct callers of Derive.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(installDir);
        // GetFullPath resolves relative roots against the current working directory. Every path
        // built below is therefore absolute, whatever form the settings used.
        var data = Path.GetFullPath(dataRoot);
        var install = Path.GetFullPath(installDir);
        var updates = Path.Combine(data, "Updates");
        // Requests, Journal, Staging, State (with work and requests beneath it) and
        // highest-sequence.txt all sit under DataRoot\Updates. Two backup roots are listed, logs
        // stay under DataRoot, and versions and active.version sit under the install root.
        return new UpdaterPaths
        {
            DataRoot = data,
            InstallDir = install,
            RequestsDir = Path.Combine(updates, "Requests"),
            JournalDir = Path.Combine(updates, "Journal"),
            StagingRoot = Path.Combine(updates, "Staging"),
            StateDir = Path.Combine(updates, "State"),
            ExecutorWorkDir = Path.Combine(updates, "State", "work"),
            RequestArchiveDir = Path.Combine(updates, "State", "requests"),
            AcceptedSequencePath = Path.Combine(updates, "highest-sequence.txt"),
            BackupsDirs = [Path.Combine(data, "backups"), Path.Combine(data, "data", "backups")],
            VersionsRoot = Path.Combine(install, "versions"),
            ActivePointerPath = Path.Combine(install, "active.version"),
            LogDir = Path.Combine(data, "logs")
        };
    }
}
