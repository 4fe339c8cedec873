namespace Alnerio.Host;

/// <summary>Where the host's hub connection stands; read through <see cref="HostHubClient.State"/>.</summary>
public enum HostHubState
{
    Starting,
    Connecting,
    Connected,
    Waiting,
    Revoked
}
