/*
 * Stores one named on/off switch per tenant and records in UpdatedAt, in UTC, the time it was
 * created or last set.
 */
using Alnerio.Domain.Common;
using Alnerio.Domain.Common.Interfaces;

namespace Alnerio.Domain.Settings.Entities;

/// <summary>
/// Per-tenant feature flag that enables or disables modules and features
/// without requiring a redeployment.
/// </summary>
public class FeatureFlag : Entity, ITenantScoped
{
    public Guid TenantId { get; set; }
    public string FeatureName { get; private set; } = string.Empty;
    public bool IsEnabled { get; private set; }
    public DateTime UpdatedAt { get; private set; }

    private FeatureFlag() : base() { }
    private FeatureFlag(Guid id) : base(id) { }

    public static FeatureFlag Create(Guid tenantId, string featureName, bool isEnabled, Guid? id = null)
    {
        var flag = id is null ? new FeatureFlag() : new FeatureFlag(id.Value);
        flag.TenantId = tenantId;
        flag.FeatureName = featureName;
        flag.IsEnabled = isEnabled;
        flag.UpdatedAt = DateTime.UtcNow;
        return flag;
    }

    public void Toggle(bool isEnabled)
    {
        // Toggle refreshes the timestamp even when the value is unchanged, so UpdatedAt tracks the
        // last call, not the last real change.
        IsEnabled = isEnabled;
        UpdatedAt = DateTime.UtcNow;
    }
}
