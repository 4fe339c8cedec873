using System.Globalization;

namespace Alnerio.Domain.POS.Services;

/// <summary>Formato de display do número de ticket ("pedido #000123" etc.): totalmente determinístico.</summary>
public static class TicketNumberFormat
{
    public static string Display(string prefix, int padWidth, int number)
    {
        var digits = number.ToString(CultureInfo.InvariantCulture);
        // PadLeft never truncates: a number longer than padWidth prints in full. Negative numbers
        // keep the minus sign ahead of the zeros.
        var padded = padWidth > 0 ? digits.PadLeft(padWidth, '0') : digits;
        return prefix + padded;
    }
}
