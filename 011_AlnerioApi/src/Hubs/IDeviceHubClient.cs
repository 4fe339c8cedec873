using Alnerio.Devices.Abstractions;
using Alnerio.Devices.Abstractions.Remote;

namespace Alnerio.Api.Hubs;

/// <summary>The calls the server makes on a connected print host.</summary>
public interface IDeviceHubClient
{
    /// <summary>
    /// Execute has no separate correlation id: it travels inside the HostCommand.
    /// </summary>
    Task Execute(HostCommand command);

    Task Test(Guid correlationId, DeviceTestRequest request);

    Task Enumerate(Guid correlationId);

    /// <summary>
    /// No correlation id and no answer is awaited.
    /// </summary>
    Task Revoked();
}
