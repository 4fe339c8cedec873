namespace Alnerio.Domain.Identity.Entities;

/// <summary>
/// A tenant's database connection, stored in the PLATFORM database. Credentials are encrypted
/// with the platform Key Encryption Key (KEK) and never readable without it.
/// </summary>
public class TenantDatabase
{
    public Guid TenantId { get; set; }
    public string ServerHost { get; set; } = string.Empty;
    /// <summary>
    /// 5432 is the default used when no port is given to the initializer.
    /// </summary>
    public int ServerPort { get; set; } = 5432;
    public string DatabaseName { get; set; } = string.Empty;
    public byte[] EncryptedCredentials { get; set; } = [];
    public string KekId { get; set; } = string.Empty;
    public string? CurrentMigrationVersion { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }

    public TenantDatabase() { }

    /// <summary>
    /// CreatedAt is set to UTC now and UpdatedAt left null; CurrentMigrationVersion stays null
    /// until a migration is recorded.
    /// </summary>
    public static TenantDatabase Create(
        Guid tenantId,
        string serverHost,
        int serverPort,
        string databaseName,
        byte[] encryptedCredentials,
        string kekId)
        => new()
        {
            TenantId = tenantId,
            ServerHost = serverHost,
            ServerPort = serverPort,
            DatabaseName = databaseName,
            EncryptedCredentials = encryptedCredentials,
            KekId = kekId,
            CreatedAt = DateTime.UtcNow
        };
}
