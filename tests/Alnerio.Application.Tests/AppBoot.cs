using System.Security.Cryptography;
using Alnerio.Api.Licensing;
using Alnerio.Api.Security;
using Alnerio.Application;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Services;
using Alnerio.Infrastructure.Identity;
using Alnerio.Infrastructure.MultiTenancy;
using Alnerio.Infrastructure.Services;
using Alnerio.Infrastructure.Sqlite;
using Alnerio.Infrastructure.Sqlite.Persistence;
using Alnerio.Infrastructure.Sqlite.Seeding;
using Alnerio.Licensing;
using Alnerio.Mediation;
using Alnerio.RuleEngine;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Alnerio.Application.Tests;

/// <summary>
/// A fresh desktop install under a temp folder, registered as the server's Program does for the
/// Local mode (AddApplication, AddRuleEngine, AddSqliteInfrastructure, then the licensing adapters
/// over the licence file and trial state in the data root), booted and seeded the same way.
/// The clock and the licence key are the tests' own, passed only through the licensing classes'
/// own parameters (utcNow, publicKeyOverride).
/// </summary>
public sealed class AppBoot : IAsyncDisposable
{
    /// <summary>This machine's licence fingerprint, as the program computes it on Windows (the portable overload, a fixed board id).</summary>
    public string Fingerprint { get; }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "alnerio-app-" + Guid.NewGuid().ToString("N"));
    public DateTime Now { get; set; } = DateTime.UtcNow;
    public (byte[] Public, byte[] Private) LicenseKey { get; } = LicenseSigning.GenerateKeyPair();
    public LicenseStore Licenses { get; }
    public ServiceProvider Services { get; }
    public Guid TenantId { get; private set; }
    public Guid BranchId { get; private set; }
    public Guid UserId { get; } = Guid.NewGuid();

    public AppBoot()
    {
        var dbPath = Path.Combine(Root, "data", "pos.db");
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        Licenses = new LicenseStore(Root, () => Now);
        Fingerprint = new MachineFingerprint(Licenses.InstallIdPath).Compute(() => "4c4c4544-0042-3510-8052-b4c04f4e4e32", null);
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["DbPath"] = dbPath }).Build();

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(config);
        services.AddLogging();
        services.AddApplication();
        services.AddRuleEngine();
        services.AddSqliteInfrastructure(dbPath);

        var stateKey = StateKeyFile.ReadOrCreate(Path.Combine(Root, "state.key"));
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
        services.AddScoped<ICurrentTenantService, CurrentTenantService>();
        services.AddSingleton<IPermissionResolver, CachedPermissionResolver>();
        services.AddScoped<IAuditLogger, AuditLogger>();
        services.AddSingleton<DesktopFirstRunFlag>();
        services.AddMemoryCache();
        Services = services.BuildServiceProvider();
    }

    public async Task BootAsync()
    {
        using (var scope = Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<SqliteDbContext>();
            await db.Database.EnsureCreatedAsync();
            await SqliteSchemaUpgrader.UpgradeAsync(db, NullLogger.Instance);
            await scope.ServiceProvider.GetRequiredService<DesktopCatalogDbContext>().EnsureCatalogTablesAsync();
        }
        await DesktopSeeder.SeedAsync(Services, NullLogger.Instance, allowDevSeed: false);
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
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
