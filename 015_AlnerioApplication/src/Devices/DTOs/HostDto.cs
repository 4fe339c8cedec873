namespace Alnerio.Application.Devices.DTOs;

/// <summary>
/// Slim, application-layer projection of a *Host* — the on-prem agent that owns a fleet of
/// printer devices and calls the cloud's host endpoints (heartbeat, fiscal, status, license
/// peek). Hosts have NO EF entity: the cloud tracks them through the in-memory
/// <see cref="Alnerio.Application.Sync.Services.IHostDeviceRegistry"/> only, refreshed on each
/// heartbeat and expired after the registry TTL. So this DTO is naturally a point-in-time
/// snapshot of "who's been heard from recently" — the management UI can show the list but
/// must not assume the records persist across cloud restarts or after a host has been
/// silent past the TTL window.
///
/// Lives under Application.Devices.DTOs for one architectural reason: query handlers
/// (<see cref="Alnerio.Application.Devices.Queries.ListHosts.ListHostsHandler"/> and the
/// detail-lookup variant) need to transform the cloud registry's per-card shape into
/// UI-friendly rows — IReadOnlyList&lt;HostDto&gt; is the handler's public contract, while
/// the registry's IHostDeviceRegistry holds DeviceInfo blobs cached from heartbeat
/// payloads. The cloud's host endpoints (HostDeviceSyncEndpoints) stay in Sync/Endpoints
/// because they're protocol-facing, not UI queries.
/// </summary>
/// <param name="HostId">Stable per-host id the agent sends in X-Alnerio-Host-Id.</param>
/// <param name="DisplayName">Human-readable host label, typically the machine's hostname.</param>
/// <param name="Platform">Operating system the host runs on.</param>
/// <param name="Version">Agent build version (AssemblyInformationalVersion, falling back to AssemblyVersion).</param>
/// <param name="IsOnline">True when the host has had a heartbeat within the registry's TTL — i.e. is "currently reachable" from the cloud's perspective.</param>
/// <param name="LastSeenUtc">UTC timestamp of the most recent heartbeat or snapshot publish, or null if never seen.</param>
/// <param name="RegisteredPrinterCount">
/// How many printer devices this host has registered in the cloud (pushed via the device-sync
/// stream). Slow-ticking source data — computable out of the cloud's DB directly via the
/// host's device subset; independent of the host's volatile in-memory state.
/// </param>
/// <param name="DiscoveredDeviceCount">
/// How many devices the host's local discovery command surfaced as candidates. Drops to
/// zero unless the agent is currently running a fresh discover pass. Used by the per-host
/// controls card to show "X discoverable" alongside the registered count, with a separate
/// "Discover" button to request fresh data.
/// </param>
/// <param name="IsServerMachine">
/// True when this host shares the same machine identity as the cloud machine that is serving
/// this request — i.e. a combined on-prem deployment where the branch server IS the cloud backend.
/// Detected by <see cref="Alnerio.Application.Devices.Queries.ListHosts.ListHostsHandler"/> when any
/// registered host's machineIdentity hash matches the serving machine's identity hash.
/// </param>
/// <param name="SameMachineAsHostId">
/// When <see cref="IsServerMachine"/> is false but this host happens to run on the same physical
/// machine as another registered host, this holds that other host's
/// <see cref="HostId"/>. Null when this host IS the server machine, or when its machine identity
/// is empty.
/// </param>
/// <param name="ActivePrinterCount">
/// How many of the host's <see cref="RegisteredPrinterCount"/> printers are ON the host (receiving
/// Listener ON/OFF, per-printer only). The register is a SUPERSET of the ON set and
/// has no other per-printer flag, so the ON subset is derived at query time: the count of
/// registered printers this host has heartbeaten within
/// <see cref="Alnerio.Application.Sync.Services.IHostDeviceRegistry"/>'s TTL (the host's
/// authoritative pushed subset), falling back to all registered printers when the host hasn't
/// pushed its subset yet (a just-registered, not-yet-heartbeating host — no per-card OFF marker
/// exists yet at that moment, so that's exact). Drops out-of-TTL printers and pre-ON-state
/// heartbeaters (empty subset) — over-reports ON-state for the latter until their next heartbeat.
/// </param>
public sealed record HostDto(
    string HostId,
    string DisplayName,
    string Platform,
    string Version,
    bool IsOnline,
    DateTime? LastSeenUtc,
    int RegisteredPrinterCount,
    int DiscoveredDeviceCount,
    bool IsServerMachine = false,
    string? SameMachineAsHostId = null,
    int ActivePrinterCount = 0);
