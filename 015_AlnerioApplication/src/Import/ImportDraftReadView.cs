using System.Collections.Generic;
namespace Alnerio.Application.Import
{
    // What a draft tells the person before they commit it: plain words, one
    // figure per thing a store cares about.
    public sealed record ImportDraftSummaryDto(
          int ToCreate,
          int ToUpdate,
          int Skipped,
          int Problems,
          int Committed,
          int HiddenRows);
    /// <summary>
    /// Per-sheet detail shown alongside the summary: how many rows the sheet holds, whether it can
    /// be read, and the reason writing to it is refused. The column lists default to null rather
    /// than empty, so a caller that omits them is distinguishable from a sheet with no columns.
    /// OpeningOnly and IgnoredColumns are trailing optional parameters, so existing positional
    /// constructions keep compiling.
    /// </summary>
    public sealed record ImportDraftSheetDto(string Key,
                                             int RowCount,
                                             bool CanRead,
                                             string WriteRefusal,
                                             IReadOnlyList<string>? Columns = null,
                                             IReadOnlyList<string>? EditableColumns = null,
                                             bool OpeningOnly = false,
                                             IReadOnlyList<string>? IgnoredColumns = null);
    // What committing this draft would do, worked out before anything is
    // written. These are the consequences a store feels, not the row counts
    // already on the summary.
    public sealed record ImportConsequencesDto(string StoreName,
                                               IReadOnlyList<string> NewCategories,
                                               int NewItems,
                                               int ReusedItems,
                                               int RecipesReplaced,
                                               decimal? StockValue,
                                               int ZeroCostRows,
                                               int Lots = 0,
                                               int ExpiredLots = 0);
}
