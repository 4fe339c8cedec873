/*
 * Rejects move-ticket-to-department commands with an empty ticket or target department id, or a
 * delivery address over 500 characters.
 */
using FluentValidation;
using Alnerio.Mediation;
namespace Alnerio.Application.POS.Commands;
public class MoveTicketToDepartmentCommandValidator : FluentValidation.AbstractValidator<MoveTicketToDepartmentCommand>

{
    public MoveTicketToDepartmentCommandValidator()
    {
        RuleFor(x => x.TicketId).NotEmpty();
        RuleFor(x => x.TargetDepartmentId).NotEmpty();
        // A null address passes; only a given address is length-checked.
        RuleFor(x => x.DeliveryAddress).MaximumLength(500);
    }
}
