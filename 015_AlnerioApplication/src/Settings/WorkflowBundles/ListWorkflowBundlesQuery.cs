using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>
/// Lists all available workflow bundles with availability and installed status,
/// by delegating to <see cref="WorkflowBundleApplier.PreviewAllAsync"/>.
/// Tenant-scoped: the preview is computed for the current tenant.
/// </summary>
public record ListWorkflowBundlesQuery : IRequest<IReadOnlyList<WorkflowBundlePreview>>,
    IRequirePermission
{
    /// <inheritdoc />
    string IRequirePermission.RequiredPermission => "settings:manage";
}
