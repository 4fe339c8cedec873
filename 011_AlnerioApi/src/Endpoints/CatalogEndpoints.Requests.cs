/*
 * Immutable request records: a menu that names categories and products by id, a scale barcode
 * rule's layout, and a flag that switches a rule's active state.
 */
using Alnerio.Domain.Catalog;

namespace Alnerio.Api.Endpoints;

public record MenuRequest(
    string NameAr, string NameEn,
    List<Guid> CategoryIds, List<Guid> ProductIds);

public record ScaleBarcodeRuleRequest(
    string Name, string Prefix, int CodeLength,
    ScaleValueKind ValueKind, int ValueLength, int ValueDecimals,
    int SortOrder = 0);

public record SetScaleBarcodeRuleActiveRequest(bool IsActive);
