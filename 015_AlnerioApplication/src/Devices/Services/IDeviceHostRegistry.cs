/*
 * Defines how live device hosts are looked up, listed, added and removed; implementations that
 * don't override OfflineSince report null.
 */
using Alnerio.Devices.Abstractions;

namespace Alnerio.Application.Devices.Services;

public interface IDeviceHostRegistry
{
    IDeviceHost? Get(string hostId);
    IReadOnlyList<IDeviceHost> All();
    void Register(IDeviceHost host);
    void Unregister(string hostId);
    bool TryUnregister(IDeviceHost host);
    public long? OfflineSince(string hostId) => null;
}
