namespace Alnerio.Application.Import;

/// <summary>
/// Reads and writes the import's Excel file. Contract only, kept apart from the parser and
/// the template builder by the same rule Inventory follows with IStockPricing: the backend
/// integration shares one implementation across parsing, template building and the second
/// read a commit takes, so that a file that validates commits exactly the rows validated and
/// no mapping re-derivation can drift between the two.
/// </summary>
public interface IImportWorkbook
{
    /// <summary>
    /// The downloadable file for one target: per-page column help, the choice lists and the heads
    /// that resolve by name, columns emitted in write order. No catalogue changes with tenant data,
    /// so the same bytes serve every tenant.
    /// </summary>
    byte[] BuildTemplate(ImportTemplateRequest request);

    /// <summary>
    /// Everything the file offers: its sheets in workbook order, their columns, and the
    /// classifications found in the known ones. Read and reported regardless of permission.
    /// </summary>
    ParsedImportFile Read(Stream content, CancellationToken ct = default);
}
