namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>
/// Цена за базовую единицу: для поступления цена пакета пересчитывается через
/// отношение количества к количеству в базовой единице с округлением до
/// шести знаков; иначе цена остаётся как есть.
/// </summary>
public static class ItemCardCostBasis
{
    /// <param name="movementType">Тип движения.</param>
    /// <param name="costPerUnit">Цена за единицу пакета.</param>
    /// <param name="quantity">Количество в единице пакета.</param>
    /// <param name="quantityInBaseUnit">Количество в базовой единице.</param>
    public static decimal PerBaseUnit(string movementType, decimal costPerUnit, decimal quantity, decimal quantityInBaseUnit) =>
        movementType == "Receive" && quantityInBaseUnit != 0m
            ? Math.Round(costPerUnit * quantity / quantityInBaseUnit, 6, MidpointRounding.AwayFromZero)
            : costPerUnit;
}
