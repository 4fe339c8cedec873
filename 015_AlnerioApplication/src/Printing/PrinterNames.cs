using Alnerio.Domain.Printing.Entities;

namespace Alnerio.Application.Printing;

/// Joins printer names for messages that mention more than one printer.
public static class PrinterNames
{
    /// Between names in a joined list.
    public const string Separator = "، ";

    /// A printer's id, the name it shows, and the name it was configured with.
    public sealed record Named(Guid Id, string Shown, string Name);

    public static Named Of(Printer printer) => new(printer.Id, printer.ShownName, printer.Name);

    /// Joins the shown names, once per printer. Where two printers share a shown name, each is
    /// followed by its configured name in parentheses when that name is set and differs.
    public static string Join(IEnumerable<Named> printers)
    {
        // Keeps the first entry for each id, so a printer listed twice is named once.
        var one = printers.GroupBy(p => p.Id).Select(g => g.First()).ToList();
        // Clashes are found ignoring case in the current culture, so "Kitchen" and "kitchen" count
        // as the same shown name.
        var repeated = one.GroupBy(p => p.Shown, StringComparer.CurrentCultureIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.CurrentCultureIgnoreCase);

        // A clashing printer whose configured name is blank, or equals its shown name, appears
        // bare. Two such printers can therefore still read the same.
        return string.Join(Separator, one.Select(p =>
            repeated.Contains(p.Shown) && !string.IsNullOrWhiteSpace(p.Name) && !string.Equals(p.Name, p.Shown, StringComparison.CurrentCultureIgnoreCase)
                ? $"{p.Shown} ({p.Name})"
                : p.Shown));
    }
}
