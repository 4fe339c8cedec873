using FluentValidation;

namespace Alnerio.Application.Procurement.Commands;

/// <summary>
/// Validates <see cref="CreateCustomerReturnCommand"/> — enforces a positive returned quantity
/// and a return reason that is present and drawn from the controlled vocabulary in
/// <see cref="ReturnReasonCodes"/>.
/// </summary>
public class CreateCustomerReturnCommandValidator : AbstractValidator<CreateCustomerReturnCommand>
{
    /// <summary>
    /// Each rule reports on its own, so a request with a zero quantity and a bad reason gets both
    /// messages.
    /// </summary>
    public CreateCustomerReturnCommandValidator()
    {
        RuleFor(x => x.QuantityReturned)
            .GreaterThan(0).WithMessage("Quantity returned must be greater than zero.");

        // The listed names in the message must be kept in step with ReturnReasonCodes.All.
        RuleFor(x => x.ReasonCode)
            .NotEmpty().WithMessage("A return reason is required.")
            .Must(c => ReturnReasonCodes.All.Contains(c))
                .WithMessage("Reason must be one of: Defective, WrongItem, CustomerRequest, Expired, Damaged, Other.")
                .WithErrorCode("RETURN_REASON_INVALID");
    }
}
