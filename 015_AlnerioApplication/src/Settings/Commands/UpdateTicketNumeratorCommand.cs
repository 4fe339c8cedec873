/*
 * Declares the command that updates a ticket numerator's name, prefix, pad width and reset policy.
 * It is marked as auditable and asks for its own permission.
 */
using FluentValidation;
using Alnerio.Application.Common.Audit;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Domain.Settings.Enums;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Settings.Commands;

public record UpdateTicketNumeratorCommand(
    Guid Id,
    string Name,
    string Prefix,
    int PadWidth,
    NumeratorResetPolicy ResetPolicy
) : IRequest<TicketNumeratorDto>, IRequirePermission, IAuditableCommand
{
    /// <summary>
    /// This uses the ticket-types permission rather than the general "settings:manage" that
    /// payment-method updates ask for.
    /// </summary>
    string IRequirePermission.RequiredPermission => "settings:ticket_types_manage";
}
