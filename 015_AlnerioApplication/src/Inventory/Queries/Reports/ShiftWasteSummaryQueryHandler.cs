/*
 * Result records for a shift waste summary, giving per-item waste quantity, cost, an optional top
 * reason code and a movement count, plus totals grouped by reason code.
 */
using Alnerio.Application.Common.Interfaces;
using Alnerio.Domain.Inventory.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Alnerio.Application.Inventory.Queries.Reports;

public record ShiftWasteItemDto(
    Guid InventoryItemId,
    string ItemNameAr,
    string ItemNameEn,
    decimal WasteQuantity,
    decimal WasteCost,
    string? TopReasonCode,
    int MovementCount);

public record ShiftWasteByReasonDto(
    string ReasonCode,
    decimal TotalQuantity,
    decimal TotalCost,
    int Count);
