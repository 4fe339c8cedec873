using Alnerio.Domain.Entities.Entities;

namespace Alnerio.Application.EntityScreens;

/// <summary>
/// Grid-placement helpers for the <see cref="EntityScreenTypes.CustomLayout"/> (pin) variant.
/// </summary>
public static class EntityScreenLayout
{
    /// <summary>
    /// Holds the same value as EntityScreenTypes.CustomLayout and must stay equal to it.
    /// </summary>
    public const string CustomLayout = "CustomLayout";

    // Gap (in background %-units) kept around each cell of the pin board.
    private const double Gap = 2.0;
    // Generous cap so a board with just a few items doesn't produce giant pins.
    private const double MaxWidth = 12.0;
    private const double MaxHeight = 10.0;

    /// <summary>
    /// True when there is more than one item and every item shares the same (X, Y) — typically the
    /// "never placed" state.
    /// </summary>
    public static bool IsUnplaced(IReadOnlyCollection<EntityScreenItem> items)
        => items.Count > 1
           && items.Select(i => (i.X, i.Y)).Distinct().Count() == 1;

    /// <summary>
    /// Spreads the items out in sort order over a roughly square grid of the background and resizes
    /// each pin box to fit its cell (capped so a box never grows absurdly large). Mutates the items in
    /// place; the caller persists the change.
    /// </summary>
    public static void PlaceInGrid(IEnumerable<EntityScreenItem> items)
    {
        var list = items.OrderBy(i => i.SortOrder).ToList();
        var count = list.Count;
        // An empty set is left alone. This also keeps cols at least 1, so there is no division by
        // zero.
        if (count == 0) return;

        // Roughly square, slightly wider than tall (most backgrounds are wider than they are tall).
        var cols = Math.Min(count, Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count * 1.5))));
        var rows = (int)Math.Ceiling((double)count / cols);
        var cellWidth = (100 - Gap * (cols + 1)) / cols;
        var cellHeight = (100 - Gap * (rows + 1)) / rows;
        var width = Math.Min(MaxWidth, cellWidth);
        var height = Math.Min(MaxHeight, cellHeight);

        for (var i = 0; i < count; i++)
        {
            // Items fill the grid row by row in sort order. Any leftover cells in the last row
            // stay empty.
            var col = i % cols;
            var row = i / cols;
            var item = list[i];
            item.Width = Math.Round(width, 2);
            item.Height = Math.Round(height, 2);
            item.X = Math.Round(Gap + col * (cellWidth + Gap) + (cellWidth - width) / 2, 2);       // centred in its cell
            item.Y = Math.Round(Gap + row * (cellHeight + Gap) + (cellHeight - height) / 2, 2);
        }
    }
}
