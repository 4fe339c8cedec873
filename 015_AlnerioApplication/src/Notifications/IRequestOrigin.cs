namespace Alnerio.Application.Notifications;

/// <summary>
/// Resolves the connection that issued the current request.
/// </summary>
/// <remarks>
/// HubConnectionId is Microsoft SignalR's per-socket identity, so two tabs of this app are two
/// connections. SignalR discards it after a timeout, hence the exclusion is best-effort: a
/// resolution that arrives after the instance was restarted or handled by another one names no
/// HubConnectionId, loses nothing, and redoes the publisher's own query. The channel's exclusion
/// only stores whether a payload is a read, so a later process or a message lost on restart costs
/// at most one redundant query, and a bill mutation is never excluded because its change signal
/// carries no connection identity to exclude with.
/// </remarks>
public interface IRequestOrigin
{
    /// <summary>
    /// Null when the request did not come over a live hub connection, or its id is no longer known;
    /// nothing is then excluded, and the caller redoes its own query.
    /// </summary>
    string? HubConnectionId { get; }
}
