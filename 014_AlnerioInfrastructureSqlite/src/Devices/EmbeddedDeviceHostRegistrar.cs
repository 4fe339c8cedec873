using Alnerio.Application.Devices.Services;
using Microsoft.Extensions.Hosting;

namespace Alnerio.Infrastructure.Sqlite.Devices;

/// <summary>
/// Hosted service that wires <see cref="EmbeddedDeviceHost"/> into the
/// <see cref="IDeviceHostRegistry"/> at startup and removes it on shutdown.
/// </summary>
public sealed class EmbeddedDeviceHostRegistrar : IHostedService
{
    private readonly IDeviceHostRegistry _registry;
    private readonly EmbeddedDeviceHost _host;

    public EmbeddedDeviceHostRegistrar(IDeviceHostRegistry registry, EmbeddedDeviceHost host)
    {
        _registry = registry;
        _host = host;
    }

    public Task StartAsync(CancellationToken ct)
    {
        // The host is registered at startup and removed by its HostId on shutdown, so registration
        // lasts as long as the application host.
        _registry.Register(_host);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        _registry.Unregister(_host.HostId);
        return Task.CompletedTask;
    }
}
