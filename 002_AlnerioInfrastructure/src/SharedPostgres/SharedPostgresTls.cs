using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;

namespace Alnerio.Infrastructure.SharedPostgres;

/// <summary>
/// The transport policy of the shared database: which SSL modes an operator may name, how a
/// pinned root certificate thumbprint combines with them, and the connections and EF options
/// built under that policy.
/// </summary>
public static class SharedPostgresTls
{
    private static readonly Dictionary<string, SslMode> Modes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["disable"] = SslMode.Disable,
        ["allow"] = SslMode.Allow,
        ["prefer"] = SslMode.Prefer,
        ["require"] = SslMode.Require,
        ["verify-ca"] = SslMode.VerifyCA,
        ["verifyca"] = SslMode.VerifyCA,
        ["verify-full"] = SslMode.VerifyFull,
        ["verifyfull"] = SslMode.VerifyFull,
    };

    /// <summary>
    /// The SSL mode an operator named; no name means Prefer. Null for a name that is not a mode.
    /// </summary>
    public static SslMode? ParseMode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return SslMode.Prefer;
        return Modes.TryGetValue(value.Trim(), out var mode) ? mode : null;
    }

    /// <summary>
    /// Upper-case hex without separators, or null when none is given. Throws FormatException for
    /// anything that is not a SHA-1 or SHA-256 thumbprint.
    /// </summary>
    public static string? NormalizeThumbprint(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        var hex = new string(value.Where(c => !char.IsWhiteSpace(c) && c != ':' && c != '-').ToArray())
            .ToUpperInvariant();
        if ((hex.Length != 40 && hex.Length != 64) || !hex.All(Uri.IsHexDigit))
            throw new FormatException("A certificate thumbprint is 40 or 64 hexadecimal characters.");
        return hex;
    }

    /// <summary>
    /// A pinned thumbprint replaces the platform's certificate validation, so it cannot stand with
    /// VerifyCA/VerifyFull (which validate on their own) nor with Disable (which has no certificate).
    /// </summary>
    public static bool IsValidCombination(SslMode mode, string? thumbprint)
        => thumbprint is null || mode is not (SslMode.Disable or SslMode.VerifyCA or SslMode.VerifyFull);

    /// <summary>A pinned thumbprint needs TLS, so Allow/Prefer become Require.</summary>
    public static SslMode EffectiveMode(SslMode mode, string? thumbprint)
        => thumbprint is not null && mode is SslMode.Allow or SslMode.Prefer ? SslMode.Require : mode;

    public static NpgsqlConnection CreateConnection(string connectionString)
        => new(connectionString);

    /// <summary>
    /// A connection for a candidate database; with a pinned thumbprint the server's certificate
    /// chain must contain that root.
    /// </summary>
    public static NpgsqlConnection CreateCandidateConnection(string connectionString, string? pinnedThumbprint)
    {
        var connection = new NpgsqlConnection(connectionString);
        if (pinnedThumbprint is not null)
            connection.UserCertificateValidationCallback = (_, certificate, chain, errors) =>
                ChainContains(certificate, chain, errors, pinnedThumbprint);
        return connection;
    }

    /// <summary>True when the exception, or one of its inner exceptions, is a TLS handshake failure.</summary>
    public static bool IsTlsFailure(Exception exception)
    {
        for (var e = exception; e is not null; e = e.InnerException)
        {
            if (e is AuthenticationException)
                return true;
        }
        return false;
    }

    /// <summary>Npgsql for a shared-database context, with the caller's provider options.</summary>
    public static DbContextOptionsBuilder UseSharedNpgsql(
        this DbContextOptionsBuilder builder,
        string connectionString,
        Action<NpgsqlDbContextOptionsBuilder> configure)
        => builder.UseNpgsql(connectionString, configure);

    private static bool ChainContains(X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors, string pinned)
    {
        if (certificate is null || (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) != SslPolicyErrors.None)
            return false;
        var certificates = chain?.ChainElements.Select(e => e.Certificate).ToList() ?? new List<X509Certificate2>();
        if (certificates.Count == 0)
            certificates.Add(new X509Certificate2(certificate));
        return certificates.Any(c =>
            string.Equals(c.Thumbprint, pinned, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Convert.ToHexString(SHA256.HashData(c.RawData)), pinned, StringComparison.OrdinalIgnoreCase));
    }
}
