/*
 * Encrypts and decrypts configuration bytes with Windows DPAPI in LocalMachine scope. Any account
 * on the same machine can decrypt the data, but another machine cannot. IsSupported lets callers
 * avoid Protect and Unprotect on other platforms.
 */
using System.Security.Cryptography;
using System.Text;

namespace Alnerio.Infrastructure.Sqlite.DatabaseConfig;

public sealed class WindowsDpapiDatabaseConfigProtector : IDatabaseConfigProtector
{
    /// <summary>
    /// The same entropy bytes must be supplied to Protect and Unprotect. If they are changed,
    /// existing files can no longer be decrypted.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("Mimetia.DatabaseConfig.KEK.v1");

    public bool IsSupported => OperatingSystem.IsWindows();

    public string ProtectionId => "DPAPI-LocalMachine";

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public byte[] Protect(byte[] data)
        => ProtectedData.Protect(data, Entropy, DataProtectionScope.LocalMachine);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public byte[] Unprotect(byte[] data)
        => ProtectedData.Unprotect(data, Entropy, DataProtectionScope.LocalMachine);
}

/// <summary>
/// CommitShared returns these values. Only Committed means the envelope and marker were written.
/// </summary>
public enum DatabaseConfigCommitResult
{
    Committed,
    UnsupportedPlatform,
    RevisionRollback
}

public interface IDatabaseCandidateStore
{
    string Issue(DatabaseConfigPayload candidate, DateTime nowUtc);
    /// <summary>
    /// Consume returns null when the token yields no candidate at the given time.
    /// </summary>
    DatabaseConfigPayload? Consume(string token, DateTime nowUtc);
}

public interface IDatabaseConfigProtector
{
    bool IsSupported { get; }
    string ProtectionId { get; }
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}
