namespace Alnerio.Application.Devices.DTOs;

/// <summary>
/// Application-layer projection of one host's full discovery snapshot — what the
/// PrinterListCard's "Manage Printer" dialog wants when it asks "what else can I see
/// that hasn't been registered yet?" HostId here is the producer host's stable per-machine
/// identifier (the same value the agent sends in <c>X-Alnerio-Host-Id</c>); Manage-Printer
/// uses it to scope the rendered discovery section to the cards on this host.
///
/// Empty Devices list = host hasn't published or its cached discovery is STALE (since
/// 2026-05-30 — the cloud dropped the <c>HostDiscovered.IsStale</c> flag; the cloud now
/// withholds stale/empty snapshots at the publish choke-point, so staleness is just a
/// missing or past-<c>ExpiresAt</c> snapshot) — the Manage-Printer dialog hides the
/// "Discovered Devices" section entirely. A host with a cached empty snapshot
/// (Devices.Count == 0) means discovery ran but found nothing — also hidden
/// (no point showing an empty section).
/// </summary>
public sealed record HostDiscoveredDto(
    string HostId,
    DateTime CapturedAtUtc,
    IReadOnlyList<DiscoveredDeviceDto> Devices,
    string? SourceHostId = null);
