using Alnerio.Domain.Common;

namespace Alnerio.Application.Import;

// The kinds of import the workbook exists for. "setup" = empty database: catalog plus
// opening stock.
public static class ImportKinds
{
    public static void Ensure(string kind)
    {
        // Ordinal, case-sensitive match: "Setup", an empty string or null are all rejected with
        // the same code.
        if (kind != "setup")
            throw new DomainException("IMPORT_WRONG_TEMPLATE", $"Unknown import kind '{kind}'.") { Details = new { kind } };
    }
}
