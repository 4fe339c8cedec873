/*
 * Holds one immutable report row per product: Ar and En names, optional category names, quantity
 * sold, revenue, total cost, gross profit and margin percent, with UnitCode defaulting to "EA".
 */
using Alnerio.Application.Common.Behaviors;
using Alnerio.Application.Common.Interfaces;
using Alnerio.Mediation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries.Reports;

public record CogsItemDto(
    Guid ProductId,
    string NameAr,
    string NameEn,
    string? CategoryNameAr,
    string? CategoryNameEn,
    decimal QuantitySold,
    decimal Revenue,
    decimal TotalCogs,
    decimal GrossProfit,
    decimal ProfitMarginPercent,
    string UnitCode = "EA");
