namespace Alnerio.Application.Import;

/// <summary>
/// The shape of one import sheet: its key, its names and its columns,
/// in the order the downloadable template lays them out.
/// </summary>
public sealed record ImportSheet(
    string Key,
    string NameAr,
    string NameEn,
    IReadOnlyList<ImportColumn> Columns)
{
    /// <summary>
    /// The column with the given id.
    /// </summary>
    public ImportColumn Column(string id) => Columns.Single(c => c.Id == id);

    /// <summary>
    /// The column that answers to the given header, normalised the same way
    /// the importers normalise a sheet.
    /// </summary>
    public ImportColumn? FindByHeader(string header)
    {
        // The header is normalised once so it matches each column's normalised headers, letting
        // differences the normaliser removes still find the column.
        var wanted = ImportColumns.NormalizeHeader(header);
        // The first column in template order wins if two share a header; null means no column
        // answers.
        return Columns.FirstOrDefault(c => ImportColumns.HeadersOf(c).Contains(wanted));
    }
}
