namespace Alnerio.Application.Inventory.ItemCard;

/// <summary>
/// Арифметика баланса строк карточки: открывающий остаток страницы и бегущий
/// итог, вычисляемые по дельтам движения.
/// </summary>
public static class ItemCardBalances
{
    /// <summary>
    /// Начало страницы: открывающий остаток плюс сумма дельт движения до
    /// начала страницы.
    /// </summary>
    public static decimal PageStart(decimal opening, decimal sumBeforePage) => opening + sumBeforePage;

    /// <summary>
    /// Бегущий итог страницы: остаток после каждой строки в порядке дельт.
    /// </summary>
    public static List<decimal> Running(decimal start, IEnumerable<decimal> deltas)
    {
        var running = new List<decimal>();
        var balance = start;
        foreach (var delta in deltas)
        {
            // Each entry is the balance after its own row. For example, a start of 10 with deltas
            // +5 and -3 gives 15 and 12. No deltas give an empty list.
            balance += delta;
            running.Add(balance);
        }

        return running;
    }
}
