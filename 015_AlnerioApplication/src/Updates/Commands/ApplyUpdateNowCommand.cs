/*
 * Lets a caller holding updates:manage push a published release right away. The handler rejects
 * non-positive sequence numbers. It looks up the current user's full name as the actor label, and
 * uses the user id as text when no profile row matches. It then passes sequence, user id and actor
 * to the update center and returns that result.
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Updates.Commands;

/// <summary>Admin triggered an immediate push-update for a specific published release.</summary>
public sealed record ApplyUpdateNowCommand(long ReleaseSequence)
    : IRequest<ApplyNowResultDto>, IRequirePermission, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "updates:manage";
}

public sealed class ApplyUpdateNowCommandHandler(IUpdateCenter center, ICurrentTenantService tenant,
    ITenantDbContext db) : IRequestHandler<ApplyUpdateNowCommand, ApplyNowResultDto>
{
    public async Task<ApplyNowResultDto> Handle(ApplyUpdateNowCommand request,
        CancellationToken ct)
    {
        // Runs before any database read, so 0 or -3 throws with code STALE_RELEASE.
        if (request.ReleaseSequence <= 0)
            throw new UpdateConflictException("STALE_RELEASE", "releaseSequence must be positive.");
        var userId = tenant.UserId;
        var actor = await db.UserProfiles.AsNoTracking()
            .Where(u => u.Id == userId).Select(u => u.FullName)
            .FirstOrDefaultAsync(ct) ?? userId.ToString();
        return await center.ApplyNowAsync(request.ReleaseSequence, userId, actor, ct);
    }
}
