using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;

namespace Alnerio.Application.Settings.WorkflowBundles;

/// <summary>
/// Handles <see cref="ApplyWorkflowBundleCommand"/> — applies the bundle through
/// <see cref="WorkflowBundleApplier"/> for the current tenant and copies the
/// created, reused and kept rows onto the command.
/// </summary>
public class ApplyWorkflowBundleCommandHandler(
    ITenantDbContext db,
    ICurrentTenantService tenant,
    WorkflowBundleApplier applier
) : IRequestHandler<ApplyWorkflowBundleCommand, WorkflowBundleResult>
{
    public async Task<WorkflowBundleResult> Handle(
        ApplyWorkflowBundleCommand request,
        CancellationToken ct)
    {
        // MakeDefault is always false here, so the bundle never becomes the default through this
        // command. The calling user is recorded as ActorUserId.
        var result = await applier.ApplyAsync(
            db,
            tenant.TenantId,
            request.BundleKey,
            new WorkflowBundleApplyOptions(
                request.TableCount,
                MakeDefault: false,
                ActorUserId: tenant.UserId),
            ct);

        // Copied onto the command after the apply so the created, reused and kept rows travel with
        // the request, not only in the returned result.
        request.Created = result.Created;
        request.Reused = result.Reused;
        request.Kept = result.Kept;

        return result;
    }
}
