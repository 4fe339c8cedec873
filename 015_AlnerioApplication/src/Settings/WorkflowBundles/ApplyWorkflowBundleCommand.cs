using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>
/// Applies a predefined workflow bundle. AUTHORIZATION-GATED: requires the
/// "settings:manage" permission via <see cref="IRequirePermission" />.
/// </summary>
public sealed record ApplyWorkflowBundleCommand(
    string BundleKey,
    int TableCount = 0
) : IRequest<WorkflowBundleResult>, IRequirePermission, IAuditableCommand
{
    /// <inheritdoc />
    string IRequirePermission.RequiredPermission => "settings:manage";

    /// <summary>
    /// Filled by the handler after the apply succeeds; null before handling. Settable so the audit
    /// side of IAuditableCommand can see what the apply produced.
    /// </summary>
    public IReadOnlyList<WorkflowBundleResultRow>? Created { get; set; }
    public IReadOnlyList<WorkflowBundleResultRow>? Reused { get; set; }
    public IReadOnlyList<WorkflowBundleResultRow>? Kept { get; set; }
}
