/*
 * Identifies the server machine by the operating system's machine name.
 */
namespace Alnerio.Application.Devices.Services;

public sealed class EnvironmentServerMachine : IServerMachine
{
    public string MachineKey => Environment.MachineName;
}
