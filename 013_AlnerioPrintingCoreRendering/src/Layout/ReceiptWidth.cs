namespace Alnerio.Printing.Core.Layout;

/// <summary>
/// The width a receipt is laid out at: the template's designed width, clamped to the printer's
/// paper when it is wider; the printer's width when the template designs none.
/// </summary>
public sealed record ReceiptWidth(int WidthMm, int Dots, int? TemplateWidthMm, int PrinterWidthMm, bool Clamped)
{
    /// <summary>Used when neither the template nor the printer gives a width.</summary>
    public const int DefaultWidthMm = 80;

    public static ReceiptWidth Resolve(float? designedMm, int printerMm)
    {
        int? template = designedMm is { } d && float.IsFinite(d) && d > 0 ? (int)MathF.Round(d) : null;
        var clamped = template is { } t && printerMm > 0 && t > printerMm;
        var width = clamped ? printerMm : template ?? (printerMm > 0 ? printerMm : DefaultWidthMm);
        return new ReceiptWidth(width, PaperSizes.DotsFor(width, PaperSizes.ThermalDpi), template, printerMm, clamped);
    }
}

public static class PaperSizes
{
    /// <summary>The resolution of thermal receipt printers.</summary>
    public const int ThermalDpi = 203;

    /// <summary>Dots across <paramref name="mm"/> millimetres at <paramref name="dpi"/>.</summary>
    public static int DotsFor(int mm, int dpi) => (int)Math.Round(mm * dpi / 25.4, MidpointRounding.AwayFromZero);
}
