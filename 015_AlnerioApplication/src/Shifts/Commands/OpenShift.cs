using System.Text.Json.Serialization;
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Identity.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.Identity.Entities;
using Alnerio.Domain.Shifts;
using Alnerio.Domain.Shifts.Aggregates;
using Alnerio.Application.Shifts.DTOs;
using Alnerio.Application.Shifts.Mapping;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Shifts.Commands;

/// <summary>
/// Opens a shift on a branch's cash drawer, per the branch's shift scope. The drawer — identified by its owner
/// terminal, or the shared drawer (<c>DrawerTerminalId</c> null) — is resolved via <see cref="ShiftDrawers"/>.
/// The one-open-shift-per-drawer rule is checked under <see cref="ShiftDrawers.LockBranchAsync"/> within a single
/// transaction that also reads the branch's scope. When no drawer can be resolved, the handler fails with
/// <c>DRAWER_REQUIRED</c> carrying the till list so the POS can ask the cashier and retry with a chosen till.
/// Opening a drawer that belongs to a different device needs explicit confirmation (<c>ConfirmOtherTerminal</c>).
/// </summary>
public record OpenShiftCommand(
    Guid BranchId,
    decimal OpeningBalance,
    Guid? DrawerTerminalId = null,
    bool ConfirmOtherTerminal = false
) : IRequest<ShiftDto>, IRequirePermission, IRequirePosReady, IAuditableCommand
{
    string IRequirePermission.RequiredPermission => "shift:open";
}

public class OpenShiftCommandHandler : IRequestHandler<OpenShiftCommand, ShiftDto>
{
    private readonly ICurrentTenantService _tenant;
    private readonly IShiftRepository _shiftRepository;
    private readonly ITenantDbContext _db;
    private readonly IPublisher _publisher;
    private readonly ILogger<OpenShiftCommandHandler> _logger;

    public OpenShiftCommandHandler(
        ICurrentTenantService tenant,
        IShiftRepository shiftRepository,
        ITenantDbContext db,
        IPublisher publisher,
        ILogger<OpenShiftCommandHandler> logger)
    {
        _tenant = tenant;
        _shiftRepository = shiftRepository;
        _db = db;
        _publisher = publisher;
        _logger = logger;
    }

    public async Task<ShiftDto> Handle(OpenShiftCommand request, CancellationToken ct)
    {
        // Only the handler that begins the transaction commits or rolls it back; when a caller
        // already holds one, this handler joins it and leaves commit to the caller.
        await using var ownTx = _db.Database.CurrentTransaction is null
            ? await _db.Database.BeginTransactionAsync(ct)
            : null;

        // Per-branch lock (also reads scope): the one-open-shift-per-drawer check happens under it.
        var scope = await ShiftDrawers.LockBranchAsync(_db, request.BranchId, ct);
        var drawer = await ResolveDrawerAsync(request, scope, ct);

        // The check runs after the branch lock, so two opens on the same drawer in one branch
        // serialize here instead of both passing.
        if (await _shiftRepository.HasOpenShiftForDrawerAsync(request.BranchId, drawer.Key, ct))
            throw AlreadyOpen(drawer);

        // A resolved drawer that is not this device's own (only a per-till drawer can be) throws
        // unless the request sets ConfirmOtherTerminal.
        if (!drawer.IsOwnDevice && !request.ConfirmOtherTerminal)
            throw new DomainException(
                "SHIFT_OPEN_FOR_OTHER_TERMINAL",
                $"This opens the drawer of '{drawer.Name}' from another device. Confirm to open it from here.")
            {
                Details = new { drawer = drawer.Name }
            };

        // The opening terminal and the drawer's owner terminal are passed separately; they differ
        // when another device's drawer is opened after confirmation.
        var shift = Shift.Open(_tenant.TenantId, request.BranchId, _tenant.UserId, request.OpeningBalance,
            _tenant.TerminalId, scope, drawer.TerminalId);
        // Events are copied and cleared before saving so they are published only after the commit
        // succeeds; a failed save or rollback publishes nothing.
        var events = shift.DomainEvents.ToList();
        shift.ClearDomainEvents();
        _shiftRepository.Add(shift);

        try
        {
            await _db.SaveChangesAsync(ct);
            if (ownTx is not null) await ownTx.CommitAsync(ct);
        }
        catch (DbUpdateException) when (ownTx is not null)
        {
            // Concurrent opens can race on a unique index: roll back, clear tracking and re-check
            // rather than surfacing a 500.
            await ownTx.RollbackAsync(ct);
            // After rollback the failed Shift is still tracked as Added; clearing the tracker
            // keeps the re-check query and any later save on this context free of it.
            _db.ChangeTracker.Clear();
            if (await _shiftRepository.HasOpenShiftForDrawerAsync(request.BranchId, drawer.Key, ct))
                throw AlreadyOpen(drawer);

            // A failure that is not a concurrent open on the same drawer is rethrown unchanged.
            // When the transaction belongs to a caller, this catch does not apply and the
            // exception propagates as is.
            throw;
        }

        foreach (var evt in events)
            await _publisher.Publish(evt, ct);

        _logger.LogInformation("Shift {ShiftId} opened by user {UserId} on drawer {DrawerKey} ({Scope})",
            shift.Id, _tenant.UserId, drawer.Key, scope);

        return Mapping.ShiftMapper.ToDto(shift);
    }

    /// <summary>
    /// Resolves the drawer (owner terminal, or the shared drawer) to open via <see cref="ShiftDrawers.ResolveAsync"/>;
    /// when none can be resolved, fails with <c>DRAWER_REQUIRED</c> carrying the till list so the POS can ask the
    /// cashier and retry with a chosen till.
    /// </summary>
    private async Task<ShiftDrawer> ResolveDrawerAsync(OpenShiftCommand request, ShiftScope scope, CancellationToken ct)
    {
        var drawer = await ShiftDrawers.ResolveAsync(_db, _tenant, request.BranchId, scope, request.DrawerTerminalId, ct);
        if (drawer is not null) return drawer;

        // Tills are ordered by name so the POS shows a stable list to choose from.
        var tills = await ShiftDrawers.DrawerTillsOf(_db, request.BranchId)
            .OrderBy(t => t.Name)
            .Select(t => new { terminalId = t.Id, name = t.Name })
            .ToListAsync(ct);
        throw new DomainException(
            "DRAWER_REQUIRED",
            "Shifts in this branch run per till. Choose the till whose drawer to open.")
        {
            Details = new { tills }
        };
    }

    /// <summary>
    /// A null TerminalId means the shared branch drawer, so the message names the branch instead of
    /// a till.
    /// </summary>
    private static DomainException AlreadyOpen(ShiftDrawer drawer) => drawer.TerminalId.HasValue
        ? new DomainException("SHIFT_ALREADY_OPEN", $"A shift is already open on the drawer of '{drawer.Name}'.")
        {
            Details = new { drawer = drawer.Name }
        }
        : new DomainException("SHIFT_ALREADY_OPEN", "A shift is already open on this branch.");
}

public class OpenShiftCommandValidator : AbstractValidator<OpenShiftCommand>
{
    public OpenShiftCommandValidator()
    {
        RuleFor(x => x.BranchId).NotEmpty()
            .WithMessage("Branch ID is required.");
        // Zero is allowed, so a drawer can open with an empty float.
        RuleFor(x => x.OpeningBalance).GreaterThanOrEqualTo(0)
            .WithMessage("Opening balance cannot be negative.");
    }
}

/// <summary>
/// Sets a branch's shift scope. Gated by the <c>branches:manage</c> permission and audited.
/// </summary>
public record SetBranchShiftScopeCommand(
    Guid BranchId,
    [property: JsonConverter(typeof(JsonStringEnumConverter<ShiftScope>))] ShiftScope Scope) : IRequest<BranchDto>,
    Application.Common.Behaviors.IRequirePermission, IAuditableCommand
{
    string Application.Common.Behaviors.IRequirePermission.RequiredPermission => "branches:manage";
}
