using SkiaSharp;
using ZXing;
using ZXing.Common;
using ZXing.OneD;

namespace Alnerio.Printing.Core.Rendering;

/// <summary>1D barcodes as PNG pictures of a given pixel size, optionally with the value under the bars.</summary>
public static class BarcodeImageGenerator
{
    /// <summary>EAN-13 of 12 digits (check digit added) or 13 (check digit verified); throws otherwise.</summary>
    public static byte[] GenerateEAN13(string value, int width, int height, bool showValue)
        => Draw(value, width, height, showValue, (w, h) => new EAN13Writer().encode(value, BarcodeFormat.EAN_13, w, h));

    /// <summary>Code 128 of printable ASCII; throws for characters it cannot encode.</summary>
    public static byte[] GenerateCode128(string value, int width, int height, bool showValue)
        => Draw(value, width, height, showValue, (w, h) => new Code128Writer().encode(value, BarcodeFormat.CODE_128, w, h));

    private static byte[] Draw(string value, int width, int height, bool showValue, Func<int, int, BitMatrix> encode)
    {
        var textHeight = showValue ? Math.Max(10, height / 5) : 0;
        var barHeight = Math.Max(1, height - textHeight);
        var bars = encode(width, 1);

        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            using var black = new SKPaint { Color = SKColors.Black, IsAntialias = false };
            // The matrix may be wider than asked when the code needs more modules; scale it in.
            var scale = (float)width / bars.Width;
            for (var x = 0; x < bars.Width; x++)
            {
                if (bars[x, 0]) canvas.DrawRect(x * scale, 0, MathF.Max(1, scale), barHeight, black);
            }
            if (showValue)
            {
                using var font = new SKFont(SKTypeface.Default, textHeight * 0.85f);
                canvas.DrawText(value, width / 2f, height - textHeight * 0.15f, SKTextAlign.Center, font, black);
            }
        }
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
