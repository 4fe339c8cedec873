namespace Alnerio.Application.Inventory.Stores;

/// <summary>
/// Frozen head of the store integrity state machine. Values ride in connection-info and the
/// daily report verbatim; the machine's evolving methods (Set, Consult, transitions) pile onto
/// the singleton in later steps without changing this type.
/// </summary>
public enum StoreIntegrity
{
    /// <summary>
    /// These names ride verbatim in connection-info and the daily report. Unverified is the state
    /// before any consultation and does not block; only Failed does.
    /// </summary>
    Unverified,
    Healthy,
    Failed
}
