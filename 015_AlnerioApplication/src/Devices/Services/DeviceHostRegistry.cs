using System.Collections.Concurrent;
using Alnerio.Devices.Abstractions;

namespace Alnerio.Application.Devices.Services;

/// <summary>Live runtime device hosts. Never persisted.</summary>
public sealed class DeviceHostRegistry : IDeviceHostRegistry
{
    private readonly TimeProvider _clock;
    /// <summary>
    /// Host ids are compared case-insensitively, so "Till1" and "till1" are the same host.
    /// </summary>
    private readonly ConcurrentDictionary<string, IDeviceHost> _hosts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, long> _offlineSince = new(StringComparer.OrdinalIgnoreCase);
    private readonly long _startedAt;

    public DeviceHostRegistry(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        // Reads the same clock as _clock, so the start time and offline timestamps compare on one
        // timeline.
        _startedAt = (clock ?? TimeProvider.System).GetTimestamp();
    }

    public IDeviceHost? Get(string hostId) => _hosts.TryGetValue(hostId, out var h) ? h : null;

    public IReadOnlyList<IDeviceHost> All() => _hosts.Values.ToList();

    public void Register(IDeviceHost host)
    {
        _hosts[host.HostId] = host;
        // Registering clears any offline mark, so OfflineSince returns null while the host is
        // live.
        _offlineSince.TryRemove(host.HostId, out _);
    }

    public void Unregister(string hostId)
    {
        // An id that was not registered leaves the offline time unchanged.
        if (_hosts.TryRemove(hostId, out _))
            _offlineSince[hostId] = _clock.GetTimestamp(); // offline clock starts when the host is removed
    }

    /// <summary>Compare-and-remove: must not evict a replacement host that re-registered on the same
    /// hostId while the old one was still going away.</summary>
    public bool TryUnregister(IDeviceHost host)
    {
        var removed = _hosts.TryRemove(new KeyValuePair<string, IDeviceHost>(host.HostId, host));
        if (removed) _offlineSince[host.HostId] = _clock.GetTimestamp();
        return removed;
    }

    /// <summary>
    /// Returns a TimeProvider timestamp, not a DateTime; null means the host is online now.
    /// </summary>
    public long? OfflineSince(string hostId)
    {
        if (_hosts.ContainsKey(hostId)) return null;
        // A host that never registered counts from process start.
        return _offlineSince.TryGetValue(hostId, out var since) ? since : _startedAt;
    }
}
