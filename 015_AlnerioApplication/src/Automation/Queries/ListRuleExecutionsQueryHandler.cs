/*
 * Returns one page of the current tenant's rule-execution log, newest first, optionally filtered
 * by rule and status. Handle clamps the paging values, builds a tenant-scoped query, counts the
 * matches, then fetches one page as DTOs with the raw actions JSON kept alongside. After that
 * fetch, ActionsOf decodes each row's JSON, and the row is copied with its decoded actions.
 */
using System.Text.Json;
using Alnerio.Application.Automation.DTOs;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Domain.Automation.Entities;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Automation.Queries;

/// <summary>
/// Lists the rule-execution log (newest first) with optional filters and paging, for the
/// Settings → Automations dashboard's "Recent activity" panel. Requires the settings:manage
/// permission. Includes each rule's recorded
/// [`RuleExecutionLogActionDto`] array decoded from the ActionsResultJson column.
/// </summary>
public partial record ListRuleExecutionsQuery : IRequest<PagedResult<RuleExecutionLogDto>>, IRequirePermission;

public class ListRuleExecutionsQueryHandler : IRequestHandler<ListRuleExecutionsQuery, PagedResult<RuleExecutionLogDto>>
{
    private const int DefaultPageSize = 50;
    private const int MaxPageSize = 200;

    private readonly ICurrentTenantService _tenant;
    private readonly ITenantDbContext _db;

    public ListRuleExecutionsQueryHandler(ICurrentTenantService tenant, ITenantDbContext db)
    {
        _tenant = tenant;
        _db = db;
    }

    public async Task<PagedResult<RuleExecutionLogDto>> Handle(ListRuleExecutionsQuery request, CancellationToken ct)
    {
        // A page of 0 or less becomes 1, so the Skip offset below is never negative.
        var page = request.Page < 1 ? 1 : request.Page;
        // A size below 1 falls back to 50, and larger values are capped, so 500 becomes 200.
        var pageSize = request.PageSize < 1 ? DefaultPageSize : Math.Min(request.PageSize, MaxPageSize);

        var query = _db.RuleExecutionLog
            .AsNoTracking()
            .Where(l => l.TenantId == _tenant.TenantId);

        if (request.RuleId is { } ruleId)
            query = query.Where(l => l.RuleId == ruleId);

        if (!string.IsNullOrWhiteSpace(request.Status))
            query = query.Where(l => l.Status == request.Status);

        // The count is taken after filtering but before paging, so total covers all matching rows,
        // not just this page.
        var total = await query.CountAsync(ct);

        // Sorting by Id after ExecutedAt breaks ties, so rows with equal timestamps stay in a
        // fixed order across pages. Page 3 with a size of 50 skips 100 rows.
        var rawItems = await query
            .OrderByDescending(l => l.ExecutedAt)
            .ThenByDescending(l => l.Id)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .Select(l => new
            {
                Row = new RuleExecutionLogDto(
                    l.Id, l.RuleId, l.RuleName, l.EventType, l.Status, l.ErrorMessage,
                    l.DurationMs, l.ExecutedAt, Actions: null),
                l.ActionsResultJson,
            })
            .ToListAsync(ct);

        // The JSON is decoded here, after the database query has finished.
        var items = rawItems
            .Select(x => x.Row with { Actions = ActionsOf(x.ActionsResultJson) })
            .ToList();

        return new PagedResult<RuleExecutionLogDto>(items, total, page, pageSize);
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private static List<RuleExecutionLogActionDto>? ActionsOf(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<List<RuleExecutionLogActionDto>>(json, JsonOptions);
        }
        catch (JsonException)
        {
            // Malformed JSON leaves that row's Actions null instead of failing the whole page.
            return null;
        }
    }
}
