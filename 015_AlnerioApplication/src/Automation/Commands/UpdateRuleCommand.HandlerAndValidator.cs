/*
 * Validates and applies an edit to an automation rule. The validator checks the command's shape:
 * event type, condition tree, and each action's type, parameters and execution mode. The handler
 * then runs checks against the database before writing anything: system-rule protection, name
 * uniqueness, event/action fit, referenced statuses and print templates. Inside one transaction it
 * updates the rule's columns in place, deletes and recreates all its actions, and replaces or
 * checks the department scope. It then invalidates the tenant's rule cache and returns a DTO built
 * from the request, the new actions and the reloaded scope.
 */
using FluentValidation;
using Alnerio.Application.Automation.Actions;
using Alnerio.Application.Automation.DTOs;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Application.Automation.Services;
using Alnerio.Domain.Common;
using Alnerio.Domain.Automation;
using Alnerio.RuleEngine.Conditions;
using Alnerio.Domain.Automation.Aggregates;
using Alnerio.Mediation;
using Alnerio.Application.Common.Exceptions;
using Alnerio.RuleEngine.Abstractions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Alnerio.Application.Automation.Commands;

public class UpdateRuleCommandValidator : AbstractValidator<UpdateRuleCommand>
{
    public UpdateRuleCommandValidator()
    {
        RuleFor(x => x.RuleId).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(200);
        RuleFor(x => x.EventType).NotEmpty().MaximumLength(100);
        // The null guard leaves a missing EventType to NotEmpty, so that case reports only the
        // empty error and not this one as well.
        RuleFor(x => x.EventType).Must(e => e == null || RuleEventTypes.All.Contains(e))
            .WithErrorCode("RULE_EVENT_TYPE_INVALID")
            .WithMessage("EventType must be one of the rule events.");
        RuleFor(x => x.ConditionsJson).NotEmpty()
            .Must(ConditionValidation.IsValid)
            .WithErrorCode("RULE_CONDITIONS_INVALID")
            .WithMessage("Conditions must be a valid, bounded condition tree.");
        RuleFor(x => x.Actions).NotEmpty().WithMessage("At least one action is required.");
        RuleForEach(x => x.Actions).ChildRules(action =>
        {
            action.RuleFor(a => a.ActionType).NotEmpty().MaximumLength(100)
                .Must(t => ActionTypes.Registered.Contains(t))
                .WithErrorCode("RULE_ACTION_TYPE_INVALID")
                .WithMessage("ActionType must be an action the rule engine can run.");
            action.RuleFor(a => a.ParametersJson).NotEmpty();
            // Only ChangeTicketState actions have their parameters parsed here; for any other
            // type, non-empty JSON passes. Whether the named status still exists is checked later
            // in the handler.
            action.RuleFor(a => a.ParametersJson)
                .Must((a, json) => a.ActionType != "ChangeTicketState" ||
                                   ChangeTicketStateParameters.TryRead(json, out _))
                .WithErrorCode("RULE_ACTION_STATUS_INVALID")
                .WithMessage("ChangeTicketState needs a status group and a status.");
            action.RuleFor(a => a.ExecutionMode).NotEmpty()
                .Must(m => m is "Transactional" or "FireAndForget")
                .WithErrorCode("EXECUTION_MODE_INVALID")
                .WithMessage("ExecutionMode must be 'Transactional' or 'FireAndForget'.");
            // This works together with the rule above. DeductInventory with FireAndForget passes
            // that rule but fails this one with RULE_STOCK_MODE_INVALID, while an unknown mode on
            // a stock action fails both.
            action.RuleFor(a => a.ExecutionMode)
                .Must((a, mode) => a.ActionType is not ("DeductInventory" or "ReverseInventory") ||
                                   mode == "Transactional")
                .WithErrorCode("RULE_STOCK_MODE_INVALID")
                .WithMessage("Stock actions must run synchronously.");
        });
    }
}

public class UpdateRuleCommandHandler(
    ITenantDbContext db,
    Alnerio.RuleEngine.Abstractions.IRuleCache ruleCache,
    ICurrentTenantService tenant,
    IRoutingCollisionDetector collisions,
    RuleActionFitCheck fit) : IRequestHandler<UpdateRuleCommand, RuleDto>
{
    public async Task<RuleDto> Handle(UpdateRuleCommand request, CancellationToken ct)
    {
        // The row is read untracked, so the edit is written with ExecuteUpdateAsync rather than
        // change tracking. This row keeps the pre-edit IsSystem, CreatedAt and BootstrapKey that
        // the returned DTO reuses.
        var existing = await db.RuleDefinitions.AsNoTracking()
                           .FirstOrDefaultAsync(r => r.Id == request.RuleId, ct)
                       ?? throw new DomainException("RULE_NOT_FOUND", $"Rule {request.RuleId} not found.");

        // A system rule whose bootstrap key maps to no known kind is
        // read-only for the generic rule editor.
        if (existing.IsSystem && SystemRuleCatalog.KindOf(existing.BootstrapKey) ==
            SystemRuleKind.NotSystem)
            throw new DomainException("SYSTEM_RULE", "System rules cannot be modified.");

        // Scope: the name must stay free — renaming onto a system
        // rule's name would make this editable row collide on save.
        await RuleNames.EnsureFreeAsync(db, tenant.TenantId, request.Name, request.RuleId, ct);
        // Like the checks around it, this runs before the transaction opens, so a rejected request
        // fails before any write.
        fit.Ensure(request.EventType, request.Actions.Select(a => a.ActionType));
        // The rule stores raw parameter JSON and replaces its actions on
        // every save — the status a configured transition names must be
        // checked here as well, or a rule can point at a status group or
        // status that was retired after it was saved.
        await ChangeTicketStateParameters.EnsureExistsAsync(db, tenant.TenantId, request.EventType,
            request.Actions.Select(a => (a.ActionType, a.ParametersJson)), ct);
        // Scope: a rule's print template must exist, for its department.
        await ExecutePrintDocumentRuleValidator.EnsureValidAsync(db, tenant.TenantId, request.EventType,
            request.Actions.Select(a => (a.ActionType, a.ParametersJson, a.ExecutionMode)), ct);

        // One timestamp feeds both the stored ModifiedAt and the returned DTO, so the two match
        // exactly.
        var modifiedAt = DateTime.UtcNow;
        var newActions = new List<RuleAction>();
        try
        {
            // ExecuteUpdateAsync and ExecuteDeleteAsync hit the database immediately, not at
            // SaveChangesAsync. The explicit transaction makes them commit or roll back together
            // with the inserted actions, and disposal without CommitAsync rolls them back.
            await using var transaction = await db.Database.BeginTransactionAsync(ct);
            await db.RuleDefinitions.Where(r => r.Id == request.RuleId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(r => r.Name, request.Name)
                    .SetProperty(r => r.EventType, request.EventType)
                    .SetProperty(r => r.ConditionsJson, request.ConditionsJson)
                    .SetProperty(r => r.SortOrder, request.SortOrder)
                    .SetProperty(r => r.IsEnabled, request.IsEnabled)
                    .SetProperty(r => r.ModifiedAt, modifiedAt), ct);
            // Actions are replaced wholesale rather than diffed, so every action gets a new Id on
            // each save and the returned Ids differ from the previous ones.
            await db.RuleActions.Where(a => a.RuleId == request.RuleId).ExecuteDeleteAsync(ct);
            foreach (var a in request.Actions)
            {
                var action = RuleAction.Create(tenant.TenantId, request.RuleId, a.ActionType,
                    a.ParametersJson, a.SortOrder, a.ExecutionMode, a.ContinueOnError);
                db.RuleActions.Add(action);
                newActions.Add(action);
            }

            // A supplied department list is the new scope (empty = every
            // department); an absent one preserves the current scope but
            // enforces the event's allowed kind.
            if (request.DepartmentIds is null)
                await RuleDepartmentScope.EnsureEventCompatibleAsync(db, tenant.TenantId,
                    request.RuleId, request.EventType, ct);
            else
                await RuleDepartmentScope.ReplaceAsync(db, tenant.TenantId, request.RuleId,
                    request.EventType, request.DepartmentIds, ct);
            // This flushes the added actions and whatever the scope helper staged. The commit
            // comes only after it succeeds.
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);
        }
        catch (DbUpdateException ex) when (collisions.IsRuleScopeCollision(ex))
        {
            // Only database errors the detector recognises as a scope collision become a conflict;
            // any other failure propagates unchanged. The transaction has already been disposed
            // uncommitted, so nothing from this attempt remains.
            throw new Alnerio.Application.Common.Exceptions.ConflictException("CONCURRENCY_CONFLICT",
                "The rule's department scope was saved from another screen at the same time; refresh and try again.");
        }

        // Invalidation runs only after a successful commit, so a failed save leaves the cache as
        // it was.
        ruleCache.Invalidate(tenant.TenantId);
        // The DTO lists actions by SortOrder, whatever order the request sent them in; sort orders
        // 2 then 1 come back as 1 then 2.
        var actionDtos = newActions.OrderBy(a => a.SortOrder)
            .Select(a => new RuleActionDto(a.Id, a.ActionType, a.ParametersJson, a.SortOrder, a.ExecutionMode,
                a.ContinueOnError)).ToList();
        // The scope is reloaded after commit, so the DTO shows either the replaced list or the
        // preserved one.
        var departments = await RuleDepartmentScope.LoadAsync(db, tenant.TenantId, request.RuleId, ct);
        // Editable fields are echoed from the request instead of re-reading the row. The fields
        // the update never touches come from the row loaded at the start.
        return new RuleDto(request.RuleId, request.Name, request.EventType, request.ConditionsJson,
            request.SortOrder, request.IsEnabled, existing.IsSystem, existing.CreatedAt, modifiedAt,
            actionDtos, departments, existing.BootstrapKey,
            SystemRuleCatalog.WireKindOf(existing.IsSystem, existing.BootstrapKey), null);
    }
}
