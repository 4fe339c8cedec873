/*
 * Creates one automation rule for the current tenant and returns it as a RuleDto. Handle first
 * runs four checks in turn: the name must be free, the actions must fit the event, and the
 * ChangeTicketState and print-document parameters are checked. It then builds the RuleDefinition
 * with its actions and stages the department scope under the new rule id. A single
 * SaveChangesAsync commits the work, and a rule-scope collision from a concurrent save becomes a
 * ConflictException. Only after a successful save is the tenant's rule cache invalidated and the
 * scope read back for the response.
 */
using System.Linq;
using Alnerio.Application.Automation.Actions;
using Alnerio.Application.Automation.DTOs;
using Alnerio.Application.Automation.Services;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Printing;
using Alnerio.Domain.Automation.Aggregates;
using Microsoft.EntityFrameworkCore;
using Alnerio.Mediation;
using Alnerio.RuleEngine.Abstractions;

namespace Alnerio.Application.Automation.Commands;

public class CreateRuleCommandHandler : IRequestHandler<CreateRuleCommand, RuleDto>
{
    private readonly ITenantDbContext _db;
    private readonly IRuleCache _ruleCache;
    private readonly ICurrentTenantService _tenant;
    private readonly IRoutingCollisionDetector _collisions;
    private readonly RuleActionFitCheck _fit;

    public CreateRuleCommandHandler(
        ITenantDbContext db,
        IRuleCache ruleCache,
        ICurrentTenantService tenant,
        IRoutingCollisionDetector collisions,
        RuleActionFitCheck fit)
    {
        _db = db;
        _ruleCache = ruleCache;
        _tenant = tenant;
        _collisions = collisions;
        _fit = fit;
    }

    public async Task<RuleDto> Handle(CreateRuleCommand request, CancellationToken ct)
    {
        await RuleNames.EnsureFreeAsync(_db, _tenant.TenantId, request.Name, null, ct);
        // An unknown event is caught by the validator; this is only for those that fit it.
        _fit.Ensure(request.EventType, request.Actions.Select(a => a.ActionType));
        await ChangeTicketStateParameters.EnsureExistsAsync(
            _db, _tenant.TenantId, request.EventType,
            request.Actions.Select(a => (a.ActionType, a.ParametersJson)), ct);
        await ExecutePrintDocumentRuleValidator.EnsureValidAsync(
            _db, _tenant.TenantId, request.EventType,
            request.Actions.Select(a => (a.ActionType, a.ParametersJson, a.ExecutionMode)), ct);

        // Built only after every check above has returned, so a request rejected by any of them
        // never creates the aggregate.
        var rule = RuleDefinition.Create(
            _tenant.TenantId,
            request.Name,
            request.EventType,
            request.ConditionsJson,
            request.SortOrder);

        foreach (var a in request.Actions)
            rule.AddAction(_tenant.TenantId, a.ActionType, a.ParametersJson, a.SortOrder, a.ExecutionMode, a.ContinueOnError);

        // This takes rule.Id before the rule is added to the context. A null DepartmentIds is
        // passed as an empty list.
        await RuleDepartmentScope.ReplaceAsync(
            _db, _tenant.TenantId, rule.Id, request.EventType, request.DepartmentIds ?? [], ct);

        _db.RuleDefinitions.Add(rule);
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (_collisions.IsRuleScopeCollision(ex))
        {
            // The unscoped-rule index. One rule per (tenant, event) with no department scope;
            // a concurrent dupe landed between our check-and-insert. Map cleanly instead of 500-ing.
            throw new ConflictException("CONCURRENCY_CONFLICT",
                "The rule's department scope was saved from another screen at the same time; refresh and try again.");
        }
        // This runs only once the save has succeeded, so on a conflict the exception leaves the
        // cache untouched.
        _ruleCache.Invalidate(_tenant.TenantId);

        // The returned scope is read back from the database after saving rather than echoed from
        // the request.
        var scope = await RuleDepartmentScope.LoadAsync(_db, _tenant.TenantId, rule.Id, ct);
        return new RuleDto(rule.Id, rule.Name, rule.EventType, rule.ConditionsJson, rule.SortOrder,
            rule.IsEnabled, rule.IsSystem, rule.CreatedAt, rule.ModifiedAt,
            rule.Actions.Select(a => new RuleActionDto(a.Id, a.ActionType, a.ParametersJson, a.SortOrder, a.ExecutionMode, a.ContinueOnError)).ToList(),
            scope, rule.BootstrapKey, SystemRuleCatalog.WireKindOf(rule.IsSystem, rule.BootstrapKey));
    }
}
