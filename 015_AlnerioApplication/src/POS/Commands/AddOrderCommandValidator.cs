using FluentValidation;
using Alnerio.Application.POS.DTOs;

namespace Alnerio.Application.POS.Commands;

/// <summary>
/// Checks only the request's shape; a sticker must be exactly 13 ASCII digits, and the rules never
/// decode it.
/// </summary>
public class AddOrderCommandValidator : AbstractValidator<AddOrderCommand>
{
    public AddOrderCommandValidator()
    {
        // Con un sticker de balanza el Quantity viene vacío: el servidor lo
        // lee del sticker.
        RuleFor(x => x.TicketId).NotEmpty()
            .WithMessage("Ticket ID is required.");
        // A null customization list passes the duplicate check; two entries for the same
        // ProductRecipeId fail it.
        RuleFor(x => x.ProductId).NotEmpty()
            .WithMessage("Product ID is required.");
        // Without a sticker a positive quantity is required; zero or negative fails.
        RuleFor(x => x.Quantity).GreaterThan(0)
            .When(x => x.ScaleBarcode is null)
            .WithMessage("Quantity must be greater than zero.");
        // With a sticker the quantity must be exactly 0, so a client cannot send a weight that
        // competes with the one on the sticker.
        RuleFor(x => x.Quantity)
            .Must(q => q == 0)
            .When(x => x.ScaleBarcode is not null)
            .WithErrorCode("SCALE_BARCODE_WITH_QUANTITY")
            .WithMessage("Send a scale sticker without a quantity: the server reads the quantity from it.");
        // Solo la forma del sticker (13 dígitos).
        RuleFor(x => x.ScaleBarcode)
            .Must(code => code is { Length: 13 } && code.All(char.IsAsciiDigit))
            .When(x => x.ScaleBarcode is not null)
            .WithErrorCode("SCALE_BARCODE_FORMAT")
            .WithMessage("A scale sticker is 13 digits.");

        // Cada ingrediente de la receta admite como máximo una
        // personalización por pedido.
        RuleFor(x => x.RecipeCustomizations)
            .Must(list => list is null || list.Select(c => c.ProductRecipeId).Distinct().Count() == list.Count)
            .WithErrorCode("DUPLICATE_RECIPE_CUSTOMIZATION")
            .WithMessage("Each recipe ingredient may have at most one customization per order.");

        // Each customization must match its action: Substitute needs a target item, Remove must
        // have none, and any other action value always fails.
        RuleForEach(x => x.RecipeCustomizations).ChildRules(c =>
        {
            // Una sustitución tiene que decir con qué InventoryItem reemplaza;
            // una eliminación no lleva target.
            c.RuleFor(r => r)
                .Must(r => (r.Action == Domain.POS.RecipeCustomizationAction.Substitute
                           && r.SubstituteInventoryItemId.HasValue)
                          || (r.Action == Domain.POS.RecipeCustomizationAction.Remove
                              && !r.SubstituteInventoryItemId.HasValue))
                .WithErrorCode("INVALID_RECIPE_CUSTOMIZATION_PAYLOAD")
                .WithMessage("Substitute action requires SubstituteInventoryItemId; Remove must not include one.");
        });
    }
}
