namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Whether this build carries the migrated Printing-Core dispatch path: the pgsql migrations
/// for the issuance and print trace tables and the dispatch-wake worker entry.
/// </summary>
/// <remarks>
/// Ships with the Printing.Transport render path, which makes the remaining half real: Core
/// registers the prepared-document dispatch seam and the background worker that claims
/// Prepared deliveries on send or attempt edges, so one Plus build on current bits lights
/// both. A build without the Core migration or transport trips the two probes below, which
/// keeps the capability off and data stays on the row's columns.
/// </remarks>
public interface IReceiptDispatchCapability
{
    /// <summary>
    /// Whether this build can write the new print trace payload kinds. False on an older
    /// schema where those columns or the issuance tables do not exist; true only in a build
    /// shipping the migrated Printing-Core traces.
    /// </summary>
    bool CanDispatch { get; }
}
