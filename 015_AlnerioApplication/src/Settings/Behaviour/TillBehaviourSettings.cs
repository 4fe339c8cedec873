/*
 * Reads and updates a tenant's till behaviour settings as one unit. The query handler loads a
 * ShopBehaviour for the current tenant and maps it to the DTO. The set command needs the
 * settings:manage permission, and its validator limits the dismiss seconds and the reopen policy.
 * Its handler finds the tenant's settings row or creates one, applies the values, saves, and then
 * returns the same loaded and mapped view that the query returns.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Settings;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Behaviour;

/// <summary>
/// The selectable till/desk behaviour settings — read and updated as one unit
/// (updates need settings:manage).
/// </summary>
public record TillBehaviourSettingsDto(
    bool ShowChangeDuePanel,
    int ChangeDueAutoDismissSeconds,
    bool ConfirmUnsentBeforePay,
    bool ShowTillModuleJumps,
    bool ShowClosedTodayTab,
    string ReopenHeldEntitiesPolicy,
    bool RefundReasonRequired = true);

/// <summary>
/// The query has no parameters. The tenant comes from ICurrentTenantService in the handler.
/// </summary>
public record GetTillBehaviourSettingsQuery : IRequest<TillBehaviourSettingsDto>;

/// <summary>
/// RefundReasonRequired is nullable here, unlike the DTO where it defaults to true, so a caller can
/// leave the stored value as it is.
/// </summary>
public record SetTillBehaviourSettingsCommand(
    bool ShowChangeDuePanel,
    int ChangeDueAutoDismissSeconds,
    bool ConfirmUnsentBeforePay,
    bool ShowTillModuleJumps,
    bool ShowClosedTodayTab,
    string ReopenHeldEntitiesPolicy,
    bool? RefundReasonRequired = null) : IRequest<TillBehaviourSettingsDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// This is an explicit interface implementation, so the permission string can only be read
    /// through IRequirePermission.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:manage";
}

public class SetTillBehaviourSettingsCommandValidator : AbstractValidator<SetTillBehaviourSettingsCommand>
{
    public SetTillBehaviourSettingsCommandValidator()
    {
        // The range is inclusive: 0 and 60 pass, while 61 or -1 fail with
        // SETTINGS_VALUE_OUT_OF_RANGE.
        RuleFor(x => x.ChangeDueAutoDismissSeconds)
            .InclusiveBetween(0, 60).WithErrorCode("SETTINGS_VALUE_OUT_OF_RANGE");

        // The policy string passes only if ReopenHeldEntitiesPolicies.IsValid returns true for it.
        RuleFor(x => x.ReopenHeldEntitiesPolicy).Must(ReopenHeldEntitiesPolicies.IsValid)
            .WithMessage("The reopen policy is ask, share or without.")
            .WithErrorCode("SETTINGS_VALUE_INVALID");
    }
}

public class GetTillBehaviourSettingsQueryHandler
    : IRequestHandler<GetTillBehaviourSettingsQuery, TillBehaviourSettingsDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    public GetTillBehaviourSettingsQueryHandler(ITenantDbContext db, ICurrentTenantService tenant) { _db = db; _tenant = tenant; }

    public async Task<TillBehaviourSettingsDto> Handle(
        GetTillBehaviourSettingsQuery request, CancellationToken ct)
        => TillBehaviourMapping.ToDto(await ShopBehaviour.LoadAsync(_db, _tenant.TenantId, ct));
}

public class SetTillBehaviourSettingsCommandHandler
    : IRequestHandler<SetTillBehaviourSettingsCommand, TillBehaviourSettingsDto>
{
    private readonly ITenantDbContext _db;
    private readonly ICurrentTenantService _tenant;
    public SetTillBehaviourSettingsCommandHandler(ITenantDbContext db, ICurrentTenantService tenant) { _db = db; _tenant = tenant; }

    public async Task<TillBehaviourSettingsDto> Handle(
        SetTillBehaviourSettingsCommand request, CancellationToken ct)
    {
        // A tenant with no settings row (served the defaults by the loader) gets one, named from
        // its metadata as the settings read does.
        var settings = await _db.TenantSettings.FirstOrDefaultAsync(s => s.TenantId == _tenant.TenantId, ct);
        if (settings is null)
        {
            // The metadata is only read here to build the defaults, so it is not tracked. A
            // missing row or null fields fall back to the literals.
            var meta = await _db.TenantMetadata.AsNoTracking().FirstOrDefaultAsync(t => t.TenantId == _tenant.TenantId, ct);
            settings = TenantSettings.Create(_tenant.TenantId, meta?.Name ?? "My Business", meta?.BaseCurrency ?? "EGP", meta?.DefaultLanguage ?? "ar");
            _db.TenantSettings.Add(settings);
        }

        settings.SetTillBehaviour(
            request.ShowChangeDuePanel,
            request.ChangeDueAutoDismissSeconds,
            request.ConfirmUnsentBeforePay,
            request.ShowTillModuleJumps,
            request.ShowClosedTodayTab,
            request.ReopenHeldEntitiesPolicy);

        // RefundReasonRequired is optional: null leaves the stored value untouched.
        if (request.RefundReasonRequired is { } required)
            settings.SetRefundReasonRequired(required);

        // One save commits both the possible insert and the updated values together.
        await _db.SaveChangesAsync(ct);
        // The handler reloads through the query's loader instead of mapping the entity, so both
        // handlers return results built the same way.
        return TillBehaviourMapping.ToDto(await ShopBehaviour.LoadAsync(_db, _tenant.TenantId, ct));
    }
}

internal static class TillBehaviourMapping
{
    /// <summary>
    /// The DTO's parameters are positional and several are bools, so listing them in the wrong
    /// order would still compile.
    /// </summary>
    public static TillBehaviourSettingsDto ToDto(ShopBehaviour b) => new(
        b.ShowChangeDuePanel, b.ChangeDueAutoDismissSeconds, b.ConfirmUnsentBeforePay,
        b.ShowTillModuleJumps, b.ShowClosedTodayTab, b.ReopenHeldEntitiesPolicy,
        b.RefundReasonRequired);
}
