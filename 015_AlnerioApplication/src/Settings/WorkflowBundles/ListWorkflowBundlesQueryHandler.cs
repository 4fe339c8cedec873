using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>
/// Handles <see cref="ListWorkflowBundlesQuery"/> — delegates to
/// <see cref="WorkflowBundleApplier.PreviewAllAsync"/> for the current tenant.
/// </summary>
public class ListWorkflowBundlesQueryHandler(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    WorkflowBundleApplier applier
) : IRequestHandler<ListWorkflowBundlesQuery, IReadOnlyList<WorkflowBundlePreview>>
{
    /// <summary>
    /// The tenant is read from the current tenant service rather than the request, so the query
    /// carries no tenant id and cannot list another tenant's bundles.
    /// </summary>
    public Task<IReadOnlyList<WorkflowBundlePreview>> Handle(
        ListWorkflowBundlesQuery request,
        CancellationToken ct
    ) => applier.PreviewAllAsync(db, tenant.TenantId, ct);
}
