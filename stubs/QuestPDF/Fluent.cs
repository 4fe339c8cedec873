// Stand-in for QuestPDF.Fluent: Document.Create / GenerateImages, the page, column, row and text
// descriptors, and the container extension methods Alnerio.Printing.Core calls. Pages are
// continuous (one image per page, as tall as its content).
using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly DocumentContainer _container;

    private Document(DocumentContainer container)
    {
        _container = container;
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var container = new DocumentContainer();
        handler(container);
        return new Document(container);
    }

    /// <summary>One encoded image per page, at <see cref="ImageGenerationSettings.RasterDpi"/>.</summary>
    public IEnumerable<byte[]> GenerateImages(ImageGenerationSettings settings)
        => _container.Pages.Select(page => page.Render(settings)).ToList();
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public List<PageDescriptor> Pages { get; } = [];
}

public static class DocumentContainerExtensions
{
    public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)document).Pages.Add(page);
    }
}

public sealed class PageDescriptor
{
    private float _width;
    private float _top, _bottom, _left, _right;
    private bool _rightToLeft;
    private TextStyle _textStyle = TextStyle.Default;
    private readonly ContainerElement _content = new();

    public void ContinuousSize(float width) => _width = width;

    public void MarginTop(float value) => _top = value;
    public void MarginBottom(float value) => _bottom = value;
    public void MarginLeft(float value) => _left = value;
    public void MarginRight(float value) => _right = value;
    public void MarginHorizontal(float value) => _left = _right = value;
    public void MarginVertical(float value) => _top = _bottom = value;

    public void ContentFromRightToLeft() => _rightToLeft = true;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _textStyle = handler(TextStyle.Default);

    public IContainer Content() => _content;

    internal byte[] Render(ImageGenerationSettings settings)
    {
        var measuring = new LayoutContext { DefaultStyle = _textStyle, RightToLeft = _rightToLeft };
        var contentWidth = MathF.Max(0, _width - _left - _right);
        var contentHeight = _content.Measure(measuring, contentWidth).Height;
        var height = _top + contentHeight + _bottom;

        var scale = settings.RasterDpi / 72f;
        var pixelWidth = Math.Max(1, (int)MathF.Round(_width * scale));
        var pixelHeight = Math.Max(1, (int)MathF.Ceiling(height * scale));

        using var bitmap = new SKBitmap(pixelWidth, pixelHeight);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            canvas.Scale(scale);
            var drawing = new LayoutContext { DefaultStyle = _textStyle, RightToLeft = _rightToLeft, Canvas = canvas };
            _content.Draw(drawing, _left, _top, contentWidth, contentHeight);
        }

        var format = settings.ImageFormat switch
        {
            ImageFormat.Jpeg => SKEncodedImageFormat.Jpeg,
            ImageFormat.Webp => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Png,
        };
        // Every format is encoded at quality 100 in this stub, whereas QuestPDF takes the JPEG and
        // WebP quality from the ImageCompressionQuality of its ImageGenerationSettings, a setting
        // this stub's settings lack.
        using var data = bitmap.Encode(format, 100);
        return data.ToArray();
    }
}

public static class TextStyleExtensions
{
    public static TextStyle FontFamily(this TextStyle style, params string[] families) => style with { Families = families };
    public static TextStyle FontSize(this TextStyle style, float size) => style with { Size = size };
    public static TextStyle LineHeight(this TextStyle style, float? factor) => style with { LineHeightFactor = factor };
    public static TextStyle LetterSpacing(this TextStyle style, float em) => style with { LetterSpacingEm = em };
}

public sealed class ColumnDescriptor
{
    internal readonly ColumnElement Column = new();

    public IContainer Item()
    {
        var item = new ContainerElement();
        Column.Items.Add(item);
        return item;
    }

    public void Spacing(float value) => Column.Spacing = value;
}

public sealed class RowDescriptor
{
    internal readonly RowElement Row = new();

    public IContainer RelativeItem(float size = 1)
    {
        var item = new ContainerElement();
        Row.Items.Add((size, item));
        return item;
    }
}

public sealed class TextDescriptor
{
    internal readonly TextElement Text = new();

    public TextSpanDescriptor Span(string? text)
    {
        var span = new TextSpanDescriptor(text ?? "");
        Text.Spans.Add(span);
        return span;
    }
}

public sealed class TextSpanDescriptor
{
    internal TextSpanDescriptor(string text)
    {
        Text = text;
    }

    internal string Text { get; }
    internal TextStyle Style { get; private set; } = new();

    public TextSpanDescriptor FontSize(float value) { Style = Style with { Size = value }; return this; }
    public TextSpanDescriptor Bold() { Style = Style with { IsBold = true }; return this; }
    public TextSpanDescriptor FontColor(string color) { Style = Style with { Color = color }; return this; }
    public TextSpanDescriptor LineHeight(float? factor) { Style = Style with { LineHeightFactor = factor }; return this; }
}

public sealed class LineDescriptor
{
    internal LineDescriptor(LineElement line)
    {
        Line = line;
    }

    internal LineElement Line { get; }

    public LineDescriptor LineColor(string color) { Line.Color = color; return this; }
    public LineDescriptor LineDashPattern(float[] pattern) { Line.DashPattern = pattern; return this; }
}

public static class ContainerExtensions
{
    private static T Put<T>(IContainer container, T element) where T : Element
    {
        ((ContainerElement)container).Child = element;
        return element;
    }

    public static void Element(this IContainer container, Action<IContainer> handler)
    {
        var slot = Put(container, new ContainerElement());
        handler(slot);
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Put(container, descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        Put(container, descriptor.Row);
    }

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var descriptor = new TextDescriptor();
        var span = descriptor.Span(text);
        Put(container, descriptor.Text);
        return span;
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        Put(container, descriptor.Text);
    }

    public static void Image(this IContainer container, byte[] imageData) => Put(container, new ImageElement(imageData));

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness)
        => new(Put(container, new LineElement { Thickness = thickness }));

    public static IContainer PaddingTop(this IContainer container, float value) => Put(container, new PaddingElement { Top = value });
    public static IContainer PaddingBottom(this IContainer container, float value) => Put(container, new PaddingElement { Bottom = value });
    public static IContainer PaddingRight(this IContainer container, float value) => Put(container, new PaddingElement { Right = value });
    public static IContainer PaddingVertical(this IContainer container, float value) => Put(container, new PaddingElement { Top = value, Bottom = value });
    public static IContainer PaddingHorizontal(this IContainer container, float value) => Put(container, new PaddingElement { Left = value, Right = value });

    public static IContainer AlignLeft(this IContainer container) => Put(container, new AlignmentElement { Horizontal = HorizontalAlignment.Left });
    public static IContainer AlignCenter(this IContainer container) => Put(container, new AlignmentElement { Horizontal = HorizontalAlignment.Center });
    public static IContainer AlignRight(this IContainer container) => Put(container, new AlignmentElement { Horizontal = HorizontalAlignment.Right });
    public static IContainer AlignMiddle(this IContainer container) => Put(container, new AlignmentElement { Vertical = VerticalAlignment.Middle });

    public static IContainer Width(this IContainer container, float value) => Put(container, new ConstrainedElement { FixedWidth = value });
    public static IContainer Height(this IContainer container, float value) => Put(container, new ConstrainedElement { FixedHeight = value });

    public static IContainer Border(this IContainer container, float value) => Put(container, new BorderElement { Thickness = value });

    /// <summary>Colours the border this container is (a container that is no border is left as it is).</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        // When the container is not a border, this stub changes nothing, while QuestPDF wraps the
        // container in a new border element and colours that one.
        if (container is BorderElement border) border.Color = color;
        return container;
    }

    public static IContainer ScaleToFit(this IContainer container) => Put(container, new ScaleToFitElement());
}
