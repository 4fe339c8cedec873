/*
 * Settings for tenant databases under the "TenantDatabase" section; the resolver reads the
 * allowlist, the per-tenant pool cap and the cache minutes.
 */
using System.Collections.Generic;

namespace Alnerio.Infrastructure.MultiTenancy;

public class TenantDatabaseOptions
{
    public const string SectionName = "TenantDatabase";

    public string DefaultServerHost { get; set; } = null!;
    public int DefaultServerPort { get; set; } = 5432;
    public int MaxPoolSizePerTenant { get; set; } = 20;
    public int ConnectionCacheMinutes { get; set; } = 30;
    /// <summary>
    /// Empty by default, so the resolver rejects every host until hosts are listed.
    /// </summary>
    public List<string> AllowedHosts { get; set; } = [];
    public string EncryptionKey { get; set; } = null!;
}
