namespace Alnerio.Application.Printing.DTOs;

/// <summary>
/// The live preview of a print ticket: the ticket image, how many dots wide it came out of the render equipo that will
/// print it ("ancho de parada"), and how wide that will be on the page ("ancho fijo", <see cref="Dots"/> /203 x 25,4 mm).
/// <para>The frontend may draw it at a per-device display scale for on-screen legibility — a monitor's pixels aren't
/// 203&#160;dpi, so a ticket at natural size would overflow the page — but the printer still lays it out at the cabezal's
/// real width. The dot count is the one truth behind both.</para>
/// <para><b>"Ticket más ancho que el cabezal"</b> is resolved before the dots are drawn: an impresora desktop has no
/// loadable layout, so a template wider than the attached printer's rango de trabajo comes out one dot per "ancho fijo".
/// <see cref="Clamped"/> says that happened, and <see cref="TemplateWidthMm"/> keeps the width the company asked for so
/// the difference can be shown.</para>
/// </summary>
public record TemplatePreviewDto(
    /// <summary>Base64-encoded PNG of the rendered ticket, as the core produced it — no padding or re-measurement added.</summary>
    string Image,
    /// <summary>The ticket's width in millimeters as the printer will lay it out — the template's "ancho fijo", or, when
    /// <see cref="Clamped"/>, the cabezal's rango de trabajo.</summary>
    int WidthMm,
    /// <summary>The <paramref name="Image"/> width in dots (<c>dots = mm × 203/25,4</c>): the ticket's size in dot
    /// columns, the figure the desktop printer's "ancho de parada" takes.</summary>
    int Dots,
    /// <summary>The "ancho fijo" the company set on the template, in millimeters — surfaced so a desktop printer's
    /// preview can show that it was clamped.</summary>
    int? TemplateWidthMm,
    /// <summary>The impresora that rendered <paramref name="Image"/>.</summary>
    Guid? PrinterId,
    /// <summary>The rendering printer's name.</summary>
    string? PrinterName,
    /// <summary>The rendering printer's physical paper width in millimeters (e.g. 80) — each printer in a branch can
    /// have a different one, which is why the preview shows it alongside the image.</summary>
    int? PrinterWidthMm,
    /// <summary>True when the template was wider than the printer's attached cabezal and got drawn at the cabezal's
    /// rango de trabajo, one dot per "ancho fijo" — so <paramref name="TemplateWidthMm"/> no longer describes the
    /// ticket's actual width. False when the template fits, and for a printer on the USB transport, which renders the
    /// image at its natural width and is stretched to its "ancho fijo" at print time.</summary>
    bool Clamped);
