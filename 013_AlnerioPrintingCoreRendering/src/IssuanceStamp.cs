using System.Globalization;
using Alnerio.Printing.Core.Models;

namespace Alnerio.Printing.Core.Rendering;

/// <summary>The stamp an issued piece carries, from its issuance block.</summary>
public static class IssuanceStamp
{
    /// <summary>
    /// The stamp's lines for the issuance's kind, with what the piece refers to; null for an
    /// original receipt (which carries no stamp).
    /// </summary>
    public static string? Text(TicketIssuanceData issuance)
    {
        var lines = new List<string>();
        var title = issuance.Kind switch
        {
            "Correction" => $"** فاتورة معدلة (مراجعة {issuance.Revision}) - CORRECTION **",
            "Copy" => "** نسخة - COPY **",
            "PreBill" => "** حساب مبدئي — غير مدفوع - PRE-BILL **",
            "Voided" => "** ملغاة - VOIDED **",
            "Return" => "** مرتجع - RETURN **",
            "Refund" => "** استرداد - REFUND **",
            _ => null,
        };
        if (title is not null) lines.Add(title);
        if (issuance.Reconstructed) lines.Add("(أعيد إنشاؤها - RECONSTRUCTED)");
        if (!string.IsNullOrWhiteSpace(issuance.SplitFromNumber)) lines.Add($"مقسومة من #{issuance.SplitFromNumber}");
        if (title is null) return lines.Count == 0 ? null : string.Join("\n", lines);

        if (issuance.Kind is "Return" or "Refund" or "Copy" && !string.IsNullOrWhiteSpace(issuance.ReferenceNumber))
            lines.Add($"مرجع: #{issuance.ReferenceNumber}");
        if (!string.IsNullOrWhiteSpace(issuance.ReturnNumber)) lines.Add($"رقم المرتجع: {issuance.ReturnNumber}");
        if (issuance.RefundAmount is { } refund)
            lines.Add($"المبلغ المسترد: {refund.ToString("N2", CultureInfo.InvariantCulture)}");
        if (!string.IsNullOrWhiteSpace(issuance.Reason)) lines.Add(issuance.Reason);
        return string.Join("\n", lines);
    }
}
