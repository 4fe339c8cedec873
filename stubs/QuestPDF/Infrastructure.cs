// Stand-in for the QuestPDF library (QuestPDF.Infrastructure): the container, document and style
// types Alnerio.Printing.Core uses. Written for this repository; layout and rasterising are done by
// the elements in Elements.cs and TextLayout.cs with SkiaSharp + HarfBuzz.
namespace QuestPDF.Infrastructure;

/// <summary>A slot that holds one element; the fluent methods fill it.</summary>
public interface IContainer
{
}

/// <summary>What <c>Document.Create</c> hands its composer: pages are added to it.</summary>
public interface IDocumentContainer
{
}

public enum ImageFormat
{
    Jpeg,
    Png,
    Webp,
}

public sealed class ImageGenerationSettings
{
    public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;

    /// <summary>Dots per inch of the raster; 72 gives one pixel per point.</summary>
    public int RasterDpi { get; set; } = 288;
}

/// <summary>A text style; unset members are taken from the style it is laid over.</summary>
public sealed record TextStyle
{
    public static TextStyle Default { get; } = new();

    internal string[]? Families { get; init; }
    internal float? Size { get; init; }
    internal float? LineHeightFactor { get; init; }
    internal float? LetterSpacingEm { get; init; }
    internal bool? IsBold { get; init; }
    internal string? Color { get; init; }

    /// <summary>This style with the members <paramref name="over"/> sets replaced.</summary>
    internal TextStyle Overlay(TextStyle over) => new()
    {
        Families = over.Families ?? Families,
        Size = over.Size ?? Size,
        LineHeightFactor = over.LineHeightFactor ?? LineHeightFactor,
        LetterSpacingEm = over.LetterSpacingEm ?? LetterSpacingEm,
        IsBold = over.IsBold ?? IsBold,
        Color = over.Color ?? Color,
    };
}
