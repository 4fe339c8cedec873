namespace Alnerio.Printing.Core.Rendering;

/// <summary>
/// The colours a receipt uses besides black. Thermal heads print one bit per dot, so every
/// "muted" tone is dark enough to survive the black/white threshold instead of vanishing.
/// </summary>
public static class PrintSafeColors
{
    /// <summary>Secondary text and dividers.</summary>
    public const string Muted = "#3A3A3A";

    /// <summary>Thin rules between rows.</summary>
    public const string MutedLine = "#4D4D4D";

    /// <summary>A removed recipe ingredient.</summary>
    public const string Removed = "#000000";

    /// <summary>A substituted recipe ingredient.</summary>
    public const string Substituted = "#000000";
}
