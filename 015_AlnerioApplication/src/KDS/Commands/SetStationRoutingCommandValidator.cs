/*
 * Checks the command before handling: the station id must be non-empty, the rules list present,
 * and each rule must target a single destination.
 */
using FluentValidation;

namespace Alnerio.Application.KDS.Commands;

public class SetStationRoutingCommandValidator : AbstractValidator<SetStationRoutingCommand>
{
    public SetStationRoutingCommandValidator()
    {
        RuleFor(x => x.StationId).NotEmpty().WithMessage("Station ID is required.");
        RuleFor(x => x.Rules).NotNull().WithMessage("Rules list is required.");
        RuleForEach(x => x.Rules).ChildRules(rule =>
        {
            // The rule must set exactly one of CategoryId or ProductId. Setting both or neither
            // yields ROUTING_TARGET_AMBIGUOUS.
            rule.RuleFor(r => r)
                .Must(r => r.CategoryId.HasValue && !r.ProductId.HasValue
                    || !r.CategoryId.HasValue && r.ProductId.HasValue)
                .WithMessage("Each routing rule must have exactly one of CategoryId or ProductId.")
                .WithErrorCode("ROUTING_TARGET_AMBIGUOUS");
        });
    }
}
