/*
 * Holds a tenant-scoped telemetry payload as JSON, tagged with a kind. Create starts each entry
 * with zero attempts and no last-attempt time. Each MarkAttempted call then adds one attempt and
 * records when it happened.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;
using Alnerio.Domain.Telemetry.Enums;

namespace Alnerio.Domain.Telemetry.Entities;

public class TelemetryOutboxEntry : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public TelemetryOutboxKind Kind { get; private set; }
    public string PayloadJson { get; private set; } = string.Empty;
    public DateTime CreatedAt { get; private set; }
    public int Attempts { get; private set; }
    public DateTime? LastAttemptAt { get; private set; }

    private TelemetryOutboxEntry() { }

    /// <summary>
    /// TenantId is left at its default, and payloadJson is stored exactly as given, without any
    /// checks.
    /// </summary>
    public static TelemetryOutboxEntry Create(TelemetryOutboxKind kind, string payloadJson, DateTime now)
    {
        return new TelemetryOutboxEntry
        {
            Kind = kind,
            PayloadJson = payloadJson,
            CreatedAt = now,
            Attempts = 0,
            LastAttemptAt = null
        };
    }

    /// <summary>
    /// Every call counts as an attempt, whatever its outcome, and nothing in this class caps or
    /// resets Attempts.
    /// </summary>
    public void MarkAttempted(DateTime now)
    {
        Attempts++;
        LastAttemptAt = now;
    }
}
