using Alnerio.Devices.Abstractions;
using Alnerio.Infrastructure.Sqlite.Devices;
using Alnerio.Printing.Transport;
using Microsoft.Extensions.Logging;

namespace Alnerio.Host;

/// <summary>
/// The till's own device host: this machine's print queues and the file-save path. Its commands
/// and test actions are those of the server's in-process host, <see cref="EmbeddedDeviceHost"/>,
/// which does the work; only the host id differs.
/// </summary>
public sealed class LocalDeviceHost : IDeviceHost
{
    private readonly EmbeddedDeviceHost _device;

    public LocalDeviceHost(PrinterService printerService, ILogger<LocalDeviceHost> logger)
    {
        _device = new EmbeddedDeviceHost(printerService, new SameLogger(logger));
    }

    /// <summary>
    /// The server knows this host by its terminal (from the token); locally it is this machine.
    /// </summary>
    public string HostId => Environment.MachineName;

    public Task<IReadOnlyList<DiscoveredDevice>> EnumerateAsync(CancellationToken ct) => _device.EnumerateAsync(ct);

    public Task<DeviceTestResult> TestAsync(DeviceTestRequest req, CancellationToken ct) => _device.TestAsync(req, ct);

    public Task<DeviceExecuteResult> ExecuteAsync(DeviceCommand cmd, CancellationToken ct) => _device.ExecuteAsync(cmd, ct);

    /// <summary>Writes the shared host's log lines under this host's category.</summary>
    private sealed class SameLogger(ILogger logger) : ILogger<EmbeddedDeviceHost>
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => logger.BeginScope(state);

        public bool IsEnabled(LogLevel logLevel) => logger.IsEnabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => logger.Log(logLevel, eventId, state, exception, formatter);
    }
}
