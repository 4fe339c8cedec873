using System.Security.Cryptography;
using Alnerio.Api.Licensing;
using Alnerio.Api.Security;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Infrastructure.Identity;
using Alnerio.Infrastructure.Services;
using Alnerio.Infrastructure.Sqlite.Tests;
using Alnerio.Licensing;
using Alnerio.Mediation;
using Alnerio.RuleEngine;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Tests;

/// <summary>
/// A fresh desktop install under a temp folder (the SQLite tests' <see cref="DesktopBoot"/>), with what
/// the server's Program adds for the Local mode on top (AddRuleEngine, the licensing adapters over the
/// licence file and trial state in the data root), booted and seeded the same way.
/// The clock and the licence key are the tests' own, passed only through the licensing classes'
/// own parameters (utcNow, publicKeyOverride).
/// </summary>
public sealed class AppBoot : IAsyncDisposable
{
    private readonly DesktopBoot _install = new();

    /// <summary>This machine's licence fingerprint, as the program computes it on Windows (the portable overload, a fixed board id).</summary>
    public string Fingerprint { get; }

    public string Root => _install.Root;
    public DateTime Now { get; set; } = DateTime.UtcNow;
    public (byte[] Public, byte[] Private) LicenseKey { get; } = LicenseSigning.GenerateKeyPair();
    public LicenseStore Licenses { get; }
    public ServiceProvider Services { get; }
    public Guid TenantId { get; private set; }
    public Guid BranchId { get; private set; }
    public Guid UserId { get; } = Guid.NewGuid();

    public AppBoot()
    {
        Licenses = new LicenseStore(Root, () => Now);
        Fingerprint = new MachineFingerprint(Licenses.InstallIdPath).Compute(() => "4c4c4544-0042-3510-8052-b4c04f4e4e32", null);
        var stateKey = StateKeyFile.ReadOrCreate(Path.Combine(Root, "state.key"));

        Services = _install.BuildServices(configure: services =>
        {
            services.AddRuleEngine();
            services.AddSingleton(sp => new LicenseStateProvider(
                () => new LicenseValidator(Licenses.LicensePath, Fingerprint, () => Now, LicenseKey.Public),
                sp.GetRequiredService<ILogger<LicenseStateProvider>>()));
            services.AddSingleton(sp => new TrialStateProvider(
                () => sp.GetRequiredService<LicenseStateProvider>().Current,
                new ProvisionalStateStore(Root, stateKey),
                new ClockHighWaterMarkStore(Root, stateKey),
                new TrialOptions(),
                sp.GetRequiredService<ILogger<TrialStateProvider>>(),
                () => Now));
            services.AddSingleton<ILicenseEntitlements, LicenseBackedEntitlements>();
            services.AddSingleton<IResourceCaps, LicenseBackedResourceCaps>();
            services.AddSingleton<ISalesAuthorization, LicenseBackedSalesAuthorization>();
            services.AddSingleton<ITrialLifecycle, ServerTrialLifecycle>();

            services.AddSingleton<IJwtTokenService>(new JwtTokenService(Convert.ToBase64String(RandomNumberGenerator.GetBytes(64))));
            services.AddSingleton<IPermissionResolver, CachedPermissionResolver>();
            services.AddScoped<IAuditLogger, AuditLogger>();
            services.AddMemoryCache();
        });
    }

    public async Task BootAsync()
    {
        await _install.BootAsync(Services);
        RefreshLicence();

        using var read = Services.CreateScope();
        var tenantDb = read.ServiceProvider.GetRequiredService<ITenantDbContext>();
        TenantId = (await tenantDb.TenantMetadata.SingleAsync()).TenantId;
        BranchId = (await tenantDb.Branches.SingleAsync()).Id;
    }

    /// <summary>Sends one request in its own scope, as the server does per HTTP request after
    /// TenantMiddleware set the caller (null: an anonymous request).</summary>
    public async Task<TResponse> SendAsync<TResponse>(IRequest<TResponse> request, params string[]? permissions)
    {
        using var scope = Services.CreateScope();
        if (permissions is not null)
            scope.ServiceProvider.GetRequiredService<ICurrentTenantService>()
                .SetTenant(TenantId, UserId, BranchId, permissions);
        return await scope.ServiceProvider.GetRequiredService<ISender>().Send(request);
    }

    /// <summary>What the licence endpoints do after installing a licence file.</summary>
    public void RefreshLicence()
    {
        Services.GetRequiredService<LicenseStateProvider>().Refresh();
        Services.GetRequiredService<TrialStateProvider>().Refresh();
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        _install.Dispose();
    }
}
