using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.Services;
using Alnerio.Domain.Common;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Commands;

/// <summary>
/// Remembers the caller's chosen department so a brand-new ticket opens in it by default.
/// The frontend calls this whenever the cashier switches department — the choice belongs to the
/// signed-in user (a profile row), not to a device, so it follows them anywhere.
/// </summary>
public record SetLastDepartmentCommand(Guid? DepartmentId) : IRequest<Unit>, IRequirePermission
{
    /// <summary>
    /// Changing the default department needs the same permission as creating a ticket.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:create_ticket";
}

public class SetLastDepartmentCommandHandler : IRequestHandler<SetLastDepartmentCommand, Unit>
{
    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;
    private readonly Alnerio.Application.Common.Interfaces.ILicenseEntitlements _entitlements;

    public SetLastDepartmentCommandHandler(ICurrentTenantService tenant, ITenantDbContext db, Alnerio.Application.Common.Interfaces.ILicenseEntitlements entitlements)
    {
        _tenant = tenant;
        _db = db;
        _entitlements = entitlements;
    }

    public async Task<Unit> Handle(SetLastDepartmentCommand request, CancellationToken ct)
    {
        // Validate the department before touching state. Setting the caller's last-used department accepts a new department ID, so we must reject non-existent ones before persisting.
        if (request.DepartmentId is { } id)
        {
            // This throws if the user may not use the department. Otherwise it returns the
            // department entity, whose name is used in the message below.
            var requested = await UserDepartmentAccess.EnsureMayUseAsync(_db, _tenant.TenantId, _tenant.UserId, id, ct);
            // One judgement for every place a department becomes live — openings, this, share reads,
            // splits — so TerminalReloadHandler never has to tell them apart.
            if (await DepartmentUsability.UnusableReasonAsync(
                    _db, _tenant.TenantId, requested, _tenant.HasPermission, _entitlements, ct) is { } why)
                throw new DomainException(why, $"The '{requested.NameEn}' department cannot be used by this user.");
        }

        // One write, no read of the row first — and it can't lose an update the way read-modify-save
        // could: a double-click no longer has two saves racing on the same row.
        var updated = await _db.UserProfiles
            .Where(u => u.Id == _tenant.UserId && u.TenantId == _tenant.TenantId)
            .ExecuteUpdateAsync(s => s.SetProperty(u => u.LastDepartmentId, request.DepartmentId), ct);
        // Zero affected rows means there is no profile for this user in this tenant, so it is
        // reported as not-found rather than passing silently.
        if (updated == 0) throw new NotFoundException("UserProfile", _tenant.UserId);
        return Unit.Value;
    }
}
