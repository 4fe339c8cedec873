/*
 * Carries a request to move a POS ticket to another department and returns the resulting ticket.
 * It also carries an optional customer, a delivery address that is redacted in audit records, an
 * optional scheduled time, two confirmation flags and an expected row version.
 */
using System;
using Alnerio.Application.Common.Attributes;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Command to change a ticket's department.
/// </summary>
public record MoveTicketToDepartmentCommand(
    Guid TicketId,
    Guid TargetDepartmentId,
    Guid? CustomerId = null,
    [property: AuditRedact("***REDACTED***")] string? DeliveryAddress = null, // Audit: Note — PII (customer address)
    DateTimeOffset? ScheduledAt = null,
    bool ReleaseEntityConfirmed = false,
    uint ExpectedRowVersion = 0,
    bool RunningSessionConfirmed = false) : IRequest<TicketDto>, IRequirePermission
{
    /// <summary>
    /// This is an explicit interface implementation, so the permission string is readable only
    /// through IRequirePermission, not on the record itself.
    /// </summary>
    string IRequirePermission.RequiredPermission => "pos:change_ticket_type";
}
