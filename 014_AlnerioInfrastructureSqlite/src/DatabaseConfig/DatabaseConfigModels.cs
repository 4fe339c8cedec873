/*
 * Describes a shared-database configuration kept on disk as a JSON envelope around an encrypted
 * payload, the connection settings inside that payload, and the step that turns those settings
 * into Npgsql connection strings. The envelope's clear header fields are joined into associated
 * data, so they are authenticated together with the ciphertext. DatabaseConfigPayload carries the
 * mode, the installation identity and one DatabaseConnectionSettings. SharedConnectionStrings.From
 * checks that settings' SSL mode and thumbprint through SharedPostgresTls, builds the runtime
 * string, and derives the migrator string from it.
 */
using System.Text.Json;
using Alnerio.Application.Database;
using Alnerio.Infrastructure.SharedPostgres;
using Npgsql;

namespace Alnerio.Infrastructure.Sqlite.DatabaseConfig;

/// <summary>The on-disk JSON wrapper around the encrypted payload.</summary>
public sealed record DatabaseConfigEnvelope
{
    public const int CurrentFormatVersion = 1;

    public int FormatVersion { get; init; } = CurrentFormatVersion;
    public string PayloadAlgorithm { get; init; } = "AES-256-GCM";
    public string KekProtection { get; init; } = "DPAPI-LocalMachine";
    /// <summary>
    /// Every text header field starts as an empty string, so a freshly built envelope still yields
    /// well-formed associated data.
    /// </summary>
    public string KekId { get; init; } = "";
    public string ProtectedKek { get; init; } = "";
    public string CreatedAtUtc { get; init; } = "";
    public string UpdatedAtUtc { get; init; } = "";
    public string Nonce { get; init; } = "";
    public string Ciphertext { get; init; } = "";
    public string Tag { get; init; } = "";

    /// <summary>AAD binding the clear header fields, so a payload cannot be swapped across configs.</summary>
    public byte[] AssociatedData()
    {
        // The field order and the '|' separator fix the authenticated bytes, for example
        // "1|AES-256-GCM|DPAPI-LocalMachine|k1|created|updated". Reordering or adding fields
        // changes those bytes, so existing files would no longer authenticate. Nonce, Ciphertext,
        // Tag and ProtectedKek are left out.
        string aad = string.Join('|', FormatVersion, PayloadAlgorithm, KekProtection, KekId,
            CreatedAtUtc, UpdatedAtUtc);
        return System.Text.Encoding.UTF8.GetBytes(aad);
    }
}

/// <summary>One endpoint's database target.</summary>
public sealed record DatabaseConnectionSettings
{
    public required string Host { get; init; }
    public int Port { get; init; } = 5432;
    public required string Name { get; init; }
    public required string RuntimeUsername { get; init; }
    public required string RuntimePassword { get; init; }

    /// <summary>Nullable: absent means no separate migrator credentials.</summary>
    public string? MigratorUsername { get; init; }
    public string? MigratorPassword { get; init; }

    public string SslMode { get; init; } = "Prefer";
    public string? RootCertificateThumbprint { get; init; }
    public int ConnectTimeoutSeconds { get; init; } = 5;
    public int CommandTimeoutSeconds { get; init; } = 30;
    public int MaxPoolSize { get; init; } = 20;

    /// <summary>
    /// Both the null and the empty string count as missing, so an empty password means no usable
    /// runtime credentials.
    /// </summary>
    public bool HasRuntimeCredentials =>
        !string.IsNullOrEmpty(RuntimeUsername) && !string.IsNullOrEmpty(RuntimePassword);

    public bool HasMigratorCredentials =>
        !string.IsNullOrEmpty(MigratorUsername) && !string.IsNullOrEmpty(MigratorPassword);

    /// <summary>Log-safe rendering: credentials are never included.</summary>
    public override string ToString() =>
        $"DatabaseConnectionSettings(Host={Host}, Port={Port}, Name={Name}, RuntimeUser={RuntimeUsername}, " +
        $"Migrator={(HasMigratorCredentials ? "set" : "none")}, Ssl={SslMode})";
}

/// <summary>The sealed fields of the shared-mode envelope.</summary>
public sealed record DatabaseConfigPayload
{
    public required DesktopDatabaseMode Mode { get; init; }
    public int Revision { get; init; } = 1;
    public required Guid InstallationId { get; init; }
    public Guid? ExpectedTenantId { get; init; }
    public required DatabaseConnectionSettings Database { get; init; }
    public int? LastValidatedServerAlnerio { get; init; }
    public int? LastValidatedManifestCompatVersion { get; init; }

    /// <summary>
    /// Database is rendered through its own ToString, so the payload text carries no credentials
    /// either.
    /// </summary>
    public override string ToString() =>
        $"DatabaseConfigPayload(Mode={Mode}, Revision={Revision}, InstallationId={InstallationId}, " +
        $"ExpectedTenantId={ExpectedTenantId}, {Database})";
}

/// <summary>Built connection strings: Runtime and Migrator, plus the pinned thumbprint.</summary>
public sealed record SharedConnectionStrings(string Runtime, string Migrator, string? PinnedThumbprint)
{
    public static SharedConnectionStrings From(DatabaseConnectionSettings database)
    {
        SslMode? mode = SharedPostgresTls.ParseMode(database.SslMode);
        // If SharedPostgresTls.ParseMode returns null, Npgsql's SslMode enum names are tried
        // without regard to case, so "verifyfull" still resolves.
        if (mode is null && Enum.TryParse(database.SslMode, ignoreCase: true, out SslMode parsed))
            mode = parsed;
        if (mode is null)
            throw new InvalidOperationException("Shared database configuration has an invalid SSL mode.");

        string? thumbprint;
        try
        {
            thumbprint = SharedPostgresTls.NormalizeThumbprint(database.RootCertificateThumbprint);
        }
        catch (FormatException cause)
        {
            // A malformed thumbprint is rethrown as InvalidOperationException, so callers handle a
            // single exception type for any bad configuration.
            throw new InvalidOperationException("Shared database configuration has an invalid certificate thumbprint.", cause);
        }

        // This check runs after both values have been parsed, because the allowed combination
        // depends on the mode and the normalized thumbprint together.
        if (!SharedPostgresTls.IsValidCombination(mode.Value, thumbprint))
            throw new InvalidOperationException("Shared database configuration pins a certificate thumbprint with VerifyCA/VerifyFull; use Require.");

        NpgsqlConnectionStringBuilder runtime = new()
        {
            Host = database.Host,
            Port = database.Port,
            Database = database.Name,
            Username = database.RuntimeUsername,
            Password = database.RuntimePassword,
            SslMode = SharedPostgresTls.EffectiveMode(mode.Value, thumbprint),
            Timeout = database.ConnectTimeoutSeconds,
            CommandTimeout = database.CommandTimeoutSeconds,
            MaxPoolSize = database.MaxPoolSize,
            Pooling = true,
            IncludeErrorDetail = false,
            ApplicationName = "AlnerioServer"
        };
        // Copying the runtime string keeps host, TLS, timeout and pool settings identical, and
        // only the credentials are replaced. Each null migrator field falls back on its own, so a
        // migrator username with no migrator password is paired with the runtime password.
        NpgsqlConnectionStringBuilder migrator = new(runtime.ConnectionString)
        {
            Username = database.MigratorUsername ?? database.RuntimeUsername,
            Password = database.MigratorPassword ?? database.RuntimePassword
        };
        return new SharedConnectionStrings(runtime.ConnectionString, migrator.ConnectionString, thumbprint);
    }
}
