/*
 * FluentValidation rules for the create and update ticket numerator commands. Both apply the same
 * limits to name, prefix, padding width and reset policy, and update also requires an Id.
 */
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Application.Settings.DTOs;
using Alnerio.Domain.Settings.Entities;
using Alnerio.Mediation;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Settings.Commands;

// ---------------------------------------------------------------------------
// CreateTicketNumerator
// ---------------------------------------------------------------------------

public class CreateTicketNumeratorCommandValidator : AbstractValidator<CreateTicketNumeratorCommand>
{
    public CreateTicketNumeratorCommandValidator()
    {
        RuleFor(x => x.Name).NotEmpty().MaximumLength(60);
        // NotNull rejects only null, so an empty prefix passes, while a prefix longer than 8
        // characters fails.
        RuleFor(x => x.Prefix).NotNull().MaximumLength(8);
        // The bounds are inclusive: 0 and 9 pass, and 10 fails.
        RuleFor(x => x.PadWidth).InclusiveBetween(0, 9);
        // IsInEnum rejects integers cast to the enum type that match no declared member.
        RuleFor(x => x.ResetPolicy).IsInEnum();
    }
}

// ---------------------------------------------------------------------------
// UpdateTicketNumerator
// ---------------------------------------------------------------------------

public class UpdateTicketNumeratorCommandValidator : AbstractValidator<UpdateTicketNumeratorCommand>
{
    public UpdateTicketNumeratorCommandValidator()
    {
        // For a Guid, NotEmpty rejects Guid.Empty.
        RuleFor(x => x.Id).NotEmpty();
        RuleFor(x => x.Name).NotEmpty().MaximumLength(60);
        RuleFor(x => x.Prefix).NotNull().MaximumLength(8);
        RuleFor(x => x.PadWidth).InclusiveBetween(0, 9);
        RuleFor(x => x.ResetPolicy).IsInEnum();
    }
}
