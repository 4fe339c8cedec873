using System.Diagnostics;
using System.Runtime.Versioning;

namespace Alnerio.Updater.ServiceControl;

/// <summary><see cref="IProcessProbe"/> over the local process table.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsProcessProbe : IProcessProbe
{
    public bool IsAlive(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false; // no process with this id
        }
        catch (InvalidOperationException)
        {
            return false; // exited while being inspected
        }
    }
}
