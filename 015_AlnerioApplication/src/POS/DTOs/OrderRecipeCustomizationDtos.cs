/*
 * Records for customizing an order's recipe line. The request names a recipe line, an action and
 * an optional substitute item. The returned record adds the item names and a price adjustment.
 */
using System.Text.Json.Serialization;
using Alnerio.Domain.POS;

namespace Alnerio.Application.POS.DTOs;

public record OrderRecipeCustomizationDto(
    Guid ProductRecipeId, Guid OriginalInventoryItemId,
    string OriginalNameAr, string OriginalNameEn,
    [property: JsonConverter(typeof(JsonStringEnumConverter<RecipeCustomizationAction>))]
    RecipeCustomizationAction Action,
    Guid? SubstituteInventoryItemId,
    string? SubstituteNameAr, string? SubstituteNameEn,
    decimal PriceAdjustment);

public record OrderRecipeCustomizationRequest(
    Guid ProductRecipeId,
    [property: JsonConverter(typeof(JsonStringEnumConverter<RecipeCustomizationAction>))]
    RecipeCustomizationAction Action,
    Guid? SubstituteInventoryItemId);
