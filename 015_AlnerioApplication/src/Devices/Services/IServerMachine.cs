namespace Alnerio.Application.Devices.Services;

/// <summary>
/// Identifies this installation for the device host path and the printing-host health view.
/// </summary>
public interface IServerMachine
{
    /// <summary>
    /// Stable identifier of this installation, identical on every instance sharing one database.
    /// </summary>
    /// <remarks>
    /// Stored on the device-host heartbeat so the client can tell a host on this machine from one
    /// on a LAN peer. Deliberately not the local hostname: a generic environment-derived name
    /// would collide across installations.
    /// </remarks>
    string MachineKey { get; }
}
