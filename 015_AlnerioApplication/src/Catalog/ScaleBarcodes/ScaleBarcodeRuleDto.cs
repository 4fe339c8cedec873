/*
 * Flat copy of a scale-barcode rule, returned by the list query and each rule command.
 */
using Alnerio.Domain.Catalog;

namespace Alnerio.Application.Catalog.ScaleBarcodes;

public sealed record ScaleBarcodeRuleDto(
    Guid Id,
    string Name,
    string Prefix,
    int CodeLength,
    ScaleValueKind ValueKind,
    int ValueLength,
    int ValueDecimals,
    bool IsActive,
    int SortOrder);
