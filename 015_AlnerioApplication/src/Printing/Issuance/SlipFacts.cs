using System.Text.Json;
using System.Text.Json.Nodes;
using Alnerio.Application.Common.Exceptions;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Common;
using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.Entities;
using Alnerio.Domain.POS.Enums;
using Alnerio.Domain.Procurement.Entities;
using Alnerio.Domain.Settings.Entities;
using Microsoft.EntityFrameworkCore;

namespace Alnerio.Application.Printing.Issuance;

/// <summary>
/// Substitutes the parts of an unposted preview frame that do not exist yet. A refund is not
/// on the ticket at all, so its lines, payments and band figures come from the CustomerReturn
/// and the Payment rows. Mutates nothing: every query is read-only.
/// </summary>
public static class SlipFacts
{
    public static async Task<(IssuanceBlock Block, string Payload)> ApplyAsync(
        ITenantDbContext db, IssuanceRequest request, Ticket ticket,
        IssuanceBlock block, string payload, CancellationToken ct)
    {
        if (request.Intent == IssuanceIntent.ReturnSlip && request.ReturnId is { } returnId)
        {
            var r = await db.CustomerReturns.AsNoTracking()
                    .Where(x => x.Id == returnId)
                    .Select(x => new { x.OrderLineId, x.QuantityReturned,
                        x.RefundAmount, x.RefundMethod, x.ReasonCode, x.ProcessedAt })
                    .FirstOrDefaultAsync(ct)
                ?? throw new NotFoundException(nameof(CustomerReturn), returnId);

            var json = JsonNode.Parse(payload)!.AsObject();

            // Slice the ticket down to the returned line only.
            var index = ticket.OrderLines.ToList().FindIndex(l => l.Id == r.OrderLineId);
            var lines = new JsonArray();
            var lineTotal = r.RefundAmount ?? 0m;
            if (index >= 0
                && json["orderLines"] is JsonArray all && index < all.Count)
            {
                // The line is cloned because a node already attached to the payload cannot be
                // added to the new array.
                var line = all[index]!.DeepClone().AsObject();
                line["quantity"] = r.QuantityReturned;
                // A stored refund amount wins; otherwise the figure is unit price times returned
                // quantity, e.g. 12.345 x 2 = 24.69 after rounding half away from zero to two
                // places.
                if (!r.RefundAmount.HasValue)
                    lineTotal = Math.Round(
                        (line["unitPrice"]?.GetValue<decimal>() ?? 0m) * r.QuantityReturned, 2,
                        MidpointRounding.AwayFromZero);
                line["totalPrice"] = lineTotal;
                lines.Add(line);
            }

            json["orderLines"] = lines;
            json["calculations"] = new JsonArray();     // no calculation rows

            // The refund method on the CustomerReturn is free text; a guid there resolves to
            // the tender it names, which is what the refund slip's payment band shows.
            string? methodName = r.RefundMethod, payType = r.RefundMethod;
            // An unknown guid yields no method name, so the payment band is left empty rather than
            // showing the raw guid.
            if (Guid.TryParse(r.RefundMethod, out var methodId))
            {
                var method = await db.PaymentMethods.AsNoTracking()
                    .Where(m => m.Id == methodId)
                    .Select(m => new { m.Name, m.NameAr, m.TenderType })
                    .FirstOrDefaultAsync(ct);
                // The Arabic name is preferred and the plain name is the fallback when it is
                // blank.
                methodName = method is null
                    ? null
                    : string.IsNullOrWhiteSpace(method.NameAr) ? method.Name : method.NameAr;
                payType = method?.TenderType.ToString();
            }

            // No payment row is shown for a zero or negative refund or an unnamed tender, while
            // the totals still carry the figure.
            json["payments"] = string.IsNullOrEmpty(methodName) || lineTotal <= 0m
                ? new JsonArray()
                : new JsonArray(new JsonObject
                {
                    ["paymentMethodName"] = methodName,
                    ["amount"] = lineTotal,
                    ["changeAmount"] = 0m,
                    ["paymentType"] = payType,
                    ["paidAt"] = r.ProcessedAt,
                });

            // The refund is the document's body, not a sale being totalled, so every total line
            // carries the refund figure rather than a sale sum of zero.
            json["subtotal"] = lineTotal;
            json["totalTax"] = 0m;
            json["totalDiscount"] = 0m;
            json["grandTotal"] = lineTotal;
            json["totalPaid"] = lineTotal;
            json["remainingBalance"] = 0m;
            json["changeAmount"] = 0m;

            // The returned block and payload are new values; the caller's block is not changed by
            // the with expression.
            return (block with
                    {
                        ReturnedAt = r.ProcessedAt,
                        RefundAmount = lineTotal,
                        Reason = ReturnReasonLine(r.ReasonCode),
                    },
                    json.ToJsonString());
        }

        // A refund slip keeps the ticket's lines and totals and replaces only the payment band;
        // the anchor must belong to this ticket, or NotFoundException is thrown.
        if (request.Intent == IssuanceIntent.RefundSlip && request.PaymentId is { } paymentId)
        {
            var anchor = await db.Payments.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == paymentId && p.TicketId == ticket.Id, ct)
                ?? throw new NotFoundException(nameof(Payment), paymentId);

            // A split tender logs one row per method, all carrying one idempotency key.
            // Show the whole group the refund actually disposed.
            var rows = anchor.IdempotencyKey is { } key
                ? await db.Payments.AsNoTracking()
                    .Where(p => p.TicketId == ticket.Id
                             && p.IdempotencyKey != null
                             && (p.IdempotencyKey == key || p.IdempotencyKey.StartsWith(key + "#")))
                    .OrderBy(p => p.PaidAt)
                    .ToListAsync(ct)
                : [anchor];

            // Refund rows may be stored negative; absolute values make the slip show positive
            // figures, e.g. rows of -30 and -20 total 50.
            decimal total = rows.Sum(p => Math.Abs(p.Amount));

            var json = JsonNode.Parse(payload)!.AsObject();
            json["payments"] = new JsonArray(rows.Select(p => (JsonNode)new JsonObject
            {
                ["paymentMethodName"] = p.PaymentMethodName,
                ["amount"] = Math.Abs(p.Amount),
                ["changeAmount"] = 0m,
                ["paymentType"] = p.PaymentType,
                ["paidAt"] = p.PaidAt,
            }).ToArray());
            json["totalPaid"] = total;
            json["changeAmount"] = 0m;

            return (block with { RefundAmount = total, Reason = anchor.Reason }, json.ToJsonString());
        }

        // Any other intent, or a slip intent without its id, passes the frame through unchanged.
        return (block, payload);
    }

    /// <summary>
    /// Code -> "السبب / Reason: Arabic / English". An unknown code is shown as it stands;
    /// null only for a blank code.
    /// </summary>
    public static string? ReturnReasonLine(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        (string Ar, string En)? reason = code switch
        {
            "Defective" => ("معيب", "Defective"),
            "WrongItem" => ("صنف خاطئ", "Wrong item"),
            "CustomerRequest" => ("طلب العميل", "Customer request"),
            "Expired" => ("منتهي الصلاحية", "Expired"),
            "Damaged" => ("تالف", "Damaged"),
            "Other" => ("أخرى", "Other"),
            _ => null,
        };
        // Unknown codes appear verbatim without an English half, e.g. "السبب / Reason: Lost".
        return reason is null ? $"السبب / Reason: {code}" : $"السبب / Reason: {reason.Value.Ar} / {reason.Value.En}";
    }
}
