/*
 * Carries the template language, unit and category lists, and which sheets to include.
 */
namespace Alnerio.Application.Import;

public sealed record ImportTemplateRequest(
    string Language,
    bool IncludeInventorySheets,
    IReadOnlyList<string> Units,
    IReadOnlyList<string> Categories,
    bool IncludeLotsSheet = false);
