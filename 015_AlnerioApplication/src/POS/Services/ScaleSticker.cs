using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Catalog;
using Alnerio.Domain.Catalog.Aggregates;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.POS.Services;

/// <summary>
/// A scanned scale sticker as a line's <c>Quantity</c>. A weight or count sticker already carries
/// the quantity and is read straight through. A price sticker carries money instead, which is
/// divided by the product's unit price; an unpriced product refuses the read. The layouts are the
/// tenant's active <c>ScaleBarcodeRules</c>, fetched fresh per scan.
/// </summary>
public static class ScaleSticker
{
    /// <summary>
    /// Parses a scanned sticker into a validated, product-unit quantity — throws
    /// <c>DomainException</c> with the code the handler should answer.
    /// </summary>
    public static async Task<decimal> QuantityAsync(
        ITenantDbContext db, Product product, string sticker, CancellationToken ct)
    {
        var rules = await db.ScaleBarcodeRules.AsNoTracking()
            .Where(r => r.TenantId == product.TenantId && r.IsActive)
            .ToListAsync(ct);

        // checkFailed only matters when no reading comes back; it separates a misread sticker from
        // a barcode no layout matches.
        var reading = ScaleBarcode.TryParse(sticker, rules, out var checkFailed);
        if (reading is null)
        {
            // A check failure is a bad scan, not a foreign barcode.
            throw checkFailed
                ? new DomainException("SCALE_BARCODE_CHECK_DIGIT", "The scale sticker's check digit is wrong; scan it again.")
                : new DomainException("SCALE_BARCODE_UNREADABLE", "No scale layout reads this barcode.");
        }

        // A product without a scale code never accepts a sticker, even one whose code happens to
        // parse.
        if (product.ScaleCode is null || product.ScaleCode != reading.ScaleCode)
        {
            throw new DomainException("SCALE_BARCODE_PRODUCT_MISMATCH",
                $"The sticker names scale code {reading.ScaleCode}, not this product's.")
            {
                Details = new { expected = product.ScaleCode },
            };
        }

        // Measured units take weight or price stickers; piece units take only count stickers.
        // Every other pairing throws its own code so the handler can name the mismatch.
        var measured = SaleUnits.IsMeasured(product.UnitCode);
        // Price example: a sticker worth 37.50 on a product at 25.00 per unit gives 1.500;
        // rounding to three places happens before validation.
        var quantity = reading.Rule.ValueKind switch
        {
            ScaleValueKind.Weight when measured => reading.Value,
            ScaleValueKind.Weight => throw new DomainException("SCALE_BARCODE_WEIGHT_ON_PIECE",
                "This is a weight sticker for a product sold by the piece."),

            ScaleValueKind.Count when !measured => reading.Value,
            ScaleValueKind.Count => throw new DomainException("SCALE_BARCODE_COUNT_ON_MEASURE",
                "This is a count sticker for a product sold by weight or length."),

            ScaleValueKind.Price when measured && product.Price > 0m
                // Dividing the sticker's amount by the unit price yields the weight.
                => Math.Round(reading.Value / product.Price, 3, MidpointRounding.AwayFromZero),
            ScaleValueKind.Price when measured => throw new DomainException("SCALE_BARCODE_PRICE_UNPRICED",
                "A price sticker needs the product's price per unit to work out the weight."),
            _ => throw new DomainException("SCALE_BARCODE_PRICE_ON_PIECE",
                "A price sticker is for a product sold by weight or length."),
        };

        // Straight-through weight and count values are checked here too, so a sticker cannot
        // bypass the unit's decimal and range limits.
        QuantityRules.Validate(quantity, product.UnitCode, SaleUnits.MaxDecimalsOf(product.UnitCode));
        return quantity;
    }
}
