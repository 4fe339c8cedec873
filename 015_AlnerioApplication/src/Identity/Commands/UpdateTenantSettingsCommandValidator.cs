/*
 * Sets the FluentValidation rules for a tenant-settings update. Name, base currency and default
 * language are required and have length limits. The optional text fields are only length-checked
 * when they are supplied.
 */
using FluentValidation;

namespace Alnerio.Application.Identity.Commands;

/// <summary>
/// Validates <see cref="UpdateTenantSettingsCommand"/> using FluentValidation.
/// </summary>
public class UpdateTenantSettingsCommandValidator : AbstractValidator<UpdateTenantSettingsCommand>
{
    /// <summary>
    /// These codes are lowercase, and Contains compares them exactly, so "EN" fails the language
    /// rule.
    /// </summary>
    private static readonly string[] SupportedLanguages = ["ar", "en"];

    public UpdateTenantSettingsCommandValidator()
    {
        RuleFor(x => x.Name).NotEmpty().WithMessage("Tenant name is required.")
            .MaximumLength(200).WithMessage("Tenant name must not exceed 200 characters.");

        // A null value skips this check. An empty string is not null, so it is checked and passes,
        // because its length of 0 is within 200.
        When(x => x.NameAr is not null, () =>
            RuleFor(x => x.NameAr).MaximumLength(200).WithMessage("Arabic name must not exceed 200 characters."));

        When(x => x.Address is not null, () =>
            RuleFor(x => x.Address).MaximumLength(500).WithMessage("Address must not exceed 500 characters."));

        When(x => x.AddressAr is not null, () =>
            RuleFor(x => x.AddressAr).MaximumLength(500).WithMessage("Arabic address must not exceed 500 characters."));

        When(x => x.Phone is not null, () =>
            RuleFor(x => x.Phone).MaximumLength(50).WithMessage("Phone must not exceed 50 characters."));

        When(x => x.TaxId is not null, () =>
            RuleFor(x => x.TaxId).MaximumLength(100).WithMessage("Tax ID must not exceed 100 characters."));

        When(x => x.LogoUrl is not null, () =>
            RuleFor(x => x.LogoUrl).MaximumLength(1000).WithMessage("Logo URL must not exceed 1000 characters."));

        When(x => x.ReceiptFooter is not null, () =>
            RuleFor(x => x.ReceiptFooter).MaximumLength(500).WithMessage("Receipt footer must not exceed 500 characters."));

        When(x => x.ReceiptFooterAr is not null, () =>
            RuleFor(x => x.ReceiptFooterAr).MaximumLength(500).WithMessage("Arabic receipt footer must not exceed 500 characters."));

        // Only presence and length are checked here, so a value such as "US Dollar" (9 characters)
        // passes.
        RuleFor(x => x.BaseCurrency).NotEmpty().WithMessage("Base currency is required.")
            .MaximumLength(10).WithMessage("Base currency must not exceed 10 characters.");

        // WithErrorCode applies only to the Must rule, so only a value outside the supported list
        // carries LANGUAGE_INVALID.
        RuleFor(x => x.DefaultLanguage).NotEmpty().WithMessage("Default language is required.")
            .Must(lang => SupportedLanguages.Contains(lang)).WithMessage("Default language must be 'ar' or 'en'.")
            .WithErrorCode("LANGUAGE_INVALID");
    }
}
