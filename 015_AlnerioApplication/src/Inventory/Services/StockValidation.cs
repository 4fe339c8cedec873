using Alnerio.Domain.Common;

namespace Alnerio.Application.Inventory.Services;

/// <summary>Pure stock-rule validation primitives.</summary>
public static class StockValidation
{
    /// <summary>
    /// Throws <see cref="DomainException"/> (<c>INSUFFICIENT_STOCK</c>) when a deduction would drive
    /// stock below zero and negative stock is not allowed.
    /// </summary>
    public static void EnsureSufficientStock(decimal currentStock, decimal deduction, bool allowNegativeStock)
    {
        // The deduction may land exactly on zero; example: current 3 with deduction 3 passes,
        // deduction 4 throws. With negative stock allowed, nothing is checked.
        if (!allowNegativeStock && currentStock - deduction < 0)
            throw new DomainException("INSUFFICIENT_STOCK", $"Insufficient stock. Current: {currentStock}, deduction: {deduction}.")
            { Details = new { currentStock, deduction } };
    }
}
