using System.Text.Json;
using Alnerio.Printing.Core.Models;

namespace Alnerio.Printing.Core.Rendering;

/// <summary>A QR block whose size is outside what the paper allows, with the allowed range (points).</summary>
public sealed record QrSizeViolation(string BlockId, float Size, int Min, int Max);

/// <summary>Checks on template content before it is saved.</summary>
public static class TemplateContentRules
{
    /// <summary>The smallest QR code that still scans from a thermal print (points).</summary>
    public const int MinQrSize = 40;

    /// <summary>
    /// The first QR block whose configured size is below <see cref="MinQrSize"/> or wider than the
    /// printable width at the width the template prints on <paramref name="paperWidthMm"/> paper;
    /// null when every QR block fits (or the content is not a block template).
    /// </summary>
    public static QrSizeViolation? FindQrSizeViolation(string content, int paperWidthMm)
    {
        TemplateContent? template;
        try
        {
            template = JsonSerializer.Deserialize<TemplateContent>(content, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException)
        {
            return null;
        }
        if (template is null) return null;

        var page = template.Page ?? new TemplatePage();
        page.WidthMm = ReceiptRenderer.ResolveWidth(content, paperWidthMm).WidthMm;
        var max = (int)MathF.Floor(ReceiptRenderer.ContentWidthPt(page));

        foreach (var block in template.Blocks.Where(b => b.Type == "qr_code"))
        {
            if (block.Config is not { ValueKind: JsonValueKind.Object } config
                || !config.TryGetProperty("size", out var sizeValue) || sizeValue.ValueKind != JsonValueKind.Number)
                continue;
            var size = (float)sizeValue.GetDouble();
            if (size < MinQrSize || size > max) return new QrSizeViolation(block.Id, size, MinQrSize, max);
        }
        return null;
    }
}
