namespace Alnerio.Application.Import;

/// <summary>Hard ceilings on what one import may consume. Checked while the
/// archive is opened and while the workbook parser walks it, so hostile input
/// is rejected before it can be fully materialised in memory.</summary>
public static class ImportBounds
{
    /// <summary>
    /// Upload size is 5 MiB, checked before the archive is opened.
    /// </summary>
    public const long MaxUploadBytes = 5L * 1024 * 1024;
    /// <summary>Decompressed XLSX payload. 50 MiB is far above a normal import
    /// and far below the size of a hostile decompression bomb.</summary>
    public const long MaxUncompressedBytes = 50L * 1024 * 1024;
    /// <summary>
    /// The row limit applies per sheet, so stock or lot sheets each get their own 1,000.
    /// </summary>
    public const int MaxRowsPerSheet = 1_000;
    public const int MaxColumns = 30;
    /// <summary>Non-empty cell count across the whole workbook.</summary>
    public const int MaxUsedCells = 200_000;
    public static readonly TimeSpan MaxParseTime = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Parsing is limited to two at once across the process, so large files cannot exhaust memory
    /// together.
    /// </summary>
    public const int MaxConcurrentParses = 2;
    public const int MaxOpenDrafts = 20;
    /// <summary>One cell's text is clamped to this many characters.</summary>
    public const int MaxCellLength = 1_000;
}
