using FluentValidation;

namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>
/// Контракт запроса: страница положительна и не больше 1&nbsp;000&nbsp;000;
/// границы периода задаются обе или ни одной; поздняя дата не раньше ранней;
/// окно не длиннее 366 дней.
/// </summary>
public sealed class GetItemCardQueryValidator : AbstractValidator<GetItemCardQuery>
{
    public GetItemCardQueryValidator()
    {
        RuleFor(x => x.Page).GreaterThanOrEqualTo(1);
        RuleFor(x => x.Page)
            .LessThanOrEqualTo(1000000)
            .WithMessage("The page number is too large.")
            .WithErrorCode("ITEM_CARD_PAGE_TOO_LARGE");

        RuleFor(x => x.To).NotNull().When(x => x.From.HasValue);
        RuleFor(x => x.From).NotNull().When(x => x.To.HasValue);

        // Runs only when both bounds are present, so the null-forgiving dereferences always have
        // values.
        RuleFor(x => x.To)
            .Must((q, to) => q.From!.Value <= to!.Value)
            .When(x => x.From.HasValue && x.To.HasValue)
            .WithMessage("The period must end on or after the day it starts.")
            .WithErrorCode("ITEM_CARD_RANGE_REVERSED");

        // Skipped for reversed ranges so that only the reversed error is reported. A difference
        // under 366 allows at most 366 inclusive days; for example, January 1 to December 31 of a
        // leap year passes.
        RuleFor(x => x.To)
            .Must((q, to) => to!.Value.DayNumber - q.From!.Value.DayNumber < 366)
            .When(x => x.From.HasValue && x.To.HasValue && x.From.Value <= x.To.Value)
            .WithMessage("The period can be at most 366 days.")
            .WithErrorCode("ITEM_CARD_RANGE_TOO_LONG");
    }
}
