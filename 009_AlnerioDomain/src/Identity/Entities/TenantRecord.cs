namespace Alnerio.Domain.Identity.Entities;

/// <summary>
/// The owner-facing account the root operator manages — stored in the PLATFORM database,
/// while <see cref="TenantMetadata"/> holds each tenant's own settings copy.
/// </summary>
public class TenantRecord
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string BaseCurrency { get; set; } = "EGP";
    public string DefaultLanguage { get; set; } = "ar-EG";
    public Enums.TenantStatus Status { get; set; }
    public Guid OwnerUserId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }

    public TenantRecord() { }

    /// <summary>
    /// New tenants always start in Provisioning; moving on to Ready or ProvisioningFailed is left
    /// to the provisioning flow.
    /// </summary>
    public static TenantRecord Create(
        string name,
        Guid ownerUserId,
        string baseCurrency = "EGP",
        string defaultLanguage = "ar-EG",
        Guid? id = null)
        => new()
        {
            Id = id ?? Guid.NewGuid(),
            Name = name,
            BaseCurrency = baseCurrency,
            DefaultLanguage = defaultLanguage,
            Status = Enums.TenantStatus.Provisioning,
            OwnerUserId = ownerUserId,
            CreatedAt = DateTime.UtcNow
        };
}
