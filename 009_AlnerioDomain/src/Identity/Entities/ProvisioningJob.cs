namespace Alnerio.Domain.Identity.Entities;

/// <summary>
/// A queued job to create (provision) a new tenant database.
/// </summary>
public class ProvisioningJob
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }

    /// <summary>Pending | Processing | Completed | Failed</summary>
    public string Status { get; set; } = "Pending";

    public int RetryCount { get; set; }
    public string? LastError { get; set; }
    public DateTime RequestedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    public ProvisioningJob() { }

    /// <summary>
    /// Retry bookkeeping starts at zero with no start or completion time; Status strings follow the
    /// set listed on the property.
    /// </summary>
    public static ProvisioningJob Create(Guid tenantId, Guid? id = null)
        => new()
        {
            Id = id ?? Guid.NewGuid(),
            TenantId = tenantId,
            Status = "Pending",
            RequestedAt = DateTime.UtcNow
        };
}
