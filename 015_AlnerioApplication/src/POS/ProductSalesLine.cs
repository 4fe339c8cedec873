using Alnerio.Domain.POS.Aggregates;
using Alnerio.Domain.POS.ValueObjects;

namespace Alnerio.Application.POS;

/// <summary>
/// One product's line: quantity, total price, unit and optional timed minutes.
/// </summary>
public sealed record ProductSalesLine(
    Guid ProductId,
    string ProductNameAr,
    string ProductNameEn,
    decimal Quantity,
    decimal TotalPrice,
    string UnitCode,
    int? TimedMinutes);
