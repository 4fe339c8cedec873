/*
 * Checks a supplier-return posting request field by field with FluentValidation. Ids must be set,
 * and there must be at least one line. The reason, each line's price preset and the refund source
 * must be in their domain `All` sets. Quantities must be positive, and prices and amounts must not
 * be negative. A refund source is demanded only when money is refunded now.
 */
using FluentValidation;
using Alnerio.Domain.Procurement.Aggregates;

namespace Alnerio.Application.Procurement.Returns;

public sealed partial record PostSupplierReturnCommand;

public sealed class PostSupplierReturnCommandValidator : AbstractValidator<PostSupplierReturnCommand>
{
    public PostSupplierReturnCommandValidator()
    {
        RuleFor(x => x.SupplierId).NotEmpty();
        RuleFor(x => x.BranchId).NotEmpty();
        RuleFor(x => x.Reason).Must(reason => SupplierReturnReasons.All.Contains(reason)).WithErrorCode("SUPPLIER_RETURN_REASON_INVALID")
            .WithMessage("Choose why the goods go back.");
        RuleFor(x => x.Lines).NotEmpty();
        RuleForEach(x => x.Lines).ChildRules(line =>
        {
            line.RuleFor(l => l.InventoryItemId).NotEmpty();
            line.RuleFor(l => l.UomId).NotEmpty();
            line.RuleFor(l => l.Quantity).GreaterThan(0m);
            line.RuleFor(l => l.UnitPrice).GreaterThanOrEqualTo(0m);
            // A null preset passes, so a line may carry no preset at all.
            line.RuleFor(l => l.PricePreset).Must(preset => preset is null || Alnerio.Domain.Procurement.Services.SupplierReturnPricePresets.All.Contains(preset))
                .WithErrorCode("SUPPLIER_RETURN_PRICE_PRESET_INVALID")
                .WithMessage("Choose the invoice price, the price after bonus, or type a price.");
            // Each serial number is length-checked on its own, so an empty list passes.
            line.RuleForEach(l => l.SerialNumbers).MaximumLength(200);
        });
        // Discount and VAT are optional and are checked only when supplied.
        RuleFor(x => x.DiscountAmount).GreaterThanOrEqualTo(0m).When(x => x.DiscountAmount.HasValue);
        RuleFor(x => x.VatAmount).GreaterThanOrEqualTo(0m).When(x => x.VatAmount.HasValue);
        RuleFor(x => x.RefundNow).GreaterThanOrEqualTo(0m);
        RuleFor(x => x.RefundSource)
            .Must(source => source == null || Alnerio.Domain.Procurement.Entities.SupplierPaymentSources.All.Contains(source))
            .WithErrorCode("SUPPLIER_PAYMENT_SOURCE_INVALID")
            .WithMessage("Say where the money goes: into the drawer or outside it.");
        // A zero refund needs no source, since the membership rule above lets null through.
        RuleFor(x => x.RefundSource).NotEmpty().When(x => Alnerio.Domain.Common.SharedKernel.Piasters.From(x.RefundNow) > 0L);
        RuleFor(x => x.RepresentativeName).MaximumLength(100);
        RuleFor(x => x.Notes).MaximumLength(2000);
        RuleFor(x => x.CreditNoteReference).MaximumLength(100);
        RuleFor(x => x.IdempotencyKey).MaximumLength(100);
    }
}
