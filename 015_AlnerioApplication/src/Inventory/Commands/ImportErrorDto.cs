using System.Globalization;

namespace Alnerio.Application.Inventory.Commands;

/// <summary>
/// Row points back to the source row; Values carries optional context for the message.
/// </summary>
public record ImportErrorDto(
    int Row,
    string Field,
    string Error,
    string Code,
    IReadOnlyDictionary<string, string>? Values = null)
{
    /// <summary>
    /// Builds a one-entry <see cref="Values"/> bag with the value converted
    /// using the invariant culture.
    /// </summary>
    public static IReadOnlyDictionary<string, string> With(string key, object? value) => new Dictionary<string, string>
    {
        [key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
    };
}
