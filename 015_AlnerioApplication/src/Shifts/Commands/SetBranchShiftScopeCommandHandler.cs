/*
 * Checks the requested scope, then, inside its own transaction or the caller's, confirms the
 * branch belongs to the current tenant. It changes the scope only when it differs from the stored
 * one and the branch has no Open shifts. The tenant check, the open-shift count and the save run
 * in that order in one transaction, and the branch is returned as a BranchDto.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Shifts;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Shifts.Commands;

/// <summary>Changes which Shift a branch's operations fall under (see <see cref="ShiftScope"/>).</summary>
/// <remarks>Refuses while any Shift at the branch is still Open.</remarks>
public class SetBranchShiftScopeCommandHandler(
    ICurrentTenantService tenant,
    ITenantDbContext db,
    ILogger<SetBranchShiftScopeCommandHandler> logger) : IRequestHandler<SetBranchShiftScopeCommand, BranchDto>
{
    public async Task<BranchDto> Handle(SetBranchShiftScopeCommand request, CancellationToken ct)
    {
        // Rejects numbers cast to the enum that match no named member.
        if (!Enum.IsDefined(request.Scope))
            throw new DomainException("SHIFT_SCOPE_INVALID", "Unknown shift scope.");

        // Reuses an in-flight transaction when one already encloses this call.
        var txn = db.Database.CurrentTransaction is null ? await db.Database.BeginTransactionAsync(ct) : null;
        try
        {
            // Self-assignment: confirms the branch exists for this tenant and writes its row inside the transaction.
            var updated = await db.Branches
                .Where(b => b.Id == request.BranchId && b.TenantId == tenant.TenantId)
                .ExecuteUpdateAsync(
                    s => s.SetProperty(b => b.ShiftScope, b => b.ShiftScope),
                    ct);
            if (updated == 0)
                throw new NotFoundException("Branch", request.BranchId);

            // ExecuteUpdateAsync tracks no entity, so the branch is loaded here, and tracked, for
            // SaveChangesAsync to persist SetShiftScope. The tenant filter is dropped because the
            // update above already matched it.
            var branch = await db.Branches.FirstAsync(b => b.Id == request.BranchId, ct);
            // An unchanged scope skips the open-shift check and the save, so repeating a request
            // succeeds even while shifts are open.
            if (branch.ShiftScope != request.Scope)
            {
                var activeCount = await db.Shifts.CountAsync(
                    s => s.BranchId == request.BranchId && s.Status == "Open", ct);
                // For example, two open shifts give openShiftCount = 2 in Details.
                if (activeCount > 0)
                    throw new DomainException("SHIFT_SCOPE_SWITCH_OPEN_SHIFTS",
                        $"Close the branch's {activeCount} open shift(s) before changing how its shifts run.")
                    { Details = new { openShiftCount = activeCount } };

                branch.SetShiftScope(request.Scope);
                await db.SaveChangesAsync(ct);
                logger.LogInformation("Branch {BranchId} shift scope set to {Scope}", branch.Id, request.Scope);
            }

            // Commits only a transaction this handler began; an enclosing one is left to its
            // owner.
            if (txn is not null) await txn.CommitAsync(ct);
            return BranchDto.From(branch);
        }
        finally
        {
            // An exception skips the commit, and disposing an uncommitted transaction rolls it
            // back.
            if (txn is not null) await txn.DisposeAsync();
        }
    }
}
