/*
 * Builds a fixed demo receipt and stamps one document kind onto it for preview. Build fills a
 * fresh TicketPrintData from the caller's branding and cashier name plus hard-coded totals, lines,
 * payment, tax row, table link and customer block. WithIssuance then changes that same object in
 * place, setting the copy, pre-bill or void flags and an issuance record derived from the kind
 * string. A second WithIssuance call on one object replaces the flags, but totals already zeroed
 * by a void stay zero.
 */
using System.Runtime.InteropServices;
using Alnerio.Application.Printing.Issuance;
using Alnerio.Printing.Core.Models;

namespace Alnerio.Application.Printing.Services;

/// <summary>Fixed invoice — used only by the demo; the logo lives in branding.</summary>
public static class ReceiptSample
{
    /// <summary>
    /// Every built sample carries this same TicketId.
    /// </summary>
    public static readonly Guid SampleTicketId = Guid.Parse("00000000-0000-4000-8000-000000000042");

    /// <summary>
    /// Each call returns a new object, so a caller can change it without touching another sample.
    /// </summary>
    public static TicketPrintData Build(ReceiptBranding branding, string cashierName)
    {
        // Read once, so CreatedAt and the payment's PaidAt carry an identical timestamp.
        var now = DateTime.UtcNow;
        // Totals agree: Subtotal 150 plus TotalTax 21 gives GrandTotal 171, and TotalPaid matches
        // it, so RemainingBalance is zero.
        var sample = new TicketPrintData
        {
            TicketNumber = 42,
            TicketId = SampleTicketId,
            DisplayNumber = "42",
            State = "Closed",
            Subtotal = 150.00m,
            TotalTax = 21.00m,
            TotalDiscount = 0,
            GrandTotal = 171.00m,
            TotalPaid = 171.00m,
            ChangeAmount = 29.00m,
            RemainingBalance = 0,
            Currency = "EGP",
            CreatedAt = now.ToString("o"),
            BusinessName = branding.BusinessName,
            BranchName = branding.BranchName,
            BranchAddress = branding.BranchAddress,
            BranchPhone = branding.BranchPhone,
            TaxId = branding.TaxId,
            ReceiptFooter = branding.ReceiptFooter,
            LogoUrl = branding.LogoUrl,
            CashierName = cashierName,
            DepartmentNameAr = "توصيل",
            DepartmentNameEn = "Delivery",
            // Customer block (delivery profile): Arabic proves RTL flow end to end.
            CustomerName = "محمد علي",
            DeliveryAddress = "١٢ شارع النصر، مدينة نصر",
        };

        // Line totals sum to Subtotal, 45 + 45 + 35 + 25 = 150, and the weighed line's 35 is 0.25
        // × 140.
        sample.OrderLines =
        [
            new() { ProductNameAr = "كابتشينو", ProductNameEn = "Cappuccino", Quantity = 1, UnitPrice = 45, TotalPrice = 45, Modifiers = [] },
            new()
            {
                ProductNameAr = "بلياردو", ProductNameEn = "Billiards", Quantity = 1, UnitPrice = 45, TotalPrice = 45,
                Modifiers = [], Notes = "18:00-18:45", TimedMinutes = 45,
            },
            new() { ProductNameAr = "جبنة رومي", ProductNameEn = "Roumy cheese", Quantity = 0.25m, UnitCode = "KGM", UnitPrice = 140, TotalPrice = 35, Modifiers = [] },
            new()
            {
                ProductNameAr = "عصير برتقال", ProductNameEn = "Orange Juice", Quantity = 1, UnitPrice = 25, TotalPrice = 25,
                Modifiers = [new() { NameAr = "كبير", NameEn = "Large", PriceAdjustment = 0 }],
                Batches = [new() { BatchNumber = "LOT-2026-07", ExpiryDate = new DateTime(2027, 7, 31) }],
            },
        ];

        // The single cash payment's Amount equals GrandTotal, and its ChangeAmount repeats the
        // ticket's 29.
        sample.Payments = [new() { PaymentMethodName = "نقدي", Amount = 171, ChangeAmount = 29, PaymentType = "Cash", PaidAt = now.ToString("o") }];
        // Amount 21 equals TotalTax, which is 14% of the 150 subtotal.
        sample.Calculations = [new() { NameAr = "ضريبة القيمة المضافة 14%", NameEn = "VAT 14%", Amount = 21, IsTax = true, SortOrder = 0 }];
        sample.EntityLinks = [new() { EntityTypeName = "طاولة", EntityName = "طاولة 5" }];
        sample.Tags = [];
        return sample;
    }

    /// <summary>Stamp a document kind onto the demo invoice for the preview — a demo only ever
    /// wears ONE kind at a time, never two together.</summary>
    public static TicketPrintData WithIssuance(TicketPrintData sample, string kind)
    {
        // IssuedAt and the 30-minute offsets below use this timestamp, while ReturnedAt reads the
        // clock again.
        var now = DateTime.UtcNow;
        // Each flag compares against the one kind string, so at most one is set, and Correction,
        // Return and Refund set none.
        sample.IsCopy = kind == "Copy";
        sample.IsPreBill = kind == "PreBill";
        sample.IsVoided = kind == "Voided";

        // Only the totals and each line's TotalPrice are cleared, and quantities, unit prices,
        // payments and TotalPaid keep their built values.
        if (sample.IsVoided)
        {
            // A void terminates the bill — lines and totals are zeroed.
            sample.Subtotal = 0;
            sample.TotalTax = 0;
            sample.TotalDiscount = 0;
            sample.GrandTotal = 0;
            foreach (var line in sample.OrderLines)
            {
                line.TotalPrice = 0;
            }
        }

        // A Correction gets Revision 2 and a ReplacesIssuedAt 30 minutes earlier. Copy, Return and
        // Refund point back 30 minutes through CopyOfIssuedAt, and Return and Refund carry a
        // RefundAmount of 20.
        sample.Issuance = new TicketIssuanceData
        {
            Kind = kind,
            Revision = kind == "Correction" ? 2 : 1,
            IssuedAt = now,
            TimeZone = "Africa/Cairo",
            ReplacesIssuedAt = kind == "Correction" ? now.AddMinutes(-30) : null,
            CopyOfIssuedAt = kind is "Copy" or "Return" or "Refund"
                ? now.AddMinutes(-30)
                : null,
            ReferenceNumber = sample.DisplayNumber,
            RefundAmount = kind is "Refund" or "Return" ? 20 : null,
            // SlipFacts — the same reason line the real path computes.
            ReturnedAt = kind == "Return" ? DateTime.UtcNow : null,
            Reason = kind == "Return" ? SlipFacts.ReturnReasonLine("Defective") : null,
        };
        // The instance passed in comes back changed in place, not copied.
        return sample;
    }
}
