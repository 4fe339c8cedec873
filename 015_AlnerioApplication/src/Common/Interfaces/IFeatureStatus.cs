namespace Alnerio.Application.Common.Interfaces;

/// <summary>Whether a feature is on for the current tenant (stored flag or licence entitlement).</summary>
public interface IFeatureStatus
{
    Task<bool> IsOnAsync(string feature, CancellationToken ct);
}
