using Alnerio.Domain.Common;
using Alnerio.Domain.Common.SharedKernel;

namespace Alnerio.Domain.Procurement.Services;

// The price bases a supplier return line can be credited at.
public static class SupplierReturnPricePresets
{
    /// <summary>
    /// String values are matched exactly by PresetNet, so their spelling is part of the contract.
    /// </summary>
    public const string AfterBonus = "AfterBonus";
    public const string Invoice = "Invoice";

    public static readonly string[] All = [AfterBonus, Invoice];
}

public static class SupplierReturnMath
{
    public const int BaseDecimals = 4;

    public static decimal RoundMoney(decimal value) => PurchaseInvoiceMath.RoundMoney(value);
    public static decimal RoundBase(decimal value) => Math.Round(value, BaseDecimals, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A return line's quantity in the stocking (base) unit. Rejects a quantity with more
    /// than 4 decimals, and a conversion that does not come out exact to 4 decimals.
    /// </summary>
    public static decimal BaseQuantity(decimal quantity, decimal unitFactor, decimal baseFactor)
    {
        if (quantity <= 0m)
        {
            throw new DomainException("SUPPLIER_RETURN_LINE_QUANTITY_INVALID", "A return line's quantity must be positive.");
        }
        if (baseFactor == 0m)
        {
            throw new InvalidOperationException("Base UOM conversion factor cannot be zero.");
        }
        // Example: 1.23456 is rejected, 1.2345 passes.
        if (RoundBase(quantity) != quantity)
        {
            throw new DomainException("QUANTITY_PRECISION", $"{quantity} has more than 4 decimals. Enter at most 4 decimals.") { Details = new { quantity } };
        }
        // Example: 3 of a factor-1 unit against base factor 12 gives 0.25 base, which is exact; 1
        // against 3 gives 0.3333…, which is rejected.
        var converted = quantity * unitFactor / baseFactor;
        var rounded = RoundBase(converted);
        if (rounded != converted)
        {
            throw new DomainException("QUANTITY_PRECISION", $"{quantity} in this unit is not a whole number of base units to 4 decimals. Use the base unit.") { Details = new { quantity } };
        }
        return rounded;
    }

    /// <summary>
    /// How much of a received line is open for return, in the stocking unit: the snapshot
    /// when one exists, else the line's quantity + bonus converted to the base unit.
    /// </summary>
    public static decimal ReceivedBase(
        decimal? snapshot, decimal quantity, decimal bonus, decimal unitFactor, decimal baseFactor)
        => RoundBase(snapshot ?? (quantity + bonus) * unitFactor / baseFactor);

    /// <summary>
    /// What is left openable on a received line, never below zero.
    /// </summary>
    public static decimal RemainingBase(decimal received, decimal returnedBefore)
        => Math.Max(0m, RoundBase(received - returnedBefore));

    /// <summary>
    /// The paid portion of a received line: its quantity's pro-rate share of what was
    /// actually received (quantity + bonus); a line with nothing received paid nothing.
    /// </summary>
    public static decimal PaidBase(decimal receivedBase, decimal quantity, decimal bonus)
        => quantity + bonus <= 0m ? 0m : RoundBase(receivedBase * quantity / (quantity + bonus));

    /// <summary>Net of a return line: quantity × the price it will be credited at.</summary>
    public static decimal LineNet(decimal quantity, decimal unitPrice)
    {
        if (quantity <= 0m)
        {
            throw new DomainException("SUPPLIER_RETURN_LINE_QUANTITY_INVALID", "A return line's quantity must be positive.");
        }
        if (unitPrice < 0m)
        {
            throw new DomainException("SUPPLIER_RETURN_LINE_PRICE_INVALID", "A return line's price cannot be negative.");
        }
        return RoundMoney(quantity * unitPrice);
    }

    /// <summary>Net of a return line under a per-line price basis, capped at what is left of the invoice line's net.</summary>
    public static decimal PresetNet(
        string preset, decimal invoiceLineNet, decimal receivedBase, decimal paidBase, decimal returnedBaseBefore, decimal returnedNetBefore, decimal returnBase, bool earlierBySamePreset)
    {
        if (!SupplierReturnPricePresets.All.Contains(preset))
        {
            throw new DomainException("SUPPLIER_RETURN_PRICE_PRESET_INVALID", $"'{preset}' is not a return price.");
        }

        // Both caps are floored at zero, so an over-returned line yields 0 rather than a negative
        // net.
        var remaining = RemainingBase(receivedBase, returnedBaseBefore);
        var remainingNet = Math.Max(0m, RoundMoney(invoiceLineNet - returnedNetBefore));
        // Once the same preset has been used before and this return clears the rest, it takes the
        // exact net left, so rounding leaves no stray piasters.
        if (earlierBySamePreset && returnBase >= remaining)   // the bar ends at the received quantity
        {
            return remainingNet;
        }

        return Math.Min(
            RoundMoney(preset switch
            {
                SupplierReturnPricePresets.AfterBonus => receivedBase == 0m ? 0m : returnBase * invoiceLineNet / receivedBase,
                _ => paidBase == 0m ? 0m : Math.Min(returnBase, Math.Max(0m, paidBase - returnedBaseBefore)) * invoiceLineNet / paidBase,
            }),
            remainingNet);
    }

    /// <summary>
    /// The per-unit price a return line credits at — net ÷ quantity, 4 decimals; 0 when
    /// there is no quantity.
    /// </summary>
    public static decimal UnitPriceOf(decimal net, decimal quantity)
        => quantity <= 0m ? 0m : Math.Round(net / quantity, BaseDecimals, MidpointRounding.AwayFromZero);

    /// <summary>
    /// This return's proportional share of the invoice's own discount, by its
    /// lines — capped at what the invoice allowed that has not already been taken
    /// back.
    /// </summary>
    public static decimal DiscountShare(decimal invoiceDiscount, decimal invoiceSubtotal, decimal returnedNetNow, decimal returnedDiscountBefore, bool isFinal)
        => Share(invoiceDiscount, invoiceSubtotal, returnedNetNow, returnedDiscountBefore, isFinal);

    /// <summary>
    /// This return's share of the invoice's VAT: pro-rated on the taxable basis
    /// (the invoice's lines less its own discount), capped at the un-taken
    /// remainder.
    /// </summary>
    public static decimal VatShare(decimal invoiceVat, decimal invoiceSubtotal, decimal invoiceDiscount, decimal returnedNetNow, decimal discountShareNow, decimal returnedVatBefore, bool isFinal)
        => Share(invoiceVat, invoiceSubtotal - invoiceDiscount, returnedNetNow - discountShareNow, returnedVatBefore, isFinal);

    private static decimal Share(decimal amount, decimal basis, decimal part, decimal takenBefore, bool isFinal)
    {
        // Example: amount 10.00, taken before 6.67 gives remaining 3.33.
        var remaining = Math.Max(0m, RoundMoney(amount - takenBefore));
        if (isFinal)
        {
            // The final return takes the exact remainder, so the rounded shares across all returns
            // add up to the invoice amount.
            return remaining;   // the final return takes whatever is left
        }

        // Example: VAT 14 on basis 100 with part 33 gives 4.62, capped at the remainder.
        return basis <= 0m || part <= 0m ? 0m : Math.Min(RoundMoney(amount * part / basis), remaining);
    }

    /// <summary>
    /// Net total of a return: lines total − discount + VAT, to the piaster. A discount may
    /// never push the total below zero.
    /// </summary>
    public static decimal NetTotal(decimal subtotal, decimal discountAmount, decimal vatAmount)
    {
        // Rounded before validation, unlike PurchaseInvoiceMath.NetTotal, which checks the raw
        // discount.
        var discount = RoundMoney(discountAmount);
        var vat = RoundMoney(vatAmount);
        if (discount < 0m || discount > subtotal)
        {
            throw new DomainException("SUPPLIER_RETURN_DISCOUNT_INVALID", $"The return's discount must be between 0 and its lines' total ({subtotal}).") { Details = new { subtotal } };
        }

        if (vat < 0m)
        {
            throw new DomainException("SUPPLIER_RETURN_VAT_INVALID", "The return's VAT cannot be negative.");
        }

        return RoundMoney(subtotal - discount + vat);
    }

    /// <summary>
    /// A return's refund, in piasters: never negative, never more than the return's credit.
    /// The refusal names the credit.
    /// </summary>
    public static long RefundPiasters(decimal refundNow, decimal netTotal)
    {
        // Compared in whole piasters, so sub-piaster differences cannot trip the limit.
        var amount = Piasters.From(refundNow);
        if (amount < 0L)
        {
            throw new DomainException("SUPPLIER_REFUND_INVALID", "The refund cannot be negative.");
        }

        if (amount > Piasters.From(netTotal))
        {
            throw new DomainException("SUPPLIER_REFUND_EXCEEDS_RETURN", $"The refund cannot be more than the return's credit ({netTotal}).") { Details = new { netTotal } };
        }

        return amount;
    }
}
