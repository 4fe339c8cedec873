/*
 * Rejects station creation requests with a missing or over-long name in either language, an empty
 * branch, or a negative sort order.
 */
using FluentValidation;

namespace Alnerio.Application.KDS.Commands;

public class CreateKdsStationCommandValidator : AbstractValidator<CreateKdsStationCommand>
{
    public CreateKdsStationCommandValidator()
    {
        RuleFor(x => x.Name)
            .NotEmpty().WithMessage("Station name is required.")
            .MaximumLength(200).WithMessage("Station name must not exceed 200 characters.");

        RuleFor(x => x.NameAr)
            .NotEmpty().WithMessage("Station Arabic name is required.")
            .MaximumLength(200).WithMessage("Station Arabic name must not exceed 200 characters.");

        // For a Guid, NotEmpty rejects Guid.Empty, so an unset branch id fails here.
        RuleFor(x => x.BranchId)
            .NotEmpty().WithMessage("Branch ID is required.");

        // Zero is allowed, so the lowest valid sort order is 0.
        RuleFor(x => x.SortOrder)
            .GreaterThanOrEqualTo(0).WithMessage("Sort order must be 0 or greater.");
    }
}
