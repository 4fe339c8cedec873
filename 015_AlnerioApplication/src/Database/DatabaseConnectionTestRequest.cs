using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Alnerio.Application.Database;

/// <summary>
/// A connection to prove. <see cref="Intent"/> is the action: prove the runtime login, or prove
/// a migrator. The migrator credentials below are the material. They are supplied explicitly
/// by the caller that has them.
/// </summary>
public sealed record DatabaseConnectionTestRequest
{
    /// <summary>The host the operator is connecting to, exactly as typed.</summary>
    public required string Host { get; init; }

    /// <summary>
    /// Defaults to 5432 when the caller does not set a port.
    /// </summary>
    public int Port { get; init; } = 5432;

    /// <summary>The PostgreSQL database name to test. Required.</summary>
    public required string Database { get; init; }

    /// <summary>The runtime login to check.</summary>
    public required string RuntimeUsername { get; init; }

    /// <summary>
    /// Kept out of ToString by PrintMembers, which replaces it with "***".
    /// </summary>
    public required string RuntimePassword { get; init; }

    /// <summary>
    /// Optional; used only when Intent asks to prove a migrator.
    /// </summary>
    public string? MigratorUsername { get; init; }

    public string? MigratorPassword { get; init; }

    /// <summary>Probe <see cref="RuntimeUsername"/> (verify) or the typed migrator (prove).</summary>
    public DatabaseSetupIntent Intent { get; init; }

    /// <summary>When set, the tenant the database is expected to belong to.</summary>
    public Guid? ExpectedTenantId { get; init; }

    /// <summary>Transport policy to prove.</summary>
    public string? SslMode { get; init; }

    /// <summary>The pinned root CA the policy validates against.</summary>
    public string? RootCertificateThumbprint { get; init; }

    /// <summary>
    /// Replaces the record's generated member printing so ToString and logs never show passwords.
    /// Any new property must be added here by hand or it will not be printed. A new secret must go
    /// through Redact.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Host = ").Append(Host);
        builder.Append(", Port = ").Append(Port.ToString());
        builder.Append(", Database = ").Append(Database);
        builder.Append(", RuntimeUsername = ").Append(RuntimeUsername);
        builder.Append(", RuntimePassword = ").Append(Redact(RuntimePassword));
        builder.Append(", MigratorUsername = ").Append(MigratorUsername);
        builder.Append(", MigratorPassword = ").Append(Redact(MigratorPassword));
        builder.Append(", Intent = ").Append(Intent.ToString());
        builder.Append(", ExpectedTenantId = ").Append(ExpectedTenantId.ToString());
        builder.Append(", SslMode = ").Append(SslMode);
        builder.Append(", RootCertificateThumbprint = ").Append(RootCertificateThumbprint);
        return true;
    }

    /// <summary>
    /// Null and empty values pass through unchanged, so a log still shows whether a password was
    /// supplied. For example, "hunter2" becomes "***" and "" stays "".
    /// </summary>
    private static string? Redact(string? secret) => string.IsNullOrEmpty(secret) ? secret : "***";
}
