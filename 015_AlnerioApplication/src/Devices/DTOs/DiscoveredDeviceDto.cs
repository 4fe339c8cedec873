namespace Alnerio.Application.Devices.DTOs;

/// <summary>
/// Slim projection of a single host-side discovery candidate, carried on the
/// <c>host-discovered</c> binding (<see cref="HostDiscoveredDto"/>) — formerly the HTTP payload
/// from <c>POST /host/discovered</c>, whose route+body now ride the WS pipe.
/// Wire-stable with the agent's <c>DeviceConnection</c> JSON shape:
/// <c>{ ProbedKind, ConnectionKind, ConnectionTarget, VendorName, ModelName, Hints }</c>.
///
/// Carries no per-candidate ID because the host doesn't know registry-assigned DeviceIds for
/// not-yet-registered candidates. A (probedKind, connection.kind, connection.target) tuple
/// is enough to identify the device from the user's perspective; if a candidate IS a
/// re-discovery of an already-registered device the cloud can match by connection alone
/// when reconciling this with the deviceRegistry.
///
/// The probedKind string vocabulary (fiscal-printer, receipt-printer, kitchen-printer,
/// customer-display, barcode-scanner, generic :: subtype=…, port-only) is rendered by
/// <see cref="Alnerio.Application.Devices.Queries.GetHostDiscovery.ProbedKindDisplay.Translate"/>
/// for display (PrinterListCard badges + ManagePrinterFlow's host-discovered rows); new kinds
/// can join the vocabulary without an application change — only the i18n keys
/// (printers.probedKind.*) need to follow.
///
/// Hints is a free-form bag carried through unparsed for now: keys are convention-only,
/// values are strings, unknown keys are safe to ignore. Reserve room for richer hardware
/// hints (USB vendorId/productId, printer firmware version, scanner family) without forcing
/// a schema migration.
///
/// The published snapshot's TTL and emptiness are the cloud's now (since 2026-05-30): it resets the TTL on
/// its publish interval (≈ the agent's 60s, overridable in dev), stamping the absolute
/// <c>ExpiresAt</c>, and SUPPRESSES the publish when there are no candidates or the scan is
/// still running; the device-registry's existing knownPrinterDtos path covers "always visible
/// after first registration." No producer-set domain field on this DTO — the snapshot's
/// ExpiresAt is the cloud's staleness floor.
/// </summary>
public sealed record DiscoveredDeviceDto(
    string ProbedKind,
    string ConnectionKind,
    string ConnectionTarget,
    string VendorName,
    string ModelName,
    Dictionary<string, string> Hints);
