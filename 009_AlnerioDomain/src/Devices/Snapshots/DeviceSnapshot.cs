using Alnerio.Domain.Common;

namespace Alnerio.Domain.Devices.Snapshots;

/// <summary>
/// Tenant-owned latest discovery snapshot for a host (agent contract fields —
/// naming preserved exactly, see docs/device-agent-integration.md §4).
/// Tenant jurisdiction: routes tenant discovery reads. The agent does NOT
/// supply a tenant — resolved server-side.
/// </summary>
public sealed class DeviceSnapshot : Entity, Domain.Common.Interfaces.ITenantScoped
{
    /// <summary>Max length the API enforces on AgentPlatform (e.g., "Windows 11").</summary>
    public const int MaxAgentPlatformLength = 20;

    /// <summary>Max length the API enforces on AgentVersion (e.g., "0.1.0").</summary>
    public const int MaxAgentVersionLength = 40;

    /// <summary>
    /// (TenantId, HostId) is the upsert key, so at most one row exists for each tenant and host.
    /// </summary>
    public Guid TenantId { get; set; }

    /// <summary>
    /// Client-assigned STABLE host key (new agents; ≤50 chars enforced by the
    /// API contract, outside the domain layer). The composite
    /// (TenantId, HostId) is the household-routing bridge and the upsert key.
    /// A Guid-string HostId stays opaque routing —
    /// <c>ResolveAgentDeviceAsync</c> never requires it to resolve a Guid row.
    /// </summary>
    public string HostId { get; private set; } = string.Empty;

    /// <summary>
    /// Raw factual device array, persisted verbatim EXCEPT that the API strips
    /// the host-metadata identity keys (hostId/hostname/agentVersion) before
    /// storing — they live on the entity; <see cref="AgentPlatform"/> stays in
    /// the JSON (not on the entity). No interpretation or filtering at ingest.
    /// </summary>
    public string DiscoveredJson { get; private set; } = "[]";

    public DateTime CapturedAt { get; private set; }

    /// <summary>
    /// Agent OS platform captured verbatim (e.g., "Windows 11"), max 20 chars.
    /// Nullable per the privacy posture: a nullable column costs nothing and
    /// is future-proof — a platformless agent (older build, redaction) may
    /// omit it entirely. Absent ⇒ <see cref="UpdateSnapshot"/> leaves the
    /// prior value intact. Present-but-malformed (forbidden/over-length) is
    /// rejected API-side BEFORE the use case.
    /// </summary>
    public string? AgentPlatform { get; private set; }

    /// <summary>
    /// Agent semver captured verbatim (e.g., "0.1.0"), max 40 per API contract.
    /// Length beyond 40 is API surface, not enforced here.
    /// </summary>
    public string? AgentVersion { get; private set; }

    /// <summary>
    /// Parameterless constructor reserved for materialisation; callers go through Capture.
    /// </summary>
    private DeviceSnapshot() { }

    /// <summary>
    /// Factory: create the single tenant snapshot row for this host (idempotent
    /// one-row-per-(TenantId, HostId): <c>TryCapture</c> creates only when that
    /// pair is absent).
    /// </summary>
    public static DeviceSnapshot Capture(
        Guid tenantId,
        string hostId,
        string discoveredJson,
        string? agentPlatform,
        string? agentVersion)
    {
        // No length, format or JSON checks are made here; the Max*Length constants are only
        // advertised for the API layer to enforce.
        return new DeviceSnapshot
        {
            TenantId = tenantId,
            HostId = hostId,
            DiscoveredJson = discoveredJson,
            AgentPlatform = agentPlatform,
            AgentVersion = agentVersion,
            CapturedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Overwrite-only snapshot replacement (single logical snapshot per
    /// host): the host's report set and CapturedAt are wholly replaced.
    /// No history column is ever touched.
    ///
    /// Header-field contract (per-field, see class docs): <paramref name="agentPlatform"/>
    /// null ⇒ prior value retained; non-null ⇒ replaced. <paramref
    /// name="agentVersion"/> follows suit.
    /// </summary>
    public void UpdateSnapshot(
        string discoveredJson,
        string? agentPlatform = null,
        string? agentVersion = null)
    {
        // DiscoveredJson is always replaced, even with "[]", while the header fields are replaced
        // only when supplied. An agent that omits its version therefore keeps the last reported
        // one.
        DiscoveredJson = discoveredJson;
        if (agentPlatform is not null)
        {
            AgentPlatform = agentPlatform;
        }
        if (agentVersion is not null)
        {
            AgentVersion = agentVersion;
        }

        // CapturedAt moves on every update, so it records the last report rather than the first
        // capture.
        CapturedAt = DateTime.UtcNow;
    }
}
