using Alnerio.Application.Devices.Services;

namespace Alnerio.Application.Printing;

/// Whether a print agent can take jobs: either the agent hub is connected, or the server's
/// embedded host is registered.
public static class PrintAgentPresence
{
    /// The registry identity of the host embedded in the server.
    public const string EmbeddedHostId = "server";

    /// <summary>
    /// When the hub is connected, the registry is not consulted.
    /// </summary>
    public static bool IsConnected(bool agentHubConnected, IDeviceHostRegistry registry)
        => agentHubConnected || registry.Get(EmbeddedHostId) is not null;
}
