/*
 * Declares positional records that carry request data for catalog endpoints: modifier groups and
 * options, product variants, recipe removal and substitute pricing, and price lists.
 */
using System.Security.Claims;
using Alnerio.Application;
using Alnerio.Application.Common;
using Alnerio.Domain.Common;
using Alnerio.Domain.Entities;

namespace Alnerio.Api.Endpoints;

// -------------------- request shapes ---------------------------------

public record CreateModifierGroupBody(
    string NameAr, string NameEn, bool IsRequired, bool AllowMultiple,
    int MinSelections, int MaxSelections, int SortOrder);
public record ModifierOptionBody(string NameAr, string NameEn, decimal PriceAdjustment, int SortOrder);
public record ProductVariantBody(string NameAr, string NameEn, decimal Price, string? Barcode, int SortOrder);
/// <summary>
/// The adjustment is nullable, so a body can carry no value, distinct from zero.
/// </summary>
public record SetRecipeRemovalBody(decimal? RemovalPriceAdjustment);
public record AddRecipeSubstituteBody(Guid SubstituteInventoryItemId, decimal PriceAdjustment, int SortOrder);
/// <summary>
/// Unlike the add body, this carries no substitute item id.
/// </summary>
public record UpdateRecipeSubstituteBody(decimal PriceAdjustment, int SortOrder);

public record PriceListRequest(
    string NameAr, string NameEn,
    List<Application.Catalog.Pricing.PriceListEntryRequest> Entries);
