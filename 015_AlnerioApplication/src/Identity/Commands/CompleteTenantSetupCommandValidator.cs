/*
 * Checks a setup-wizard completion request: a known business type, a required Arabic name, length
 * caps on optional text, a two-value language, and serving-mode and table rules keyed on the
 * business type. A trailing When gates every check before it in its chain.
 */
using FluentValidation;
using Alnerio.Application.Setup;

namespace Alnerio.Application.Identity.Commands;

/// <summary>
/// Validation for the setup-wizard completion.
/// </summary>
public class CompleteTenantSetupCommandValidator : AbstractValidator<CompleteTenantSetupCommand>
{
    /// <summary>
    /// Matched exactly and case-sensitively, so "Retail" or " fnb" is rejected; the message below
    /// repeats this list and must change with it.
    /// </summary>
    private static readonly string[] ValidBusinessTypes =
        ["fnb", "pharmacy", "electronics", "retail"];

    public CompleteTenantSetupCommandValidator()
    {
        RuleFor(x => x.BusinessType)
            .NotEmpty()
            .Must(t => ValidBusinessTypes.Contains(t))
                .WithMessage("BusinessType must be one of: fnb, pharmacy, electronics, retail")
                .WithErrorCode("BUSINESS_TYPE_INVALID");

        RuleFor(x => x.BusinessNameAr)
            .NotEmpty()
            .MaximumLength(200);

        // Optional text fields share one pattern: null skips the cap, and an empty string passes
        // it.
        RuleFor(x => x.BusinessNameEn)
            .MaximumLength(200)
            .When(x => x.BusinessNameEn is not null);

        RuleFor(x => x.Phone)
            .MaximumLength(50)
            .When(x => x.Phone is not null);

        RuleFor(x => x.Address)
            .MaximumLength(500)
            .When(x => x.Address is not null);

        RuleFor(x => x.TaxId)
            .MaximumLength(100)
            .When(x => x.TaxId is not null);

        RuleFor(x => x.LogoUrl)
            .MaximumLength(1_000)
            .When(x => x.LogoUrl is not null);

        RuleFor(x => x.ReceiptFooterAr)
            .MaximumLength(500)
            .When(x => x.ReceiptFooterAr is not null);

        RuleFor(x => x.ReceiptFooterEn)
            .MaximumLength(500)
            .When(x => x.ReceiptFooterEn is not null);

        // Null is accepted; otherwise only lowercase "ar" or "en" pass, so "AR" fails.
        RuleFor(x => x.Language)
            .Must(l => l is "ar" or "en")
                .WithMessage("Default language must be 'ar' or 'en'.")
                .WithErrorCode("LANGUAGE_INVALID")
            .When(x => x.Language is not null);

        // The shape of how customers are served changes what every later
        // step asks for, so a sellable tenant has to say it here. Only a
        // food and beverage shop carries the choice; every other type
        // sells whole, and a mode sent to one would be silently dropped.
        RuleFor(x => x.ServingModes)
            .Must(m => m is { Count: > 0 })
                .WithMessage("Choose at least one way the shop serves its customers.")
                .WithErrorCode("SERVING_MODES_REQUIRED")
            .When(x => x.BusinessType == "fnb");

        // Each listed mode must be in ServingModeKeys.InOrder; the null guard keeps this per-item
        // rule off a missing list, which the rule above already rejects for fnb.
        RuleForEach(x => x.ServingModes)
            .Must(m => ServingModeKeys.InOrder.Contains(m))
                .WithMessage("A serving mode must be dine_in, takeaway or delivery.")
                .WithErrorCode("SERVING_MODE_UNKNOWN")
            .When(x => x.BusinessType == "fnb" && x.ServingModes is not null);

        // A non-fnb request passes with null or an empty list; any entry, even a valid one, fails.
        RuleFor(x => x.ServingModes)
            .Must(m => m is null || m.Count == 0)
                .WithMessage("Only a food and beverage shop chooses serving modes.")
                .WithErrorCode("SERVING_MODES_FNB_ONLY")
            .When(x => x.BusinessType != "fnb");

        // Fnb with only takeaway skips this, while fnb with dine_in and a TableCount of 0 or 51
        // fails.
        RuleFor(x => x.TableCount)
            .NotNull()
            .InclusiveBetween(1, 50)
            .When(x => x.BusinessType == "fnb"
                && x.ServingModes is not null
                && x.ServingModes.Contains("dine_in"));
    }
}
