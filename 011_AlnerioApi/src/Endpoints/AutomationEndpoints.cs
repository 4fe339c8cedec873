/*
 * Exposes the automation feature over HTTP under /api/automation: each handler turns route values,
 * JSON bodies or query-string values into a mediator command or query, sends it through ISender,
 * and wraps the result in an ApiResponse envelope. All routes live in one group, so they share the
 * "Automation" tag and an authorization requirement. Handlers keep no state of their own; the
 * mediator handlers do the work. Reads and updates answer 200 OK, while rule and status-group
 * creation answer 201 Created with a location built from the new item's Id.
 */
using Alnerio.Application.Automation.Commands;
using Alnerio.Application.Automation.Queries;
using Alnerio.Application.Automation.StatusGroups;
using Alnerio.Application.Common.Models;
using Alnerio.Mediation;
using Microsoft.AspNetCore.Authorization;

namespace Alnerio.Api.Endpoints;

public static class AutomationEndpoints
{
    public static void MapAutomationEndpoints(this IEndpointRouteBuilder app)
    {
        // RequireAuthorization on the group applies to every endpoint mapped on it below, so a new
        // route added here is protected too; a route that must allow anonymous access would have
        // to be mapped outside this group.
        var group = app.MapGroup("/api/automation")
            .WithTags("Automation")
            .RequireAuthorization();

        group.MapGet("/metadata", async (ISender sender) =>
        {
            // No cancellation token is passed here, so this query runs to completion even if the
            // client disconnects; only the simulate endpoint forwards one.
            var metadata = await sender.Send(new GetRuleMetadataQuery());
            return Results.Ok(ApiResponse<Alnerio.Application.Automation.DTOs.RuleMetadataDto>.Ok(metadata));
        })
        .WithName("GetRuleMetadata");

        // The simulation query is bound straight from the JSON body, and the request's
        // CancellationToken is passed on so an aborted request can stop the simulation.
        group.MapPost("/simulate", async (SimulateRuleQuery query, ISender sender, CancellationToken ct) =>
        {
            var result = await sender.Send(query, ct);
            return Results.Ok(ApiResponse<RuleSimulationDto>.Ok(result));
        })
        .WithName("SimulateRule");

        group.MapGet("/rules", async (ISender sender) =>
        {
            var rules = await sender.Send(new ListRulesQuery());
            return Results.Ok(ApiResponse<List<Alnerio.Application.Automation.DTOs.RuleDto>>.Ok(rules));
        })
        .WithName("ListRules");

        // [AsParameters] binds each property of the query record from the query string or route,
        // so paging and filter values arrive without a request body, and the result comes back as
        // a PagedResult.
        group.MapGet("/executions", async ([AsParameters] ListRuleExecutionsQuery query, ISender sender) =>
        {
            var executions = await sender.Send(query);
            return Results.Ok(ApiResponse<Alnerio.Application.Common.Models.PagedResult<Alnerio.Application.Automation.DTOs.RuleExecutionLogDto>>.Ok(executions));
        })
        .WithName("ListRuleExecutions");

        group.MapGet("/recovery", async ([AsParameters] ListWorkflowRecoveryQuery query, ISender sender) =>
        {
            var rows = await sender.Send(query);
            return Results.Ok(ApiResponse<PagedResult<WorkflowRecoveryDto>>.Ok(rows));
        })
        .WithName("ListWorkflowRecovery");

        group.MapPost("/rules", async (CreateRuleRequest request, ISender sender) =>
        {
            // A missing Actions array becomes an empty list, so the command never receives null
            // actions; each action keeps its own SortOrder, ExecutionMode and ContinueOnError.
            // DepartmentIds is passed on unchanged and may be null.
            var rule = await sender.Send(new CreateRuleCommand(
                request.Name,
                request.EventType,
                request.ConditionsJson,
                request.SortOrder,
                (request.Actions ?? new List<RuleActionRequest>())
                    .Select(a => new CreateRuleActionDto(a.ActionType, a.ParametersJson, a.SortOrder, a.ExecutionMode, a.ContinueOnError))
                    .ToList(),
                request.DepartmentIds));

            // The location header is built from the Id of the rule the handler returns, not from
            // anything in the request.
            return Results.Created($"/api/automation/rules/{rule.Id}", ApiResponse<Alnerio.Application.Automation.DTOs.RuleDto>.Ok(rule));
        })
        .WithName("CreateRule");

        // The :guid constraint means a segment that is not a valid GUID does not match this route,
        // so such a request never reaches the handler.
        group.MapPut("/rules/{id:guid}", async (Guid id, UpdateRuleRequest request, ISender sender) =>
        {
            // The rule is identified by the route id, and actions get the same null-to-empty
            // mapping as on create, so leaving out Actions sends an empty list rather than null.
            var rule = await sender.Send(new UpdateRuleCommand(
                id,
                request.Name,
                request.EventType,
                request.ConditionsJson,
                request.SortOrder,
                request.IsEnabled,
                (request.Actions ?? new List<RuleActionRequest>())
                    .Select(a => new CreateRuleActionDto(a.ActionType, a.ParametersJson, a.SortOrder, a.ExecutionMode, a.ContinueOnError))
                    .ToList(),
                request.DepartmentIds));

            return Results.Ok(ApiResponse<Alnerio.Application.Automation.DTOs.RuleDto>.Ok(rule));
        })
        .WithName("UpdateRule");

        group.MapDelete("/rules/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new DeleteRuleCommand(id));
            // Deletion answers 200 with a message envelope rather than 204, keeping every response
            // in the same ApiResponse shape.
            return Results.Ok(ApiResponse.Ok("Rule deleted successfully."));
        })
        .WithName("DeleteRule");

        group.MapPost("/rules/{id:guid}/toggle", async (Guid id, ToggleRuleRequest request, ISender sender) =>
        {
            // The desired enabled state comes from the body and is sent as a value, so repeating
            // the same request sends the same state again.
            var rule = await sender.Send(new ToggleRuleCommand(id, request.IsEnabled));
            return Results.Ok(ApiResponse<Alnerio.Application.Automation.DTOs.RuleDto>.Ok(rule));
        })
        .WithName("ToggleRule");

        // Reset an existing system rule to its default.
        group.MapPost("/rules/{id:guid}/restore-default", async (Guid id, ISender sender) =>
        {
            var rule = await sender.Send(new RestoreSystemRuleCommand(id));
            return Results.Ok(ApiResponse<Alnerio.Application.Automation.DTOs.RuleDto>.Ok(rule));
        })
        .WithName("RestoreSystemRule");

        // List default system rules that are missing
        group.MapGet("/rules/missing-defaults", async (ISender sender) =>
        {
            var missing = await sender.Send(new ListMissingDefaultRulesQuery());
            return Results.Ok(ApiResponse<List<MissingDefaultRuleDto>>.Ok(missing));
        })
        .WithName("ListMissingDefaultRules");

        // Restore a missing system rule by key
        group.MapPost("/rules/restore-missing", async (RestoreMissingDefaultRuleRequest request, ISender sender) =>
        {
            var rule = await sender.Send(new RestoreMissingDefaultRuleCommand(request.Key));
            return Results.Ok(ApiResponse<Alnerio.Application.Automation.DTOs.RuleDto>.Ok(rule));
        })
        .WithName("RestoreMissingDefaultRule");

        group.MapPut("/rules/{id:guid}/departments", async (Guid id, SetRuleDepartmentsRequest request, ISender sender) =>
        {
            // A missing DepartmentIds field becomes an empty list, so the command always receives
            // a non-null collection.
            var rule = await sender.Send(new SetRuleDepartmentsCommand(id, request.DepartmentIds ?? new List<Guid>()));
            return Results.Ok(ApiResponse<Alnerio.Application.Automation.DTOs.RuleDto>.Ok(rule));
        })
        .WithName("SetRuleDepartments");

        group.MapPost("/trigger", async (TriggerAutomationRequest request, ISender sender) =>
        {
            // The trigger passes only a command key and a ticket id and returns a fixed message;
            // any result of the command is not sent back.
            await sender.Send(new TriggerManualCommand(request.CommandKey, request.TicketId));
            return Results.Ok(ApiResponse.Ok("Automation command triggered."));
        })
        .WithName("TriggerAutomation");

        group.MapGet("/ticket-states", async (ISender sender) =>
        {
            // These list endpoints take no parameters and return whatever the mediator query
            // yields.
            var states = await sender.Send(new ListTicketStatesQuery());
            return Results.Ok(ApiResponse<List<Alnerio.Application.Automation.DTOs.TicketStateDto>>.Ok(states));
        })
        .WithName("ListTicketStates");

        group.MapGet("/ticket-transitions", async (ISender sender) =>
        {
            var transitions = await sender.Send(new ListTicketTransitionsQuery());
            return Results.Ok(ApiResponse<List<Alnerio.Application.Automation.DTOs.TicketTransitionDto>>.Ok(transitions));
        })
        .WithName("ListTicketTransitions");

        group.MapGet("/status-groups", async (ISender sender) =>
        {
            var groups = await sender.Send(new ListTicketStatusGroupsQuery());
            return Results.Ok(ApiResponse<List<Alnerio.Application.Automation.StatusGroups.TicketStatusGroupDto>>.Ok(groups));
        })
        .WithName("ListTicketStatusGroups");

        group.MapPost("/status-groups", async (TicketStatusGroupInput request, ISender sender) =>
        {
            // The local named group here holds the created status-group DTO, not the route group,
            // and its Id forms the location header.
            var group = await sender.Send(new CreateTicketStatusGroupCommand(request));
            return Results.Created($"/api/automation/status-groups/{group.Id}", ApiResponse<Alnerio.Application.Automation.StatusGroups.TicketStatusGroupDto>.Ok(group));
        })
        .WithName("CreateTicketStatusGroup");

        group.MapPut("/status-groups/{id:guid}", async (Guid id, TicketStatusGroupInput request, ISender sender) =>
        {
            // Create and update share the TicketStatusGroupInput body; on update the id comes only
            // from the route.
            var group = await sender.Send(new UpdateTicketStatusGroupCommand(id, request));
            return Results.Ok(ApiResponse<Alnerio.Application.Automation.StatusGroups.TicketStatusGroupDto>.Ok(group));
        })
        .WithName("UpdateTicketStatusGroup");

        group.MapDelete("/status-groups/{id:guid}", async (Guid id, ISender sender) =>
        {
            await sender.Send(new DeleteTicketStatusGroupCommand(id));
            return Results.Ok(ApiResponse.Ok("Status group deleted successfully."));
        })
        .WithName("DeleteTicketStatusGroup");
    }
}
