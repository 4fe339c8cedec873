/*
 * Declares FluentValidation rules for VoidOrderCommand: the ticket and order line identifiers must
 * be set, and the reason is required and capped at 500 characters.
 */
using FluentValidation;
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.POS.DTOs;
using Alnerio.Application.POS.Queries;
using Alnerio.Domain.POS;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.POS.Commands;

public class VoidOrderCommandValidator : AbstractValidator<VoidOrderCommand>
{
    public VoidOrderCommandValidator()
    {
        // For a Guid, NotEmpty rejects Guid.Empty.
        RuleFor(x => x.TicketId).NotEmpty().WithMessage("Ticket ID is required.");
        RuleFor(x => x.OrderLineId).NotEmpty().WithMessage("Order line ID is required.");
        // For strings, NotEmpty also rejects whitespace-only text, so a reason made only of spaces
        // fails before the length check.
        RuleFor(x => x.Reason)
            .NotEmpty().WithMessage("A reason is required for voiding an order.")
            .MaximumLength(500).WithMessage("Reason must not exceed 500 characters.");
    }
}
