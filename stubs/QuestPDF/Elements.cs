// Stand-in for QuestPDF's layout elements. Each element measures itself for an available width
// (the page is continuous, so height is never limited) and draws into the box its parent gives it.
// Units are points; the canvas is scaled to the raster dpi by Document.GenerateImages.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal sealed class LayoutContext
{
    public required TextStyle DefaultStyle { get; init; }
    public required bool RightToLeft { get; init; }
    public SKCanvas? Canvas { get; init; }
}

internal readonly record struct Size(float Width, float Height);

/// <summary>
/// In this stub, Measure returns only a size and Draw paints the whole element in one pass. Nothing
/// is ever split across pages, and an element never reports that it does not fit. QuestPDF's
/// elements, by contrast, can render in part and continue on the next page.
/// </summary>
internal abstract class Element
{
    public abstract Size Measure(LayoutContext ctx, float availableWidth);

    public abstract void Draw(LayoutContext ctx, float x, float y, float width, float height);
}

/// <summary>An element with one child slot; every IContainer is one.</summary>
internal class ContainerElement : Element, IContainer
{
    public Element? Child { get; set; }

    public override Size Measure(LayoutContext ctx, float availableWidth)
        => Child?.Measure(ctx, availableWidth) ?? new Size(0, 0);

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
        => Child?.Draw(ctx, x, y, width, height);
}

internal sealed class PaddingElement : ContainerElement
{
    public float Top, Right, Bottom, Left;

    public override Size Measure(LayoutContext ctx, float availableWidth)
    {
        var inner = base.Measure(ctx, MathF.Max(0, availableWidth - Left - Right));
        return new Size(MathF.Min(availableWidth, inner.Width + Left + Right), inner.Height + Top + Bottom);
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
        => base.Draw(ctx, x + Left, y + Top, MathF.Max(0, width - Left - Right), MathF.Max(0, height - Top - Bottom));
}

internal enum HorizontalAlignment { Left, Center, Right }

internal enum VerticalAlignment { Top, Middle, Bottom }

/// <summary>Places its child, at the child's own size, inside the box it is given.</summary>
internal sealed class AlignmentElement : ContainerElement
{
    public HorizontalAlignment? Horizontal;
    public VerticalAlignment? Vertical;

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        if (Child is null) return;
        var size = Child.Measure(ctx, width);
        var w = Horizontal is null ? width : MathF.Min(size.Width, width);
        var h = Vertical is null ? height : MathF.Min(size.Height, height);
        var dx = Horizontal switch
        {
            HorizontalAlignment.Left => 0,
            HorizontalAlignment.Center => (width - w) / 2,
            HorizontalAlignment.Right => width - w,
            _ => 0,
        };
        var dy = Vertical switch
        {
            VerticalAlignment.Middle => (height - h) / 2,
            VerticalAlignment.Bottom => height - h,
            _ => 0,
        };
        Child.Draw(ctx, x + dx, y + dy, w, h);
    }
}

/// <summary>A fixed width and/or height.</summary>
internal sealed class ConstrainedElement : ContainerElement
{
    public float? FixedWidth;
    public float? FixedHeight;

    public override Size Measure(LayoutContext ctx, float availableWidth)
    {
        var width = FixedWidth is { } fw ? MathF.Min(fw, availableWidth) : availableWidth;
        var inner = base.Measure(ctx, width);
        return new Size(FixedWidth is null ? inner.Width : width, FixedHeight ?? inner.Height);
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        var w = FixedWidth is { } fw ? MathF.Min(fw, width) : width;
        var h = FixedHeight is { } fh ? MathF.Min(fh, height) : height;
        // An unaligned fixed-width box starts at the content's starting edge.
        var dx = ctx.RightToLeft ? width - w : 0;
        base.Draw(ctx, x + dx, y, w, h);
    }
}

internal sealed class BorderElement : ContainerElement
{
    public float Thickness;
    public string Color = Helpers.Colors.Black;

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        base.Draw(ctx, x, y, width, height);
        if (ctx.Canvas is null || Thickness <= 0) return;
        using var paint = new SKPaint
        {
            Color = SKColor.Parse(Color), Style = SKPaintStyle.Stroke, StrokeWidth = Thickness, IsAntialias = true,
        };
        var half = Thickness / 2;
        ctx.Canvas.DrawRect(x + half, y + half, width - Thickness, height - Thickness, paint);
    }
}

/// <summary>Scales its child down when the child's natural (unwrapped) width exceeds the box.</summary>
internal sealed class ScaleToFitElement : ContainerElement
{
    /// <summary>
    /// Only the width is fitted here, and the height grows freely. QuestPDF's ScaleToFit shrinks
    /// its content until it fits both the available width and the available height.
    /// </summary>
    public override Size Measure(LayoutContext ctx, float availableWidth)
    {
        var natural = base.Measure(ctx, float.PositiveInfinity);
        if (natural.Width <= availableWidth) return base.Measure(ctx, availableWidth);
        var scale = availableWidth / natural.Width;
        return new Size(availableWidth, natural.Height * scale);
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        var natural = base.Measure(ctx, float.PositiveInfinity);
        if (natural.Width <= width || ctx.Canvas is null)
        {
            base.Draw(ctx, x, y, width, height);
            return;
        }
        var scale = width / natural.Width;
        ctx.Canvas.Save();
        ctx.Canvas.Translate(x, y);
        ctx.Canvas.Scale(scale);
        base.Draw(ctx, 0, 0, natural.Width, height / scale);
        ctx.Canvas.Restore();
    }
}

internal sealed class ColumnElement : Element
{
    public readonly List<ContainerElement> Items = [];
    public float Spacing;

    public override Size Measure(LayoutContext ctx, float availableWidth)
    {
        float width = 0, height = 0;
        var first = true;
        foreach (var item in Items)
        {
            var size = item.Measure(ctx, availableWidth);
            if (size.Height <= 0 && size.Width <= 0) continue;
            height += (first ? 0 : Spacing) + size.Height;
            width = MathF.Max(width, size.Width);
            first = false;
        }
        return new Size(width, height);
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        var first = true;
        foreach (var item in Items)
        {
            var size = item.Measure(ctx, width);
            if (size.Height <= 0 && size.Width <= 0) continue;
            if (!first) y += Spacing;
            item.Draw(ctx, x, y, width, size.Height);
            y += size.Height;
            first = false;
        }
    }
}

/// <summary>Items share the width by their relative sizes; right to left, the first is rightmost.</summary>
internal sealed class RowElement : Element
{
    public readonly List<(float Weight, ContainerElement Item)> Items = [];

    private IEnumerable<(float X, float Width, ContainerElement Item)> Cells(LayoutContext ctx, float width)
    {
        var total = Items.Sum(i => i.Weight);
        float offset = 0;
        foreach (var (weight, item) in Items)
        {
            var w = total > 0 ? width * weight / total : 0;
            yield return (ctx.RightToLeft ? width - offset - w : offset, w, item);
            offset += w;
        }
    }

    public override Size Measure(LayoutContext ctx, float availableWidth)
    {
        if (float.IsInfinity(availableWidth))
        {
            // Unbounded: each item at its natural width, weighted to keep the proportions.
            var total = Items.Sum(i => i.Weight);
            var unit = Items.Select(i => i.Item.Measure(ctx, availableWidth).Width / MathF.Max(i.Weight, 0.0001f)).DefaultIfEmpty(0).Max();
            return Measure(ctx, unit * total);
        }
        var height = Cells(ctx, availableWidth).Select(c => c.Item.Measure(ctx, c.Width).Height).DefaultIfEmpty(0).Max();
        return new Size(availableWidth, height);
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        foreach (var cell in Cells(ctx, width))
            cell.Item.Draw(ctx, x + cell.X, y, cell.Width, height);
    }
}

internal sealed class LineElement : Element
{
    public float Thickness;
    public string Color = Helpers.Colors.Black;
    public float[]? DashPattern;

    public override Size Measure(LayoutContext ctx, float availableWidth)
        => new(float.IsInfinity(availableWidth) ? 0 : availableWidth, Thickness);

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        if (ctx.Canvas is null) return;
        using var paint = new SKPaint { Color = SKColor.Parse(Color), StrokeWidth = Thickness, Style = SKPaintStyle.Stroke };
        using var effect = DashPattern is { Length: > 0 } ? SKPathEffect.CreateDash(DashPattern, 0) : null;
        paint.PathEffect = effect;
        var mid = y + Thickness / 2;
        ctx.Canvas.DrawLine(x, mid, x + width, mid, paint);
    }
}

/// <summary>A picture: as wide as it may be, keeping its aspect ratio, fitted inside its box.</summary>
internal sealed class ImageElement : Element
{
    private readonly SKImage _image;

    public ImageElement(byte[] bytes)
    {
        _image = SKImage.FromEncodedData(bytes)
                 ?? throw new ArgumentException("The image data could not be decoded.", nameof(bytes));
    }

    public override Size Measure(LayoutContext ctx, float availableWidth)
    {
        var width = float.IsInfinity(availableWidth) ? _image.Width : availableWidth;
        return new Size(width, width * _image.Height / _image.Width);
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        if (ctx.Canvas is null || width <= 0 || height <= 0) return;
        var scale = MathF.Min(width / _image.Width, height / _image.Height);
        var w = _image.Width * scale;
        var h = _image.Height * scale;
        var rect = SKRect.Create(x + (width - w) / 2, y + (height - h) / 2, w, h);
        // Enlarged pictures (codes) keep hard edges; reduced ones are smoothed.
        var deviceScale = ctx.Canvas.TotalMatrix.ScaleX * scale;
        var sampling = deviceScale >= 1
            ? new SKSamplingOptions(SKFilterMode.Nearest)
            : new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear);
        ctx.Canvas.DrawImage(_image, rect, sampling);
    }
}

internal sealed class TextElement : Element
{
    public readonly List<Fluent.TextSpanDescriptor> Spans = [];

    // Layouts by width: the same text is measured many times while its parents place it.
    private readonly Dictionary<float, TextLayout> _layouts = [];

    private TextLayout Lay(LayoutContext ctx, float width)
    {
        if (!_layouts.TryGetValue(width, out var layout))
            _layouts[width] = layout = TextLayout.Lay(ctx, Spans, width);
        return layout;
    }

    public override Size Measure(LayoutContext ctx, float availableWidth)
    {
        var layout = Lay(ctx, availableWidth);
        return new Size(layout.Width, layout.Height);
    }

    public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
    {
        if (ctx.Canvas is null) return;
        Lay(ctx, width).Draw(ctx.Canvas, x, y, width, ctx.RightToLeft);
    }
}
