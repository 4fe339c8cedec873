using Alnerio.Update.Client;
using Microsoft.Extensions.Hosting;

namespace Alnerio.Api.Updates;

/// <summary>
/// Stops the host application when the update flow asks for it.
/// </summary>
public sealed class HostApplicationStopper : IApplicationStopper
{
    private readonly IHostApplicationLifetime _lifetime;

    public HostApplicationStopper(IHostApplicationLifetime lifetime)
    {
        _lifetime = lifetime;
    }

    public void Stop()
    {
        // This only requests shutdown and returns; the host stops its services afterwards,
        // cancelling the workers' tokens.
        _lifetime.StopApplication();
    }
}
