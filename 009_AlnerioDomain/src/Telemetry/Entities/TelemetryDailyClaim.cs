/*
 * Records a tenant-scoped claim for a string key on one calendar day. Create is the only way to
 * build it: it cuts the key to ClaimKeyMaxLength characters and stamps the creation time.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Telemetry.Entities;

public class TelemetryDailyClaim : Entity, ITenantScoped
{
    public const int ClaimKeyMaxLength = 300;

    public Guid TenantId { get; set; }
    public string ClaimKey { get; private set; } = string.Empty;
    public DateOnly Day { get; private set; }
    public DateTime CreatedAt { get; private set; }

    private TelemetryDailyClaim() { }

    /// <summary>
    /// TenantId is left at its default here. A 350-character key keeps its first 300 characters,
    /// and shorter keys pass through unchanged.
    /// </summary>
    public static TelemetryDailyClaim Create(string claimKey, DateOnly day, DateTime now)
    {
        return new TelemetryDailyClaim
        {
            ClaimKey = claimKey.Length > ClaimKeyMaxLength ? claimKey[..ClaimKeyMaxLength] : claimKey,
            Day = day,
            CreatedAt = now
        };
    }
}
