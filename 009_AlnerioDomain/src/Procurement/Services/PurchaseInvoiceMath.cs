/*
 * Computes purchase invoice money figures: a line's net after its discount, the unit cost spread
 * over paid and bonus units, and the invoice net total. Each step validates its inputs with coded
 * DomainExceptions and rounds half away from zero. Money is rounded to 2 decimals and unit cost to
 * 4.
 */
using Alnerio.Domain.Common;

namespace Alnerio.Domain.Procurement.Services;

// Money arithmetic of a purchase invoice, to the piaster.
public static class PurchaseInvoiceMath
{
    /// <summary>
    /// Half away from zero, unlike the default banker's rounding: 2.345 becomes 2.35 and -2.345
    /// becomes -2.35.
    /// </summary>
    public static decimal RoundMoney(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// quantity × unit price, less the line's own discount, to the piaster.
    /// </summary>
    public static decimal LineNet(decimal quantity, decimal unitPrice, decimal lineDiscount)
    {
        if (quantity <= 0m)
        {
            throw new DomainException("PURCHASE_INVOICE_LINE_QUANTITY_INVALID", "A line's quantity must be positive.");
        }
        if (unitPrice < 0m)
        {
            throw new DomainException("PURCHASE_INVOICE_LINE_PRICE_INVALID", "A line's unit price cannot be negative.");
        }
        // Gross is rounded before the discount bound is checked. For example, 3 × 1.005 = 3.015
        // becomes 3.02, so any discount from 0 to 3.02 is accepted.
        var gross = RoundMoney(quantity * unitPrice);
        if (lineDiscount < 0m || lineDiscount > gross)
        {
            throw new DomainException(
                "PURCHASE_INVOICE_LINE_DISCOUNT_INVALID",
                $"A line discount must be between 0 and the line's total ({gross}).") { Details = new { gross } };
        }
        return RoundMoney(gross - lineDiscount);
    }

    /// <summary>
    /// The unit cost paid for what was actually received (quantity + bonus). 4 decimals.
    /// </summary>
    public static decimal UnitCost(decimal lineNet, decimal quantity, decimal bonusQuantity)
    {
        if (bonusQuantity < 0m)
        {
            throw new DomainException("PURCHASE_INVOICE_LINE_BONUS_INVALID", "A bonus quantity cannot be negative.");
        }
        if (quantity <= 0m)
        {
            throw new DomainException("PURCHASE_INVOICE_LINE_QUANTITY_INVALID", "A line's quantity must be positive.");
        }
        // Bonus units lower the unit cost. For example, a line net of 100 over 10 paid and 2 bonus
        // units gives 100 / 12 = 8.3333.
        return Math.Round(lineNet / (quantity + bonusQuantity), 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>Subtotal − the invoice's own discount + VAT, to the piaster.</summary>
    public static decimal NetTotal(decimal subtotal, decimal invoiceDiscount, decimal vatAmount)
    {
        // The discount is checked unrounded against the subtotal, then rounded below. For example,
        // subtotal 100, discount 10 and VAT 14 give 104.
        if (invoiceDiscount < 0m || invoiceDiscount > subtotal)
        {
            throw new DomainException(
                "PURCHASE_INVOICE_DISCOUNT_INVALID",
                $"The invoice discount must be between 0 and the lines' total ({subtotal}).") { Details = new { subtotal } };
        }
        if (vatAmount < 0m)
        {
            throw new DomainException("PURCHASE_INVOICE_VAT_INVALID", "The VAT amount cannot be negative.");
        }

        return RoundMoney(subtotal - RoundMoney(invoiceDiscount) + RoundMoney(vatAmount));
    }
}
