/*
 * Declares the shape of a workflow recovery entry and a permission-gated query whose result is a
 * paged set of those entries.
 */
using System;
using System.Collections.Generic;
using Alnerio.Application.Common;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Common.Models;
using Alnerio.Mediation;

namespace Alnerio.Application.Automation.Queries;

/// <summary>
/// TicketId is nullable, and TicketNumber and ReviewItems default to null, so an entry can be built
/// from only its Id, event type, status and creation time.
/// </summary>
public record WorkflowRecoveryDto(
    Guid Id,
    Guid? TicketId,
    string EventType,
    string Status,
    DateTime CreatedAt,
    string? TicketNumber = null,
    IReadOnlyList<string>? ReviewItems = null);

public partial record ListWorkflowRecoveryQuery : IRequest<PagedResult<WorkflowRecoveryDto>>, IRequirePermission;
