using QRCoder;

namespace Alnerio.Printing.Core.Rendering;

public static class QrCodeGenerator
{
    /// <summary>A PNG of <paramref name="value"/> as a QR code, <paramref name="pixelsPerModule"/> pixels per module.</summary>
    public static byte[] Generate(string value, int pixelsPerModule)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(value, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(pixelsPerModule);
    }
}
