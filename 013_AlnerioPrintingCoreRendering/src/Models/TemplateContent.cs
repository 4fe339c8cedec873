using System.Text.Json;

namespace Alnerio.Printing.Core.Models;

/// <summary>A block-based print template: page settings and ordered blocks.</summary>
public class TemplateContent
{
    public TemplatePage? Page { get; set; }
    public List<TemplateBlock> Blocks { get; set; } = [];
}

public class TemplatePage
{
    /// <summary>Designed paper width; the renderer overwrites it with the resolved width.</summary>
    public float WidthMm { get; set; } = 80;
    public float MarginTopMm { get; set; } = 2;
    public float MarginBottomMm { get; set; } = 2;
    public float MarginLeftMm { get; set; } = 3;
    public float MarginRightMm { get; set; } = 3;
    /// <summary>Text size in percent of the template's sizes.</summary>
    public float FontScalePct { get; set; } = 100;
    /// <summary>Line height as a multiple of the font size.</summary>
    public float LineSpacing { get; set; } = 1.2f;
    /// <summary>Blank lines fed after the receipt before the cut; null uses the printer default.</summary>
    public int? FeedLinesAfter { get; set; }
}

public class TemplateBlock
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public int Order { get; set; }
    public bool? Visible { get; set; }
    public string? Alignment { get; set; }
    public float? FontSize { get; set; }
    public string? FontWeight { get; set; }
    public bool? Bold { get; set; }
    public float? TextScale { get; set; }
    public float? MarginTop { get; set; }
    public float? MarginBottom { get; set; }
    public JsonElement? Config { get; set; }
}
