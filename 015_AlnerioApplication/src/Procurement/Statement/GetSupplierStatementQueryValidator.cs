/*
 * Accepts a supplier statement query only with a page of at least 1 and either no dates or both,
 * in order, spanning at most 366 days.
 */
using FluentValidation;
using Alnerio.Mediation;

namespace Alnerio.Application.Procurement.Statement;

public sealed partial record GetSupplierStatementQuery : IRequest<SupplierStatementDto>;

public sealed class GetSupplierStatementQueryValidator : AbstractValidator<GetSupplierStatementQuery>
{
    public GetSupplierStatementQueryValidator()
    {
        RuleFor(x => x.Page).GreaterThanOrEqualTo(1);
        RuleFor(x => x.To).NotNull().When(x => x.From.HasValue);
        RuleFor(x => x.From).NotNull().When(x => x.To.HasValue);
        // The When clause ensures both dates exist before the null-forgiving reads.
        RuleFor(x => x.To).Must((q, to) => q.From!.Value <= to!.Value)
            .When(x => x.From.HasValue && x.To.HasValue)
            .WithMessage("The period must end on or after the day it starts.")
            .WithErrorCode("SUPPLIER_STATEMENT_RANGE_REVERSED");
        // A difference of 365 (366 days counted inclusively) passes. Repeating From <= To keeps a
        // reversed range to one error.
        RuleFor(x => x.To).Must((q, to) => to!.Value.DayNumber - q.From!.Value.DayNumber < 366)
            .When(x => x.From.HasValue && x.To.HasValue && x.From.Value <= x.To.Value)
            .WithMessage("The period can be at most 366 days.")
            .WithErrorCode("SUPPLIER_STATEMENT_RANGE_TOO_LONG");
    }
}
