using System.Runtime.InteropServices;
using Alnerio.Api.Endpoints;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Telemetry;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Api.Telemetry;

/// <summary>
/// This installation as the usage telemetry sees it. The instance id is minted once, on first use,
/// into a file beside the database (so each database has its own); the version is the server's
/// own, the OS the host's, the vertical the shop's business type.
/// </summary>
public sealed class ServerTelemetryContext : ITelemetryContext
{
    private readonly Lazy<string> _instanceId;
    private readonly IServiceScopeFactory _scopes;

    public ServerTelemetryContext(IConfiguration config, IServiceScopeFactory scopes)
    {
        _scopes = scopes;
        var path = Path.Combine(Path.GetDirectoryName(config["DbPath"]!)!, "telemetry-instance.id");
        _instanceId = new Lazy<string>(() => ReadOrMint(path));
    }

    public string InstanceId => _instanceId.Value;

    public string AppVersion => VersionEndpoints.ResolveVersion();

    public string Os => RuntimeInformation.OSDescription;

    public string Vertical
    {
        get
        {
            using var scope = _scopes.CreateScope();
            return scope.ServiceProvider.GetRequiredService<ITenantDbContext>().TenantSettings.AsNoTracking()
                .Select(s => s.BusinessType).FirstOrDefault() ?? "";
        }
    }

    private static string ReadOrMint(string path)
    {
        if (File.Exists(path))
            return File.ReadAllText(path).Trim();
        var id = Guid.NewGuid().ToString("N");
        File.WriteAllText(path, id);
        return id;
    }
}
