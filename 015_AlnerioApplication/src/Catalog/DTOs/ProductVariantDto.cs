/*
 * Immutable record with a product variant's two names, price, optional barcode, active flag and
 * sort order.
 */
using System;

namespace Alnerio.Application.Catalog.DTOs;

public record ProductVariantDto(
    Guid Id,
    string NameAr,
    string NameEn,
    decimal Price,
    string? Barcode,
    bool IsActive,
    int SortOrder
);
