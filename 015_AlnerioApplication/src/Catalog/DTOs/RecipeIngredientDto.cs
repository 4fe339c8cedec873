/*
 * Record tying a recipe to an inventory item, quantity, unit and substitutes.
 */
using System;
using System.Collections.Generic;

namespace Alnerio.Application.Catalog.DTOs;

public record RecipeIngredientDto(
    Guid RecipeId,
    Guid InventoryItemId,
    decimal Quantity,
    Guid UomId,
    decimal? RemovalPriceAdjustment,
    List<RecipeSubstituteDto> Substitutes,
    string InventoryItemNameAr = "",
    string InventoryItemNameEn = "",
    string UomNameAr = "",
    string UomNameEn = ""
);
